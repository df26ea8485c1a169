/*
 * Bit flags: Mcp | Sandbox combine to 3, and None clears both.
 */
namespace PriroTec.ProfileSync.Headless;

[Flags]
public enum McpSurface
{
    None = 0,
    Mcp = 1,
    Sandbox = 2,
}
