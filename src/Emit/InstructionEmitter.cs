/*
 * Writes each editor's instructions through FileOutputService: the monolithic text into its
 * InstructionFile, or every Mdc shard into its RulesDir.
 */
namespace PriroTec.ProfileSync.Emit;

/// <summary>Instruction files: the monolithic text, or one <c>.mdc</c> per shard.</summary>
public static class InstructionEmitter
{
    public static void Emit(
        IReadOnlyList<EditorConfig> editors,
        string targetDir,
        IReadOnlyDictionary<string, string>? mdcShards,
        string monolithic,
        FileOutputService fileOutput,
        string displayRoot)
    {
        foreach (var editor in editors)
        {
            // An editor whose mode lacks the matching path writes nothing; null shards count as
            // none.
            if (editor.Mode == InstructionEmitMode.Monolithic && editor.InstructionFile is not null)
                fileOutput.WriteIfChanged(Path.Combine(targetDir, editor.InstructionFile), monolithic, displayRoot);
            else if (editor.Mode == InstructionEmitMode.Mdc && editor.RulesDir is not null)
                foreach (var (fileName, content) in mdcShards ?? new Dictionary<string, string>())
                    fileOutput.WriteIfChanged(Path.Combine(targetDir, editor.RulesDir, fileName), content, displayRoot);
        }
    }
}
