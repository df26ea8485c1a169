using Spectre.Console;

namespace PriroTec.ProfileSync.Emit;

/// <summary>Files in the editors' managed folders that this run did not write are stale.</summary>
public static class StalePruner
{
    /// <summary>The rules and skills folders of the editors (full paths).</summary>
    public static IEnumerable<string> CollectManagedDirs(IReadOnlyList<EditorConfig> editors, string targetDir) =>
        editors.SelectMany(e => new[] { e.RulesDir, e.SkillsDir })
            .OfType<string>()
            .Select(d => Path.GetFullPath(Path.Combine(targetDir, d)))
            .Distinct();

    /// <summary>Removes the stale files when <paramref name="prune"/>, else only lists them.</summary>
    public static void Run(
        IReadOnlyList<EditorConfig> editors,
        string targetDir,
        IReadOnlyDictionary<string, string> writtenPaths,
        bool prune,
        FileOutputService fileOutput,
        IAnsiConsole console)
    {
        foreach (var dir in CollectManagedDirs(editors, targetDir).Where(Directory.Exists))
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToList())
            {
                if (writtenPaths.ContainsKey(Path.GetFullPath(file))) continue;
                if (prune) fileOutput.Clean(file, targetDir);
                else console.MarkupLine("[yellow]STALE[/] (--no-prune, birakildi) "
                    + Path.GetRelativePath(targetDir, file).Replace(Path.DirectorySeparatorChar, '/').EscapeMarkup());
            }

            // Folders emptied by the prune go too (deepest first).
            if (prune && !fileOutput.DryRun)
                foreach (var sub in Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                    if (!Directory.EnumerateFileSystemEntries(sub).Any()) Directory.Delete(sub);
        }
    }
}
