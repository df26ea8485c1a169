using System.Text.Json.Nodes;
using PriroTec.ProfileSync.Catalog;

namespace PriroTec.ProfileSync.Emit;

/// <summary>MCP server entries for the file editors' MCP files (HTTP entries with headers).</summary>
public static class McpConfigGenerator
{
    public static readonly string[] ApiServerNames = ["agent-ops", "knowledge-base"];

    public static string ApiServerUrl(string apiBase, string name) => $"{apiBase.Trim().TrimEnd('/')}/mcp/{name}";

    public static JsonObject BuildApiServers(string apiBase, CatalogAuth auth, string editorName)
    {
        var servers = new JsonObject();
        foreach (var name in ApiServerNames)
        {
            var entry = new JsonObject();
            // Claude Code reads an entry without a type as a stdio server.
            if (editorName == "claude-code") entry["type"] = "http";
            entry["url"] = ApiServerUrl(apiBase, name);
            entry["headers"] = new JsonObject { ["Authorization"] = "Bearer " + auth.Token };
            servers[name] = entry;
        }
        return servers;
    }

    /// <summary>'conductor': with a PAT only Authorization (+ X-Client); without one the role header.</summary>
    public static JsonObject BuildConductorServer(string url, string? actorRole, string editorName, string? pat)
    {
        var headers = new JsonObject();
        if (pat is not null) headers["Authorization"] = "Bearer " + pat;
        else if (actorRole is not null) headers["X-Conductor-Role"] = actorRole;
        headers["X-Client"] = editorName;
        return new JsonObject { ["conductor"] = new JsonObject { ["url"] = url, ["headers"] = headers } };
    }

    /// <summary>'conductor-lane': Authorization only with a PAT, else no headers.</summary>
    public static JsonObject BuildLaneServer(string url, string? pat = null)
    {
        var entry = new JsonObject { ["url"] = url };
        if (pat is not null) entry["headers"] = new JsonObject { ["Authorization"] = "Bearer " + pat };
        return new JsonObject { ["conductor-lane"] = entry };
    }
}
