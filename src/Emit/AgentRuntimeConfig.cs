using System.Text.Json.Nodes;

namespace PriroTec.ProfileSync.Emit;

/// <summary>
/// İş klasöründeki ".agent-runtime.json" kimlik dosyası: MCP sunucularının
/// URL + token'ını ("servers") ve istemci imaj pin'ini ("image") taşır;
/// .mcp.json şişirilmez. Sahiplenilmiş sunucu anahtarları
/// (<see cref="McpConfigGenerator.ApiServerNames"/>) üretilen nesneyle
/// uzlaştırılır.
/// </summary>
public static class AgentRuntimeConfig
{
    public const string FileName = ".agent-runtime.json";
    public const string ServersKey = "servers";
    public const string ImageKey = "image";

    public static string PathIn(string targetDir) => Path.Combine(targetDir, FileName);

    /// <summary>
    /// Sahiplenilmiş API sunucularından tutucunun "servers" nesnesi: her ad için
    /// url + token.
    /// </summary>
    public static JsonObject BuildApiServers(string apiBase, string token)
    {
        // One entry is built per owned server name, and every entry shares the same token.
        var servers = new JsonObject();
        foreach (var name in McpConfigGenerator.ApiServerNames)
            servers[name] = new JsonObject { ["url"] = McpConfigGenerator.ApiServerUrl(apiBase, name), ["token"] = token };
        return servers;
    }

    /// <summary>Hedef klasörden oku (yoksa {}), servers'ı uzlaştır, yaz.
    /// pinnedImage verilirse "image" alanı da yazılır; verilmezse dosyada zaten
    /// varsa dokunulmadan kalır.</summary>
    public static void Emit(string targetDir, JsonObject ownedServers, FileOutputService fileOutput, string? pinnedImage = null)
    {
        // This overload loads the file itself and never removes the image pin; leaving pinnedImage
        // null keeps any existing pin.
        Emit(targetDir, Load(targetDir), ownedServers, fileOutput, pinnedImage, removeImage: false);
    }

    /// <summary>Dosyanın zaten yüklenmiş kökü üstünde uzlaştırma.
    /// pinnedImage ve removeImage birlikte verilemez: birisi yazım, diğeri sökümdür.</summary>
    public static void Emit(string targetDir, JsonObject root, JsonObject ownedServers, FileOutputService fileOutput,
        string? pinnedImage = null, bool removeImage = false)
    {
        // Setting and removing the pin are opposite actions, so asking for both is rejected before
        // anything is merged or written.
        if (pinnedImage is not null && removeImage)
            throw new ArgumentException("pinnedImage ve removeImage birlikte verilemez.", nameof(removeImage));

        // Only the owned keys under "servers" are reconciled; other top-level fields such as
        // "image" are preserved unless handled below.
        McpServersMerge.MergeInto(root, ownedServers, ServersKey);
        if (pinnedImage is not null) root[ImageKey] = pinnedImage;
        else if (removeImage) root.Remove(ImageKey);
        // WriteIfChanged leaves the file untouched when the serialized output equals its current
        // content.
        fileOutput.WriteIfChanged(PathIn(targetDir), McpServersMerge.Serialize(root), targetDir);
    }

    /// <summary>Sahiplenilmiş servers anahtarlarını ve image'ı çıkarır; dosya
    /// boş kalırsa silinir. Dosya yoksa false.</summary>
    public static bool Retire(string targetDir, JsonObject root, FileOutputService fileOutput)
    {
        var path = PathIn(targetDir);
        // A missing file means nothing is retired, so the caller gets false and no write or delete
        // happens.
        if (!File.Exists(path)) return false;

        if (root[ServersKey] is JsonObject servers)
        {
            // Sahipsiz anahtarlara dokunulmaz; hepsi sökülünce servers da kalkar.
            foreach (var name in McpConfigGenerator.ApiServerNames) servers.Remove(name);
            if (servers.Count == 0) root.Remove(ServersKey);
        }
        // The pin is always dropped on retire, even when unowned server keys keep the file alive.
        root.Remove(ImageKey);

        // If only foreign top-level keys remain, the file is rewritten; if the object is empty,
        // the file is deleted instead of being left as {}.
        if (root.Count == 0) fileOutput.Clean(path, targetDir);
        else fileOutput.WriteIfChanged(path, McpServersMerge.Serialize(root), targetDir);
        return true;
    }

    /// <summary>image anahtarı varsa true.</summary>
    public static bool HasImagePin(JsonObject root)
    {
        return root.ContainsKey(ImageKey);
    }

    /// <summary>Hedefteki .agent-runtime.json; yoksa {}. Bozuksa
    /// McpConfigException (dosya yolu önekli).</summary>
    public static JsonObject Load(string targetDir)
    {
        var path = PathIn(targetDir);
        // A missing file yields null, which Parse is expected to turn into an empty object.
        var existing = File.Exists(path) ? File.ReadAllText(path, System.Text.Encoding.UTF8) : null;
        try
        {
            return McpServersMerge.Parse(existing);
        }
        catch (McpConfigException ex)
        {
            // The file path is added to the parse error so the user can see which target's JSON is
            // broken.
            throw new McpConfigException($"{path}: {ex.Message}");
        }
    }
}
