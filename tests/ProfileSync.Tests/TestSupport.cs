/*
 * Two helpers shared by the tests: TempDir, a uniquely named temp folder with path helpers that
 * deletes itself on dispose, and TestConsole, a Spectre.Console IAnsiConsole that writes plain
 * text into a buffer the test reads.
 */
using Spectre.Console;

namespace PriroTec.ProfileSync.Tests;

/// <summary>A temporary folder, removed on dispose.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Created as soon as the object is constructed, with a distinct name for each instance.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("profile-sync-test-").FullName;

    public string File(string relative) => System.IO.Path.Combine(Path, relative);

    public string Write(string relative, string content)
    {
        var path = File(relative);
        // Creates the parent folders first, so nested relative paths can be written in one call.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    public string Read(string relative) => System.IO.File.ReadAllText(File(relative));

    /// <summary>
    /// Deletes recursively, so everything a test wrote goes with it.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>An IAnsiConsole whose output a test can read.</summary>
public sealed class TestConsole
{
    private readonly StringWriter writer = new();

    /// <summary>
    /// ANSI and colors are off, so Output holds plain text that Contains checks can match.
    /// </summary>
    public TestConsole() =>
        Console = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Ansi = AnsiSupport.No,
            ColorSystem = ColorSystemSupport.NoColors,
            Out = new AnsiConsoleOutput(writer),
        });

    public IAnsiConsole Console { get; }

    public string Output => writer.ToString();
}
