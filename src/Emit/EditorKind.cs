/*
 * Three editor kinds; File, as the first member, is the default value.
 */
namespace PriroTec.ProfileSync.Emit;

public enum EditorKind
{
    File,
    ClaudeDesktop,
    LocalCompose,
}
