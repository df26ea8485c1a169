using System.Text.Json;
using System.Text.Json.Nodes;

namespace PriroTec.ProfileSync.Emit;

// JSON config dosyasindaki MCP sunucu bolumunu birlestirir: sahip olunan sunucular eklenir
// ya da degistirilir, kaldirilanlar silinir, diger tum girdiler korunur.
public static class McpServersMerge
{
    // Mevcut icerigi ayristirir, birlestirir ve girintili JSON olarak doner.
    public static string Merge(string? existingJson, JsonObject ownedServers, string serversKey = "mcpServers", IReadOnlyCollection<string>? removedServers = null)
    {
        var root = Parse(existingJson);
        MergeInto(root, ownedServers, serversKey, removedServers);
        return Serialize(root);
    }

    // Sunucu bolumu yoksa olusturulur; sahip olunan her sunucu kopyalanarak yazilir.
    public static void MergeInto(JsonObject root, JsonObject ownedServers, string serversKey, IReadOnlyCollection<string>? removedServers = null)
    {
        // A missing section, or one that is not an object, is replaced by an empty object.
        if (root[serversKey] is not JsonObject existingServers)
        {
            existingServers = new JsonObject();
            root[serversKey] = existingServers;
        }

        // Removals run before additions, so a name that is both removed and owned ends up present
        // with the owned value.
        foreach (var name in removedServers ?? [])
            existingServers.Remove(name);

        foreach (var (name, value) in ownedServers)
            existingServers[name] = value?.DeepClone();
    }

    // Bos girdi yeni bir obje verir; gecersiz JSON ya da obje olmayan kok McpConfigException firlatir.
    public static JsonObject Parse(string? existingJson)
    {
        if (string.IsNullOrWhiteSpace(existingJson)) return new JsonObject();
        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(existingJson);
        }
        catch (JsonException ex)
        {
            throw new McpConfigException($"mevcut dosya gecerli JSON degil: {ex.Message}");
        }
        return parsed as JsonObject ?? throw new McpConfigException("mevcut dosyanin koku JSON obje degil.");
    }

    public static string Serialize(JsonObject root) => JsonSerializer.Serialize(root, JsonOpts);

    /// <summary>
    /// Combines server sets into one object; when names collide, the later set wins.
    /// </summary>
    public static JsonObject Union(params JsonObject[] sets)
    {
        var result = new JsonObject();
        foreach (var set in sets)
            foreach (var (name, value) in set)
                result[name] = value?.DeepClone();
        return result;
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
}
