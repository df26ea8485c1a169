/*
 * Runs HeadlessMode.Prepare end to end against SnapshotCatalog, rendering instructions and skills
 * into a temp target, then checks the files, the recorded render state and the exit codes. The
 * Prepare helpers append the target folder, the API base and a PAT after the test's own arguments
 * and pass an environment lookup that always returns null, so only the command line supplies
 * settings. Tests edit the catalog snapshot between runs to steer which profile wins and to
 * provoke failures.
 */
using System.Net;
using PriroTec.ProfileSync.Emit;
using PriroTec.ProfileSync.Headless;

namespace PriroTec.ProfileSync.Tests;

public class PrepareTests
{
    private static int Prepare(TempDir target, SnapshotCatalog catalog, params string[] args) =>
        Prepare(target, catalog, new TestConsole(), args);

    /// <summary>
    /// The catalog handler is passed in place of a network client; the final StringWriter takes
    /// stderr and is discarded here.
    /// </summary>
    private static int Prepare(TempDir target, SnapshotCatalog catalog, TestConsole console, params string[] args) =>
        HeadlessMode.Prepare([.. args, "--target-dir", target.Path, "--api-base", "http://catalog", "--pat", "RPAT"],
            target.Path, _ => null, catalog, console.Console, new StringWriter());

    [Fact]
    public void RendersProfileIntoFileEditorsAndRecordsRenderState()
    {
        using var target = new TempDir();
        var catalog = new SnapshotCatalog();
        // The local variant listed first with its own description: skillMap still takes the shared one.
        var skills = catalog.Snapshot["skills"]!.AsArray();
        // Takes the local testing variant from index 1 and puts it first; the rendered skill map
        // still shows "Test", not "Yerel".
        var local = skills[1]!;
        skills.RemoveAt(1);
        local["description"] = "Yerel";
        skills.Insert(0, local);

        Assert.Equal(0, Prepare(target, catalog, "--role", "dev", "--editors", "claude-code,cursor,trae"));

        // Exactly one catalog request was made, and it carried the --pat value as a bearer token.
        Assert.Equal("Bearer RPAT", catalog.Authorizations.Single());
        var claude = target.Read("CLAUDE.md");
        var name = Path.GetFileName(target.Path);
        // Basics (sortOrder 1) comes before Style (sortOrder 2); {{projectName}} becomes the
        // target folder's name, {{skillMap}} becomes "- `testing`: Test", and the escaped \{{x}}
        // comes out as a literal {{x}}. Shards are separated by "---" lines, and a Role Skills
        // section closes the file.
        Assert.Equal($"---\n\n# Basics\nProje: {name}\n- `testing`: Test\n{{{{x}}}}\n\n---\n\n# Style\nfrontier style\n\n---\n\n## Role Skills\n\n- `testing`: Test\n", claude);
        // The third editor's rules file must equal CLAUDE.md exactly.
        Assert.Equal(claude, target.Read(".trae/rules/project_rules.md"));
        Assert.Equal("---\nname: testing\ndescription: Test\n---\n\nfrontier testing\n", target.Read(".claude/skills/testing/SKILL.md"));
        Assert.Equal("ref a\n", target.Read(".claude/skills/testing/references/a.md"));
        // The topic-based style shard gets front matter with its description, empty globs and
        // alwaysApply false; the always-on basics shard gets alwaysApply true.
        Assert.StartsWith("---\ndescription: \"Stil\"\nglobs: \"\"\nalwaysApply: false\n---\n\n# Style", target.Read(".cursor/rules/style.mdc"));
        Assert.Contains("alwaysApply: true", target.Read(".cursor/rules/basics.mdc"));

        var state = RenderState.TryLoad(target.Path, out _)!;
        Assert.Equal("dev", state.Profile!.Role);
        Assert.Equal(["claude-code", "cursor", "trae"], state.Editors);
        Assert.Contains(state.Files, f => f.Path == "CLAUDE.md" && f.Sha256 == FileOutputService.HashText(claude));
        // Six files: CLAUDE.md, the third editor's rules file, SKILL.md, references/a.md,
        // style.mdc and basics.mdc.
        Assert.Equal(6, state.Files.Count);

        var again = new TestConsole();
        Assert.Equal(0, Prepare(target, catalog, again, "--role", "dev", "--editors", "claude-code,cursor,trae"));
        // On an identical rerun the console output must not contain "yazildi ".
        Assert.DoesNotContain("yazildi ", again.Output);
    }

