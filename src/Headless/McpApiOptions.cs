/*
 * Settings for the mcp api command; Surface defaults to Mcp, sandbox off.
 */
namespace PriroTec.ProfileSync.Headless;

public sealed record McpApiOptions(
    string ApiBase, string? AgentPat, IReadOnlyList<string> Editors,
    string TargetDir, bool DryRun, McpSurface Surface = McpSurface.Mcp,
    string? RuntimeImage = null, bool ConductorSandbox = false);
