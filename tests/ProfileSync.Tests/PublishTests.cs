/*
 * Runs PublishCommand against a small source tree on disk and a FakeCatalog handler that records
 * each request as "METHOD path". Tree lays out a manifest with one group, one shard, one role and
 * one profile, plus a skill with one reference; Run supplies the write PAT through a fake
 * environment lookup. The tests check the exact call order of a live run, the exit code and
 * earlier-write count when the catalog refuses a write, and that broken sources fail with exit 3
 * before any request.
 */
using System.Net;
using System.Text.Json.Nodes;
using PriroTec.ProfileSync.Publishing;

namespace PriroTec.ProfileSync.Tests;

public class PublishTests
{
    /// <summary>Answers like the catalog: lists (groups carry ids once posted), upserts return a draft row.</summary>
    private sealed class FakeCatalog(int refuseWriteNumber = 0) : HttpMessageHandler
    {
        /// <summary>
        /// Names of posted groups, in order; a GET of instruction-groups lists them back with ids
        /// 1, 2 and so on.
        /// </summary>
        private readonly List<string> groups = [];
        /// <summary>
        /// Counts every non-GET request in the run; the count both triggers the refusal and becomes
        /// the id returned for a write.
        /// </summary>
        private int writes;
        public List<string> Calls { get; } = [];
        /// <summary>
        /// Holds only the most recent request's header.
        /// </summary>
        public string? Authorization { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            Calls.Add($"{request.Method} {path}");
            Authorization = request.Headers.Authorization?.ToString();
            JsonNode? result = new JsonArray();
            if (request.Method != HttpMethod.Get)
            {
                // Pre-increment makes the count 1-based, so refuseWriteNumber 3 refuses the third
                // write and the default 0 never matches.
                if (++writes == refuseWriteNumber)
                    return new HttpResponseMessage(HttpStatusCode.Forbidden)
                    { Content = new StringContent("""{"succeeded":false,"code":"auth.forbidden","message":"no"}""") };
                var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
                if (path.EndsWith("/instruction-groups")) groups.Add((string)body!["name"]!);
                // The returned id is the write count: in the live run the profile POST is the
                // sixth write, which is why activation goes to /profiles/6/activate.
                result = new JsonObject { ["id"] = writes, ["status"] = "draft" };
            }
            else if (path.EndsWith("/instruction-groups"))
                result = new JsonArray(groups.Select((g, i) => (JsonNode)new JsonObject { ["id"] = i + 1, ["name"] = g }).ToArray());
            return new HttpResponseMessage(HttpStatusCode.OK)
            { Content = new StringContent(new JsonObject { ["succeeded"] = true, ["result"] = result }.ToJsonString()) };
        }
    }

    private static TempDir Tree()
    {
        var dir = new TempDir();
        // The groups manifest points the single always-on shard at the instructions file written
        // below it.
        dir.Write("manifest/groups.json", """
            {"instructionGroups":[{"name":"core","title":"Core","shards":[
              {"slug":"basics","path":"instructions/core/shared/basics.md","sortOrder":1,"tier":"always-on"}]}]}
            """);
        dir.Write("manifest/roles.json", """{"agentRoles":[{"slug":"dev","displayName":"Dev"}]}""");
        dir.Write("manifest/profiles.json", """{"profileTree":[{"role":"dev","instructionGroups":["core"],"skills":["testing"]}]}""");
        // The @description marker supplies the shard's description.
        dir.Write("instructions/core/shared/basics.md", "<!-- @description: Temel -->\n# Basics\n");
        dir.Write("skills/testing/shared/SKILL.md", "---\nname: testing\ndescription: Test\n---\n\nbody\n");
        dir.Write("skills/testing/shared/references/a.md", "ref\n");
        return dir;
    }

    private static Task<int> Run(TempDir tree, FakeCatalog catalog, TextWriter stderr, bool dryRun = false) =>
        PublishCommand.RunAsync(new PublishOptions(tree.Path, "http://catalog", dryRun, false, false, false, false, false),
            tree.Path, n => n == "PROFILE_SYNC_PUBLISH_PAT" ? "WPAT" : null, catalog, new StringWriter(), stderr);

    [Fact]
    public async Task LiveRunWritesEverythingInOrder()
    {
        using var tree = Tree();
        var catalog = new FakeCatalog();

        Assert.Equal(0, await Run(tree, catalog, new StringWriter()));

        Assert.Equal("Bearer WPAT", catalog.Authorization);
        // Groups and roles are listed first; then the role is created and activated, the group
        // created and listed again, the shard and skill pushed, everything listed, and the profile
        // posted, activated and listed last.
        Assert.Equal(
        [
            "GET /agent-config/instruction-groups", "GET /agent-config/roles", "POST /agent-config/roles",
            "POST /agent-config/roles/dev/activate", "POST /agent-config/instruction-groups",
            "GET /agent-config/instruction-groups", "POST /agent-config/instruction-shards", "POST /agent-config/skills",
            "GET /agent-config/instruction-shards", "GET /agent-config/instruction-groups", "GET /agent-config/skills",
            "POST /agent-config/profiles", "POST /agent-config/profiles/6/activate", "GET /agent-config/profiles",
        ], catalog.Calls);
    }

    [Fact]
    public async Task ScopeRefusalExitsFourWithWritesBeforeIt()
    {
        using var tree = Tree();
        var stderr = new StringWriter();

        // Refusing write 3, the group POST, yields ExitScopeDenied, and stderr reports that 2
        // writes (the role and its activation) had already happened.
        Assert.Equal(PublishCommand.ExitScopeDenied, await Run(tree, new FakeCatalog(refuseWriteNumber: 3), stderr));
        Assert.Contains("bu kosuda once 2 yazma yapilmisti", stderr.ToString());
    }

    [Theory]
    [InlineData("instructions/core/shared/basics.md", null, "audience drift")]
    [InlineData("skills/testing/shared/SKILL.md", "---\nname: testing\n\nbody\n", "kapanis")]
    [InlineData("skills/testing/shared/SKILL.md", "---\nname: testing\ndescription:\ntags:\n  - qa\n---\n\nbody\n", "'description' eksik")]
    [InlineData("manifest/profiles.json", """{"profileTree":[{"role":"dev","skills":["nosuch"]}]}""", "cozunmedi")]
    public async Task BrokenSourceStopsBeforeAnyWrite(string file, string? content, string reason)
    {
        using var tree = Tree();
        // The null-content row adds "audience":"local" to the shard entry in groups.json; the
        // other rows break the SKILL.md front matter or name a skill that does not exist.
        if (content is null)
            tree.Write("manifest/groups.json", tree.Read("manifest/groups.json").Replace("\"tier\"", "\"audience\":\"local\",\"tier\""));
        else
            tree.Write(file, content);
        var catalog = new FakeCatalog();
        var stderr = new StringWriter();

        Assert.Equal(3, await Run(tree, catalog, stderr));
        Assert.Contains(reason, stderr.ToString());
        // Every broken source must fail before the first request.
        Assert.Empty(catalog.Calls);
    }
}
