namespace PriroTec.ProfileSync.Emit;

/// <summary>
/// One output target. Paths are relative to the target folder with '/'; an empty
/// <see cref="McpConfig"/> means the editor has no MCP file in the target.
/// </summary>
public sealed record EditorConfig(
    string Name,
    EditorKind Kind,
    InstructionEmitMode Mode = InstructionEmitMode.Monolithic,
    string? InstructionFile = null,
    string? RulesDir = null,
    string? SkillsDir = null,
    string McpConfig = "")
{
    public static IReadOnlyList<EditorConfig> Defaults() =>
    [
        new("claude-code", EditorKind.File, InstructionFile: "CLAUDE.md", SkillsDir: ".claude/skills", McpConfig: ".mcp.json"),
        new("cursor", EditorKind.File, InstructionEmitMode.Mdc, RulesDir: ".cursor/rules", McpConfig: ".cursor/mcp.json"),
        new("trae", EditorKind.File, InstructionFile: ".trae/rules/project_rules.md", McpConfig: ".trae/mcp.json"),
        new("claude-desktop", EditorKind.ClaudeDesktop, RulesDir: EmitOrchestrator.DesktopDirName),
        new("local-compose", EditorKind.LocalCompose, SkillsDir: LocalComposeEmitter.DirName + "/skills"),
    ];
}