    [Fact]
    public void MostSpecificProfileWinsAndLocalTierFallsBack()
    {
        using var target = new TempDir();
        var catalog = new SnapshotCatalog();

        // Stack (4) outranks work type + scope (3); the path-scoped shard keeps its body's globs.
        Assert.Equal(0, Prepare(target, catalog, "--role", "dev", "--work-type", "feature", "--scope", "api", "--stack", "dotnet", "--editors", "claude-code,cursor"));
        Assert.Contains("# Dotnet", target.Read("CLAUDE.md"));
        // The path-scoped shard's globs come from the @globs marker at the top of its body.
        Assert.Contains("globs: \"src/**/*.cs\"", target.Read(".cursor/rules/dotnet.mdc"));
        // Without --stack, profile 3 wins, and its second skill appears in the skill map.
        Assert.Equal(0, Prepare(target, catalog, "--role", "dev", "--work-type", "feature", "--scope", "api"));
        Assert.Contains("`review`", target.Read("CLAUDE.md"));

        // The local tier picks profile 2 and the local variants of both the style shard and the
        // testing skill.
        Assert.Equal(0, Prepare(target, catalog, "--role", "dev", "--model-tier", "local"));
        Assert.Contains("local style", target.Read("CLAUDE.md"));
        Assert.Contains("local testing", target.Read(".claude/skills/testing/SKILL.md"));

        // No active local profile: the frontier one, with frontier variants.
        catalog.Profile(2)["status"] = "archived";
        Assert.Equal(0, Prepare(target, catalog, "--role", "dev", "--model-tier", "local"));
        Assert.Contains("frontier style", target.Read("CLAUDE.md"));
        Assert.Contains("frontier testing", target.Read(".claude/skills/testing/SKILL.md"));
    }

    [Fact]
    public void UnknownTokenStopsBeforeAnyWrite()
    {
        using var target = new TempDir();
        var catalog = new SnapshotCatalog();
        // An unknown {{nope}} token makes Prepare return 1 with the target still empty, so token
        // checks run before any file is written.
        catalog.Shard("style")["body"] = "# Style\n{{nope}}\n";

        Assert.Equal(1, Prepare(target, catalog, "--role", "dev", "--editors", "claude-code,cursor"));
        Assert.Empty(Directory.EnumerateFileSystemEntries(target.Path));
    }

    [Fact]
    public void FailuresExitWithTheirCodes()
    {
        using var target = new TempDir();
        var catalog = new SnapshotCatalog();
        var stderr = new StringWriter();

        // A missing --role returns 3.
        Assert.Equal(3, Prepare(target, catalog, "--editors", "claude-code"));
        // With no --pat, no session id and an environment lookup that returns null, Prepare also
        // returns 3.
        Assert.Equal(3, HeadlessMode.Prepare(["--role", "dev", "--api-base", "http://catalog"], target.Path, _ => null, catalog, new TestConsole().Console, stderr));
        // An unknown role returns 1 with profile.resolve.not_found on stderr; the request carried
        // the X-Session-Id header in place of Authorization.
        Assert.Equal(1, HeadlessMode.Prepare(["--role", "nosuch", "--api-base", "http://catalog", "--session-id", "S"], target.Path, _ => null, catalog, new TestConsole().Console, stderr));
        Assert.Contains("profile.resolve.not_found", stderr.ToString());
        Assert.Equal("X-Session-Id S", catalog.Authorizations.Last());
        // A 401 from the catalog returns 1 and still leaves the target empty.
        catalog.Status = HttpStatusCode.Unauthorized;
        Assert.Equal(1, Prepare(target, catalog, "--role", "dev"));
        Assert.Empty(Directory.EnumerateFileSystemEntries(target.Path));
    }

    [Fact]
    public void SkillLeftOutOfProfileIsPrunedUnlessNoPrune()
    {
        using var target = new TempDir();
        var catalog = new SnapshotCatalog();
        // Profile 3 adds a second skill, so its SKILL.md is written.
        Assert.Equal(0, Prepare(target, catalog, "--role", "dev", "--work-type", "feature", "--scope", "api"));
        Assert.True(File.Exists(target.File(".claude/skills/review/SKILL.md")));

        var kept = new TestConsole();
        // A run that no longer includes that skill keeps it under --no-prune and reports it as
        // STALE.
        Assert.Equal(0, Prepare(target, catalog, kept, "--role", "dev", "--no-prune"));
        Assert.True(File.Exists(target.File(".claude/skills/review/SKILL.md")));
        Assert.Contains("STALE", kept.Output);

        // A dry run keeps it as well.
        Assert.Equal(0, Prepare(target, catalog, "--role", "dev", "--dry-run"));
        Assert.True(File.Exists(target.File(".claude/skills/review/SKILL.md")));

        // A plain run removes the leftover skill's whole folder, while the testing skill stays.
        Assert.Equal(0, Prepare(target, catalog, "--role", "dev"));
        Assert.False(Directory.Exists(target.File(".claude/skills/review")));
        Assert.True(File.Exists(target.File(".claude/skills/testing/SKILL.md")));
    }
}
