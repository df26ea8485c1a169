using System.Security.Cryptography;
using System.Text;
using Spectre.Console;

namespace PriroTec.ProfileSync.Emit;

/// <summary>Counts of one run's file work; <see cref="Print"/> writes the summary line.</summary>
public sealed class SyncStats
{
    public int Written, Unchanged, Removed;

    public void Print(bool dryRun) =>
        AnsiConsole.MarkupLine($"{(dryRun ? "[yellow]DRY-RUN[/] " : "")}[cyan]Ozet:[/] {Written} yazildi, {Unchanged} degismedi, {Removed} silindi.");
}

/// <summary>
/// Every file the tool writes goes through here: UTF-8 without BOM, temp file + move, an equal
/// file is left alone, a dry run touches nothing.
/// </summary>
public sealed class FileOutputService(SyncStats stats, bool dryRun, IAnsiConsole console)
{
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    private readonly Dictionary<string, string> written = new(StringComparer.Ordinal);

    public bool DryRun => dryRun;

    /// <summary>Full path -> SHA-256 of the content given to <see cref="WriteIfChanged"/> in this run.</summary>
    public IReadOnlyDictionary<string, string> WrittenPaths => written;

    /// <summary>Writes when the content differs from the file; returns whether it differed.</summary>
    public bool WriteIfChanged(string path, string content, string displayRoot)
    {
        path = Path.GetFullPath(path);
        written[path] = HashText(content);
        var display = Display(path, displayRoot);
        if (File.Exists(path) && File.ReadAllText(path, Utf8NoBom) == content)
        {
            stats.Unchanged++;
            return false;
        }

        stats.Written++;
        if (dryRun)
        {
            console.MarkupLine($"[yellow]DRY-RUN[/] yazilacakti: {display}");
            return true;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        File.WriteAllText(temp, content, Utf8NoBom);
        File.Move(temp, path, overwrite: true);
        console.MarkupLine($"[green]yazildi[/] {display}");
        return true;
    }

    /// <summary>Deletes a file or a whole folder if present (nothing in a dry run).</summary>
    public void Clean(string path, string displayRoot)
    {
        var isDir = Directory.Exists(path);
        if (!isDir && !File.Exists(path)) return;
        stats.Removed++;
        var display = Display(path, displayRoot);
        if (dryRun)
        {
            console.MarkupLine($"[yellow]DRY-RUN[/] silinecekti: {display}");
            return;
        }

        if (isDir) Directory.Delete(path, recursive: true);
        else File.Delete(path);
        console.MarkupLine($"[red]silindi[/] {display}");
    }

    public static string HashText(string text) => HashBytes(Encoding.UTF8.GetBytes(text));

    public static string HashBytes(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    private static string Display(string path, string root) =>
        Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/').EscapeMarkup();
}
