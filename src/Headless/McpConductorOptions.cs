/*
 * Bundles the run settings into one record that compares by value.
 */
namespace PriroTec.ProfileSync.Headless;

/// <summary>
/// ConductorPat and LanePat may be left out, and then default to null.
/// </summary>
public sealed record McpConductorOptions(
    string ConductorUrl,
    string LaneUrl,
    string ActorRole,
    IReadOnlyList<string> Editors,
    string TargetDir,
    bool DryRun,
    string? ConductorPat = null,
    string? LanePat = null);
