/*
 * Drives McpCommand's api, coordinator, lane and desktop-path entry points against a temp folder
 * and reads the resulting JSON config files back from disk. Servers parses a file and returns its
 * mcpServers object, which the assertions use to check key order, header sets and the survival of
 * entries the tool did not write. One test passes its own desktop config path and another injects
 * the git call, so neither needs a real home folder or repository.
 */
using System.Text.Json.Nodes;
using PriroTec.ProfileSync.Emit;
using PriroTec.ProfileSync.Headless;

namespace PriroTec.ProfileSync.Tests;

public class McpCommandTests
{
    /// <summary>
    /// Reads and parses the file on every call, so each assertion sees what is on disk at that
    /// moment.
    /// </summary>
    private static JsonObject Servers(string path) => (JsonObject)JsonNode.Parse(File.ReadAllText(path))!["mcpServers"]!;

    [Fact]
    public void ApiWritesEntriesBesideForeignOnesAndRotatesDesktopBackups()
    {
        using var dir = new TempDir();
        // A pre-existing foreign server and an unrelated top-level "keep" key; the assertions
        // expect both to survive, with the foreign entry still listed first.
        dir.Write(".mcp.json", """{"mcpServers":{"foreign":{"url":"http://f"}},"keep":true}""");
        var desktop = dir.Write("desktop/claude_desktop_config.json", """{"mcpServers":{"mine":{"command":"x"}}}""");

        // Four runs with tokens TOK1 to TOK4: the final configs carry TOK4, and the desktop
        // backups shift one place per run, so .bak.1 holds the state before run 4 (TOK3), .bak.3
        // the state before run 2 (TOK1), and no .bak.4 exists.
        for (var i = 1; i <= 4; i++)
        {
            var opt = new McpApiOptions("http://api/", "TOK" + i, ["claude-code", "cursor", "claude-desktop"], dir.Path, false);
            Assert.Equal(0, McpCommand.RunApi(opt, new TestConsole().Console, desktop));
        }

        var claude = Servers(dir.File(".mcp.json"));
        Assert.Equal(["foreign", "agent-ops", "knowledge-base"], claude.Select(p => p.Key));
        Assert.Equal("http", (string?)claude["agent-ops"]!["type"]);
        Assert.Equal("http://api/mcp/knowledge-base", (string?)claude["knowledge-base"]!["url"]);
        Assert.Equal("Bearer TOK4", (string?)claude["agent-ops"]!["headers"]!["Authorization"]);
        Assert.True((bool)JsonNode.Parse(dir.Read(".mcp.json"))!["keep"]!);
        // The second editor's entry carries no "type" field, while the project .mcp.json entry has
        // "type": "http".
        Assert.Null(Servers(dir.File(".cursor/mcp.json"))["agent-ops"]!["type"]);
        Assert.Equal("TOK4", (string?)JsonNode.Parse(dir.Read(".agent-runtime.json"))!["servers"]!["agent-ops"]!["token"]);

        // The desktop entry launches a command ("npx") and passes the bearer value through the
        // AUTHORIZATION env key, while the user's own "mine" entry stays in place.
        var entry = Servers(desktop)["agent-ops"]!;
        Assert.Equal("npx", (string?)entry["command"]);
        Assert.Equal("Bearer TOK4", (string?)entry["env"]!["AUTHORIZATION"]);
        Assert.NotNull(Servers(desktop)["mine"]);
        Assert.Contains("TOK3", File.ReadAllText(desktop + ".bak.1"));
        Assert.Contains("TOK1", File.ReadAllText(desktop + ".bak.3"));
        Assert.False(File.Exists(desktop + ".bak.4"));
    }

    [Fact]
    public void UnignoredTargetInGitTreeIsRefusedWithNothingWritten()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.File(".git"));
        var opt = new McpApiOptions("http://api", "TOK", ["claude-code"], dir.Path, false);

        // With the injected git result (exit code 1, empty output), RunApi returns 1 and writes
        // nothing: the folder still holds only .git.
        var rc = McpCommand.RunApi(opt, new TestConsole().Console, git: (_, _) => new GitIgnoreGuard.GitResult(1, ""));

        Assert.Equal(1, rc);
        Assert.Equal([dir.File(".git")], Directory.EnumerateFileSystemEntries(dir.Path));
    }

    [Fact]
    public void CoordinatorWritesRoleOrPatEntryAndLaneStandsBesideIt()
    {
        using var dir = new TempDir();
        // The environment lookup returns null, so --actor-role is the only role source, and the
        // written headers are X-Conductor-Role followed by X-Client.
        var noPat = McpArgs.ParseCoordinator(["--url", "http://c/mcp", "--actor-role", "lead", "--target-dir", dir.Path], dir.Path, _ => null);
        Assert.Equal(0, McpCommand.RunCoordinator(noPat.Options, new TestConsole().Console));
        var headers = Servers(dir.File(".mcp.json"))["conductor"]!["headers"]!.AsObject();
        Assert.Equal(["X-Conductor-Role", "X-Client"], headers.Select(h => h.Key));

        // The lane entry is written beside the coordinator one, with a URL and no headers.
        Assert.Equal(0, McpCommand.RunLane(new McpLaneOptions("http://c/lane", ["claude-code"], dir.Path, false, null), new TestConsole().Console));
        // Here the PAT comes from PROFILE_SYNC_COORDINATOR_PAT, so the rerun swaps the role header
        // for Authorization, keeps X-Client, and leaves conductor-lane untouched.
        var withPat = McpArgs.ParseCoordinator(["--url", "http://c/mcp", "--target-dir", dir.Path], dir.Path,
            n => n == "PROFILE_SYNC_COORDINATOR_PAT" ? "CP" : null);
        Assert.Equal(0, McpCommand.RunCoordinator(withPat.Options, new TestConsole().Console));

        var servers = Servers(dir.File(".mcp.json"));
        Assert.Equal(["Authorization", "X-Client"], servers["conductor"]!["headers"]!.AsObject().Select(h => h.Key));
        Assert.Equal("http://c/lane", (string?)servers["conductor-lane"]!["url"]);
        Assert.Null(servers["conductor-lane"]!["headers"]);
    }

    [Fact]
    public void CoordinatorNeedsExactlyOneRoleSource()
    {
        // Neither a role nor a PAT is invalid, and so is giving both --actor-role and
        // --coordinator-pat.
        Assert.False(McpArgs.ParseCoordinator(["--url", "http://c"], "/", _ => null).IsValid);
        Assert.False(McpArgs.ParseCoordinator(["--url", "http://c", "--actor-role", "r", "--coordinator-pat", "P"], "/", _ => null).IsValid);
    }

    [Fact]
    public void DesktopPathPrintsJsonAndFailsWithoutPath()
    {
        var known = new StringWriter();
        // With a known path, RunDesktopPath prints one JSON line holding platform, path, exists
        // and reason, and returns 0.
        Assert.Equal(0, McpCommand.RunDesktopPath(known, new ClaudeDesktopMcpWriter.Location("linux", "/h/.config/Claude/claude_desktop_config.json", false, null)));
        Assert.Equal("""{"platform":"linux","path":"/h/.config/Claude/claude_desktop_config.json","exists":false,"reason":null}""", known.ToString().Trim());

        var unknown = new StringWriter();
        // Without a path the exit code is 1, but the JSON is still printed, with "path": null.
        Assert.Equal(1, McpCommand.RunDesktopPath(unknown, new ClaudeDesktopMcpWriter.Location("linux", null, false, "HOME yok")));
        Assert.Contains("\"path\":null", unknown.ToString());
    }
}
