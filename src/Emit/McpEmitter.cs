using System.Text.Json.Nodes;

namespace PriroTec.ProfileSync.Emit;

/// <summary>
/// Writes MCP server config files for editors, merging owned servers into any existing file.
/// </summary>
public static class McpEmitter
{
    // Yalnizca MCP turundeki ve MCP dosya yolu tanimli editorler icin dosya yazilir.
    public static bool HasMcpFile(EditorConfig editor) =>
        editor.Kind == EditorKind.File && !string.IsNullOrEmpty(editor.McpConfig);

    // Yazilacak MCP dosyalarinin `targetDir` altindaki tam yollari.
    public static IEnumerable<string> McpFilePaths(IReadOnlyList<EditorConfig> editors, string targetDir) =>
        editors.Where(HasMcpFile).Select(e => McpFilePath(e, targetDir));

    private static string McpFilePath(EditorConfig editor, string targetDir) =>
        Path.Combine(targetDir, editor.McpConfig.Replace('/', Path.DirectorySeparatorChar));

    // Her MCP hedefini planlar, ardindan degisen dosyalari yazar.
    public static void Emit(
        IReadOnlyList<EditorConfig> editors,
        string targetDir,
        Func<EditorConfig, JsonObject> ownedServers,
        FileOutputService fileOutput,
        string displayRoot,
        IReadOnlyCollection<string>? removedServers = null)
    {
        Write(Plan(editors, targetDir, ownedServers, removedServers), fileOutput, displayRoot);
    }

    // Tum hedefler once bellekte birlestirilir; bozuk bir mevcut dosya hicbir sey
    // yazilmadan dosya yoluyla birlikte McpConfigException firlatir.
    public static IReadOnlyList<PlannedWrite> Plan(
        IReadOnlyList<EditorConfig> editors,
        string targetDir,
        Func<EditorConfig, JsonObject> ownedServers,
        IReadOnlyCollection<string>? removedServers = null)
    {
        var planned = new List<PlannedWrite>();
        foreach (var editor in editors.Where(HasMcpFile))
        {
            var target = McpFilePath(editor, targetDir);
            var ours = ownedServers(editor);
            // When the editor owns no servers, an absent file stays absent; an existing file is
            // still merged so removed servers get dropped.
            if (ours.Count == 0 && !File.Exists(target)) continue; // sahip olunan sunucu ve mevcut dosya yok: yeni dosya olusturulmaz.
            var existing = File.Exists(target) ? File.ReadAllText(target, System.Text.Encoding.UTF8) : null;
            try
            {
                planned.Add(new PlannedWrite(target, McpServersMerge.Merge(existing, ours, removedServers: removedServers)));
            }
            catch (McpConfigException ex)
            {
                // Rethrown with the target path so the user knows which file is malformed; nothing
                // has been written yet because planning finishes first.
                throw new McpConfigException($"{target}: {ex.Message}");
            }
        }
        return planned;
    }

    /// <summary>
    /// Writes only after Plan has succeeded for every target, so a bad file never leaves a partial
    /// sync behind.
    /// </summary>
    public static void Write(IReadOnlyList<PlannedWrite> planned, FileOutputService fileOutput, string displayRoot)
    {
        foreach (var write in planned)
            fileOutput.WriteIfChanged(write.Path, write.Json, displayRoot);
    }

    /// <summary>
    /// Target path and the full merged JSON to write there.
    /// </summary>
    public sealed record PlannedWrite(string Path, string Json);
}

// Mevcut MCP config dosyasi gecerli JSON degilse ya da koku obje degilse firlatilir.
public sealed class McpConfigException : Exception
{
    public McpConfigException(string message) : base(message) { }
}
