/*
 * Exercises HeadlessMode.Verify against a temporary target directory that HeadlessMode.Prepare
 * first fills from an in-memory SnapshotCatalog. Local verify compares the disk with what Prepare
 * wrote, while remote verify compares it with the catalog's current content. Each test must call
 * Prepare before a clean verify can return 0.
 */
using PriroTec.ProfileSync.Headless;

namespace PriroTec.ProfileSync.Tests;

public class VerifyTests
{
    /// <summary>
    /// Asserting exit code 0 makes setup failures show up here; the three editors chosen decide
    /// which directories are managed.
    /// </summary>
    private static void Prepare(TempDir target, SnapshotCatalog catalog) =>
        Assert.Equal(0, HeadlessMode.Prepare(["--role", "dev", "--editors", "claude-code,cursor,local-compose", "--target-dir", target.Path,
            "--api-base", "http://catalog", "--pat", "P"], target.Path, _ => null, catalog, new TestConsole().Console, new StringWriter()));

    /// <summary>
    /// The target directory is appended after the caller's arguments, and stderr is discarded so
    /// only stdout is returned.
    /// </summary>
    private static (int Code, string Output) Verify(TempDir target, SnapshotCatalog catalog, params string[] args)
    {
        var stdout = new StringWriter();
        var code = HeadlessMode.Verify([.. args, "--target-dir", target.Path], target.Path, _ => null, catalog, stdout, new StringWriter());
        return (code, stdout.ToString());
    }

    [Fact]
    public void LocalVerifyReportsWhatChangedOnDisk()
    {
        using var target = new TempDir();
        var catalog = new SnapshotCatalog();
        // Before Prepare has run, verify fails with exit code 1.
        Assert.Equal(1, Verify(target, catalog).Code);

        Prepare(target, catalog);
        target.Write(".local-compose/compose.yaml", "services: {}\n");
        Assert.Equal(0, Verify(target, catalog).Code);

        File.Delete(target.File(".cursor/rules/style.mdc"));
        File.AppendAllText(target.File("CLAUDE.md"), "edit");
        target.Write(".claude/skills/mine.md", "x");
        target.Write(".local-compose/skills/mine.md", "x");
        target.Write(".claude-desktop/old.md", "x");
        var (code, output) = Verify(target, catalog);

        Assert.Equal(1, code);
        // Findings come in this order, followed by a summary count; .claude-desktop was not among
        // the editors given to Prepare.
        Assert.Equal(["missing .cursor/rules/style.mdc", "modified CLAUDE.md", "orphan .claude/skills/mine.md",
            "orphan .local-compose/skills/mine.md", "unmanaged-editor-dir .claude-desktop", "verify: 5 bulgu."], output.Trim().Split('\n'));
    }

    [Fact]
    public void RemoteVerifyReportsFilesTheCatalogWouldNowChange()
    {
        using var target = new TempDir();
        var catalog = new SnapshotCatalog();
        Prepare(target, catalog);
        // Without --api-base and --pat, remote verify returns 3; with them and an unchanged
        // catalog, it returns 0.
        Assert.Equal(3, Verify(target, catalog, "--remote").Code);
        Assert.Equal(0, Verify(target, catalog, "--remote", "--api-base", "http://catalog", "--pat", "P").Code);

        // The body edit makes both CLAUDE.md and style.mdc stale, and the slug rename reports
        // intro.mdc as new and basics.mdc as removed.
        catalog.Shard("style")["body"] = "# Style\nedited\n";
        catalog.Shard("basics")["slug"] = "intro";
        // --session-id is passed in place of --pat here.
        var (code, output) = Verify(target, catalog, "--remote", "--api-base", "http://catalog", "--session-id", "S");

        Assert.Equal(1, code);
        Assert.Contains("content-stale CLAUDE.md\n", output);
        Assert.Contains("content-stale .cursor/rules/style.mdc\n", output);
        Assert.Contains("content-stale .cursor/rules/intro.mdc (yeni", output);
        Assert.Contains("content-stale .cursor/rules/basics.mdc (kaldirilmis", output);
        // Remote verify only reports, so no intro file is written.
        Assert.Empty(Directory.EnumerateFiles(target.File(".cursor/rules"), "intro*"));
    }
}
