/*
 * Exercises FileOutputService and RenderState in a throwaway folder: writing only when content
 * changes, the dry-run flag, folder cleanup, and how the render-state manifest is written, read
 * back, cleared and refused when it cannot be parsed. Each test builds its own service over a
 * fresh SyncStats and TestConsole, so counters and printed output start empty.
 */
using PriroTec.ProfileSync.Capabilities;
using PriroTec.ProfileSync.Emit;

namespace PriroTec.ProfileSync.Tests;

public class FileOutputTests
{
    [Fact]
    public void WritesLeavesEqualFileAloneAndCleansFolder()
    {
        using var dir = new TempDir();
        var stats = new SyncStats();
        // The second constructor argument is the dry-run flag; false here lets writes reach disk,
        // unlike the true used in the next test.
        var output = new FileOutputService(stats, false, new TestConsole().Console);
        var path = dir.File("a/b/file.md");

        Assert.True(output.WriteIfChanged(path, "x\n", dir.Path));
        var stamp = File.GetLastWriteTimeUtc(path);
        // A second write of identical text returns false and keeps the file's timestamp, so the
        // counters end at (1, 1): one Written, one Unchanged.
        Assert.False(output.WriteIfChanged(path, "x\n", dir.Path));
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(path));
        Assert.Equal("x\n", dir.Read("a/b/file.md"));
        Assert.Equal((1, 1), (stats.Written, stats.Unchanged));
        Assert.Equal(FileOutputService.HashText("x\n"), output.WrittenPaths[path]);

        // Clean takes the folder to remove and the root; folder "a", holding only b/file.md, is
        // removed as a whole.
        output.Clean(dir.File("a"), dir.Path);
        Assert.False(Directory.Exists(dir.File("a")));
    }

    [Fact]
    public void DryRunWritesAndCleansNothing()
    {
        using var dir = new TempDir();
        dir.Write("keep/old.md", "old");
        var console = new TestConsole();
        var output = new FileOutputService(new SyncStats(), true, console.Console);

        // In dry run WriteIfChanged still returns true and records the path in WrittenPaths, but
        // the file never appears; the console line naming new.md is its only trace.
        Assert.True(output.WriteIfChanged(dir.File("new.md"), "n", dir.Path));
        output.Clean(dir.File("keep"), dir.Path);

        Assert.False(File.Exists(dir.File("new.md")));
        Assert.True(File.Exists(dir.File("keep/old.md")));
        Assert.Contains("new.md", console.Output);
        Assert.Contains(dir.File("new.md"), output.WrittenPaths.Keys);
    }

    [Fact]
    public void RenderStateRefusesUnreadableManifestAndDeletesEmptiedOne()
    {
        using var dir = new TempDir();
        var output = new FileOutputService(new SyncStats(), false, new TestConsole().Console);
        var kit = new RuntimeKitState(".agent-runtime", "img", "sha256:1", "2026-01-01T00:00:00Z",
            [new ManifestFile(".agent-runtime/run-job.sh", "ab")]);

        RenderState.WriteRuntimeKit(dir.Path, kit, output);
        Assert.Equal("img", RenderState.TryLoad(dir.Path, out _)!.RuntimeKit!.Image);
        // Clearing the kit from a state that held only the kit deletes the manifest file instead
        // of leaving an empty one behind.
        RenderState.ClearRuntimeKit(dir.Path, output);
        Assert.False(File.Exists(dir.File(RenderState.RelativePath)));

        // Unparsable JSON makes TryLoad return null with an error, and both EnsureWritable and
        // WriteRuntimeKit throw InvalidDataException instead of overwriting the file.
        dir.Write(RenderState.RelativePath, "{ bozuk");
        Assert.Null(RenderState.TryLoad(dir.Path, out var error));
        Assert.NotNull(error);
        Assert.Throws<InvalidDataException>(() => RenderState.EnsureWritable(dir.Path));
        Assert.Throws<InvalidDataException>(() => RenderState.WriteRuntimeKit(dir.Path, kit, output));
    }
}
