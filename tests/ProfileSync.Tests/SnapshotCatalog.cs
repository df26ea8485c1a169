/*
 * An HttpMessageHandler that answers every request with the same envelope: success with a deep
 * copy of Snapshot as the result, or, when Status is not OK, a failure with code
 * auth.unauthorized. Each request's Authorization header, or its X-Session-Id value when that
 * header is missing, is appended to Authorizations. Tests change Snapshot, Status, or single
 * entries found through Shard and Profile between runs, and each response clones the snapshot at
 * that moment.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace PriroTec.ProfileSync.Tests;

/// <summary>Serves a catalog snapshot that a test may change between runs.</summary>
public sealed class SnapshotCatalog : HttpMessageHandler
{
    /// <summary>
    /// The style shard and the testing skill each have a shared and a local variant; the four
    /// profiles for role dev differ in specificity: 1 is the base frontier profile, 2 the local
    /// tier, 3 adds work type and scope, and 4 adds a stack along with the backend group.
    /// </summary>
    public JsonObject Snapshot { get; } = JsonNode.Parse("""
        {
          "roles": [{"slug":"dev","displayName":"Dev","baseType":"dev","actorRole":"dev","toolReport":"full",
                     "coreKbSources":[],"skills":["testing","nosuch"],"instructionPipeline":[],"status":"active"}],
          "instructionGroups": [{"id":1,"name":"core","title":"Core","description":"","shardCount":3},
                                {"id":2,"name":"backend","title":"Backend","description":"","shardCount":1}],
          "instructionShards": [
            {"id":10,"groupId":1,"groupName":"core","sortOrder":2,"tier":"topic-based","description":"Stil","body":"# Style\nfrontier style\n","slug":"style","audience":"shared"},
            {"id":11,"groupId":1,"groupName":"core","sortOrder":2,"tier":"topic-based","description":"Stil","body":"# Style\nlocal style\n","slug":"style","audience":"local"},
            {"id":12,"groupId":1,"groupName":"core","sortOrder":1,"tier":"always-on","description":"","body":"# Basics\nProje: {{projectName}}\n{{skillMap}}\n\\{{x}}\n","slug":"basics","audience":"shared"},
            {"id":13,"groupId":2,"groupName":"backend","sortOrder":1,"tier":"path-scoped","description":"Dotnet","body":"<!-- @globs: src/**/*.cs -->\n# Dotnet\n","slug":"dotnet","audience":"shared"}],
          "skills": [
            {"name":"testing","description":"Test","body":"frontier testing\n","references":[{"skillName":"testing","path":"references/a.md","sortOrder":0,"body":"ref a\n"}],"audience":"shared"},
            {"name":"testing","description":"Test","body":"local testing\n","references":[],"audience":"local"},
            {"name":"review","description":"Review","body":"review body\n","references":[],"audience":"shared"}],
          "profiles": [
            {"id":1,"role":"dev","workType":null,"scope":null,"stack":null,"instructionGroups":["core"],"skills":["testing"],"status":"active","modelTier":"frontier"},
            {"id":2,"role":"dev","workType":null,"scope":null,"stack":null,"instructionGroups":["core"],"skills":["testing"],"status":"active","modelTier":"local"},
            {"id":3,"role":"dev","workType":"feature","scope":"api","stack":null,"instructionGroups":["core"],"skills":["testing","review"],"status":"active","modelTier":"frontier"},
            {"id":4,"role":"dev","workType":null,"scope":null,"stack":"dotnet","instructionGroups":["core","backend"],"skills":["testing"],"status":"active","modelTier":"frontier"}]
        }
        """)!.AsObject();

    /// <summary>
    /// Sets both the HTTP status and the body shape of every later response.
    /// </summary>
    public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
    /// <summary>
    /// One entry per request, in order; tests read Single() or Last().
    /// </summary>
    public List<string> Authorizations { get; } = [];

    /// <summary>
    /// First throws when no shard matches both the slug and the audience, which defaults to shared.
    /// </summary>
    public JsonObject Shard(string slug, string audience = "shared") =>
        Snapshot["instructionShards"]!.AsArray().Select(s => s!.AsObject())
            .First(s => (string?)s["slug"] == slug && (string?)s["audience"] == audience);

    /// <summary>
    /// Ids are compared as long; a missing id makes First throw.
    /// </summary>
    public JsonObject Profile(long id) =>
        Snapshot["profiles"]!.AsArray().Select(p => p!.AsObject()).First(p => (long)p["id"]! == id);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Authorizations.Add(request.Headers.Authorization?.ToString() ?? "X-Session-Id " + string.Join("", request.Headers.TryGetValues("X-Session-Id", out var s) ? s : []));
        // DeepClone serializes a copy, so later edits to Snapshot leave earlier responses as they
        // were.
        var body = Status == HttpStatusCode.OK
            ? new JsonObject { ["succeeded"] = true, ["result"] = Snapshot.DeepClone() }
            : new JsonObject { ["succeeded"] = false, ["code"] = "auth.unauthorized", ["message"] = "token" };
        return Task.FromResult(new HttpResponseMessage(Status) { Content = new StringContent(body.ToJsonString()) });
    }
}
