/*
 * Tests the Claude Desktop skill report across repeated prepare runs on one target and catalog,
 * and checks that the local compose emitter calls docker only for real runs with changed files.
 */
using System.Text.Json.Nodes;
using PriroTec.ProfileSync.Emit;
using PriroTec.ProfileSync.Headless;
using PriroTec.ProfileSync.Resolve;

namespace PriroTec.ProfileSync.Tests;

public class DesktopAndComposeTests
{
    /// <summary>
    /// Runs headless prepare for role dev with only the claude-desktop editor, asserts exit 0, and
    /// returns the console output.
    /// </summary>
    private static string Prepare(TempDir target, SnapshotCatalog catalog)
    {
        var console = new TestConsole();
        Assert.Equal(0, HeadlessMode.Prepare(["--role", "dev", "--editors", "claude-desktop", "--target-dir", target.Path,
            "--api-base", "http://catalog", "--pat", "P"], target.Path, _ => null, catalog, console.Console, new StringWriter()));
        return console.Output;
    }

    [Fact]
    public void DesktopReportsNewChangedAndGoneSkills()
    {
        using var target = new TempDir();
        var catalog = new SnapshotCatalog();

        Assert.Contains("yeni testing", Prepare(target, catalog));
        Assert.DoesNotContain("Role Skills", target.Read(".claude-desktop/dev.md"));
        Assert.Contains("frontier testing", target.Read(".claude-desktop/skills/testing/SKILL.md"));
        var state = target.Read(".claude-desktop/skill-state.json");

        // A second identical run reports no change and leaves the state file byte-equal.
        Assert.Contains("degisiklik yok", Prepare(target, catalog));
        Assert.Equal(state, target.Read(".claude-desktop/skill-state.json"));

        // Editing the first skill's body must change its hash.
        catalog.Snapshot["skills"]![0]!["body"] = "changed\n";
        Assert.Contains("degisti testing", Prepare(target, catalog));

        // Listing only review makes review new and testing removed, and the state keeps role dev.
        catalog.Profile(1)["skills"] = new JsonArray("review");
        var output = Prepare(target, catalog);
        Assert.Contains("yeni review", output);
        Assert.Contains("kalkti testing", output);
        Assert.Equal("dev", (string?)JsonNode.Parse(target.Read(".claude-desktop/skill-state.json"))!["role"]);
    }

    [Fact]
    public void LocalComposeCallsDockerOnlyWhenSomethingChanged()
    {
        using var target = new TempDir();
        var calls = new List<string>();
        DockerCli.Result Docker(IReadOnlyList<string> args) { calls.Add(string.Join(' ', args)); return new(0, "", ""); }
        ResolvedSkill[] skills = [new("testing", "Test", "body\n", [])];
        // Each call uses a fresh FileOutputService, so only file content decides whether docker
        // runs.
        void Emit(string text, bool dryRun) => LocalComposeEmitter.Emit(target.Path, "dev", text,
            skills, new FileOutputService(new SyncStats(), dryRun, new TestConsole().Console), new TestConsole().Console, Docker);

        // The first write changes files, so pull and restart run with the full .local-compose
        // path.
        Emit("v1", false);
        var dir = target.File(".local-compose");
        Assert.Equal([$"compose --project-directory {dir} pull", $"compose --project-directory {dir} restart"], calls);
        Assert.Equal("v1", target.Read(".local-compose/dev.md"));
        Assert.True(File.Exists(target.File(".local-compose/skills/testing/SKILL.md")));

        // Same content: no call. Changed content in a dry run: no call. Only the real v2 run adds
        // two calls, 4 in total.
        Emit("v1", false);
        Emit("v2", true);
        Assert.Equal(2, calls.Count);
        Emit("v2", false);
        Assert.Equal(4, calls.Count);
    }
}
