using PriroTec.ProfileSync.Resolve;

namespace PriroTec.ProfileSync.Emit;

/// <summary>Skills as <c>&lt;skills&gt;/&lt;name&gt;/SKILL.md</c> plus their reference files.</summary>
public static class SkillEmitter
{
    public static void Emit(
        IReadOnlyList<EditorConfig> editors,
        string targetDir,
        IReadOnlyList<ResolvedSkill> skills,
        FileOutputService fileOutput,
        string displayRoot)
    {
        foreach (var editor in editors.Where(e => e.SkillsDir is not null))
            EmitTo(Path.Combine(targetDir, editor.SkillsDir!), skills, fileOutput, displayRoot);
    }

    /// <summary>Writes the skills under one skills folder; true when any file changed.</summary>
    public static bool EmitTo(string skillsDir, IReadOnlyList<ResolvedSkill> skills, FileOutputService fileOutput, string displayRoot)
    {
        var changed = false;
        foreach (var skill in skills)
            foreach (var (path, content) in Files(skill))
                changed |= fileOutput.WriteIfChanged(Path.Combine(skillsDir, skill.Name, path), content, displayRoot);
        return changed;
    }

    /// <summary>The skill's files, relative to its folder: SKILL.md first, then each reference.</summary>
    public static IEnumerable<(string Path, string Content)> Files(ResolvedSkill skill)
    {
        yield return ("SKILL.md", $"---\nname: {skill.Name}\ndescription: {skill.Description}\n---\n\n{skill.Body}");
        foreach (var reference in skill.References)
            yield return (reference.Path, reference.Body);
    }
}
