using PriroTec.ProfileSync.Resolve;
using Spectre.Console;

namespace PriroTec.ProfileSync.Emit;

public static class EmitOrchestrator
{
    /// <summary>Claude Desktop ciktisinin hedef klasor altindaki klasor adi.</summary>
    public const string DesktopDirName = ".claude-desktop";

    /* Sira: "File" editorleri -> ClaudeDesktop -> LocalCompose -> <see cref="StalePruner"/>. */
    /// <param name="fileOutput">
    /// Asil "File" editorlerinin <c>InstructionEmitter</c>/<c>SkillEmitter</c>'i da AYNI
    /// instance'i kullanir — teslimat+atomik yazim+stale temizligi tek yerde kalsin diye.
    /// </param>
    public static void Run(
        IReadOnlyList<EditorConfig> editors,
        string targetDir,
        string roleName,
        IReadOnlyDictionary<string, string>? mdcShards,
        MonolithicVariants monolithic,
        IReadOnlyList<ResolvedSkill> skills,
        FileOutputService fileOutput,
        IAnsiConsole console,
        bool prune = false)
    {
        var fileEditors = editors.Where(e => e.Kind == EditorKind.File).ToList();

        // File editors get the monolithic variant that includes role skills; Claude Desktop below
        // gets the variant without them.
        InstructionEmitter.Emit(fileEditors, targetDir, mdcShards, monolithic.WithRoleSkills, fileOutput, targetDir);

        // With no skills, SkillEmitter is skipped, so no skill files are written for any file
        // editor.
        if (skills.Count == 0)
        {
            /* Profilde skill yok — skill dosyasi yazmadan sadece uyar. */
            console.MarkupLine("[yellow]Uyari:[/] profilde skill yok (ResolvedProfile.Skills bos) — skill dosyasi yazilmadi.");
        }
        else
        {
            SkillEmitter.Emit(fileEditors, targetDir, skills, fileOutput, targetDir);
        }

        if (editors.Any(e => e.Kind == EditorKind.ClaudeDesktop))
        {
            // The desktop target and the local compose target each run at most once, however many
            // editors of that kind are listed.
            EmitClaudeDesktop(targetDir, roleName, monolithic.WithoutRoleSkills, skills, fileOutput, console);
        }

        if (editors.Any(e => e.Kind == EditorKind.LocalCompose))
        {
            LocalComposeEmitter.Emit(targetDir, roleName, monolithic.WithRoleSkills, skills, fileOutput, console);
        }

        /* Prune'u TUM yollar yazildiktan SONRA calistir. */
        StalePruner.Run(fileEditors, targetDir, fileOutput.WrittenPaths, prune, fileOutput, console);
    }

    private static void EmitClaudeDesktop(string targetDir, string roleName, string monolithic, IReadOnlyList<ResolvedSkill> skills, FileOutputService fileOutput, IAnsiConsole console)
    {
        console.MarkupLine("[cyan]Claude Desktop hedefi:[/]");

        var desktopDir = Path.Combine(targetDir, DesktopDirName);

        // Previous delivery state is loaded before anything is written, so the report can compare
        // it with the new skill set.
        var previouslyDelivered = DesktopSkillState.LoadPrevious(targetDir, desktopDir);

        /* Once prompt ve skill'ler yazilir, sonra durum raporlanip kaydedilir. */
        DesktopPromptEmitter.Emit(roleName, desktopDir, monolithic, skills, fileOutput, console);

        // Reporting comes after the prompt and skills are written, so the saved state reflects
        // what was just delivered.
        DesktopSkillState.ReportAndWrite(targetDir, roleName, previouslyDelivered, skills, fileOutput, console);
    }
}
