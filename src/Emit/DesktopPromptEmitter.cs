/*
 * Writes the Claude Desktop output folder and reports which skills the user must add, update or
 * remove by hand in the Desktop app. DesktopPromptEmitter writes the role prompt and skill files
 * through FileOutputService. DesktopSkillState stores a hash per skill in skill-state.json.
 * LoadPrevious must read the old state before ReportAndWrite compares it with the current skills
 * and writes the new state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PriroTec.ProfileSync.Resolve;
using Spectre.Console;

namespace PriroTec.ProfileSync.Emit;

/// <summary>Claude Desktop: the project prompt as <c>&lt;role&gt;.md</c> and the skills to upload by hand.</summary>
public static class DesktopPromptEmitter
{
    public static void Emit(string roleName, string dir, string monolithic, IReadOnlyList<ResolvedSkill> skills,
        FileOutputService fileOutput, IAnsiConsole console)
    {
        // The display root is the folder's parent, so printed paths start with the folder name,
        // e.g. ".claude-desktop/dev.md".
        var root = Path.GetDirectoryName(Path.GetFullPath(dir))!;
        fileOutput.WriteIfChanged(Path.Combine(dir, roleName + ".md"), monolithic, root);
        SkillEmitter.EmitTo(Path.Combine(dir, "skills"), skills, fileOutput, root);
        console.MarkupLine($"  Claude Desktop projesine talimat olarak ekleyin: {Path.GetFileName(dir).EscapeMarkup()}/{roleName.EscapeMarkup()}.md");
    }
}

/// <summary>
/// What was last delivered to Claude Desktop (role + a hash per skill), so each run can say which
/// skills to upload or remove by hand.
/// </summary>
public static class DesktopSkillState
{
    public const string FileName = "skill-state.json";

    /// <summary>Skill name -> hash from the last run; empty when there was none.</summary>
    public static IReadOnlyDictionary<string, string> LoadPrevious(string targetDir, string dir)
    {
        // targetDir is used only to shorten the path in the warning.
        var path = Path.Combine(dir, FileName);
        var previous = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(path)) return previous;
        try
        {
            // Non-object "skills" yields an empty map; null values are skipped. A non-string value
            // throws and is caught below, keeping entries read before it.
            if (JsonNode.Parse(File.ReadAllText(path))?["skills"] is JsonObject skills)
                foreach (var (name, hash) in skills)
                    if (hash?.GetValue<string>() is { } h) previous[name] = h;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            AnsiConsole.MarkupLine("[yellow]UYARI:[/] " + Path.GetRelativePath(targetDir, path).EscapeMarkup()
                + " okunamadi; tum skill'ler yeni sayilir.");
        }
        return previous;
    }

    public static void ReportAndWrite(string targetDir, string roleName, IReadOnlyDictionary<string, string> previous,
        IReadOnlyList<ResolvedSkill> skills, FileOutputService fileOutput, IAnsiConsole console)
    {
        // Ordinal sorting keeps the report and the JSON key order stable, so an unchanged run
        // produces byte-identical state. Duplicate skill names make ToDictionary throw.
        var current = skills.OrderBy(s => s.Name, StringComparer.Ordinal)
            .ToDictionary(s => s.Name, Hash, StringComparer.Ordinal);
        var lines = new List<string>();
        foreach (var (name, hash) in current)
            if (!previous.TryGetValue(name, out var old)) lines.Add($"  [green]yeni[/] {name.EscapeMarkup()} -> Claude Desktop'a yukleyin");
            else if (old != hash) lines.Add($"  [yellow]degisti[/] {name.EscapeMarkup()} -> Claude Desktop'ta guncelleyin");
        // Removed skills are those in the previous state but not the current set, also listed in
        // ordinal order.
        foreach (var name in previous.Keys.Where(n => !current.ContainsKey(n)).Order(StringComparer.Ordinal))
            lines.Add($"  [red]kalkti[/] {name.EscapeMarkup()} -> Claude Desktop'tan kaldirin");

        console.MarkupLine(lines.Count == 0 ? "  Claude Desktop skill'leri: degisiklik yok." : "  Claude Desktop skill'leri (elle):");
        foreach (var line in lines) console.MarkupLine(line);

        var skillsNode = new JsonObject();
        foreach (var (name, hash) in current) skillsNode[name] = hash;
        var state = new JsonObject { ["role"] = roleName, ["skills"] = skillsNode };
        // The state is always rewritten, but WriteIfChanged leaves an identical file alone.
        fileOutput.WriteIfChanged(Path.Combine(targetDir, EmitOrchestrator.DesktopDirName, FileName),
            state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n", targetDir);
    }

    /// <summary>
    /// The hash covers every file's path and content joined with "\n\0", so a changed reference
    /// body or a renamed reference also reports the skill as changed.
    /// </summary>
    private static string Hash(ResolvedSkill skill) =>
        FileOutputService.HashText(string.Join("\n\0", SkillEmitter.Files(skill).Select(f => f.Path + "\n" + f.Content)));
}
