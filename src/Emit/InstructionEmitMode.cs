/*
 * Two enums whose defaults, as first members, are Monolithic and AlwaysOn.
 */
namespace PriroTec.ProfileSync.Emit;

public enum InstructionEmitMode
{
    Monolithic,
    Mdc,
}

public enum InstructionTier
{
    AlwaysOn,
    TopicBased,
    PathScoped,
}
