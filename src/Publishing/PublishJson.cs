using System.Text.Json;
using System.Text.Json.Nodes;

namespace PriroTec.ProfileSync.Publishing;

/// <summary>Yayin ortak fragmanlari.</summary>
internal static class PublishJson
{
    /// <summary>Once snake, yoksa camel anahtar; nesne degilse null.</summary>
    public static JsonNode? Pick(JsonNode? o, string snake, string camel)
    {
        // The snake_case key wins even if the camelCase key is also present. A key holding JSON
        // null falls through to camel, because the indexer returns null for it.
        return o is JsonObject obj ? (obj[snake] ?? obj[camel]) : null;
    }

    /// <summary>Listede once items, sonra duz dizi; yoksa bos (exception
    /// yok).</summary>
    public static IEnumerable<JsonNode?> Items(JsonNode? list)
    {
        // An object with a non-array "items" is neither unwrapped nor treated as an array, so it
        // yields an empty sequence.
        if (list is JsonObject obj && obj["items"] is JsonArray items)
        {
            return items;
        }
        // An empty sequence is returned instead of throwing, so a missing or malformed list just
        // publishes nothing.
        return list is JsonArray arr ? arr : [];
    }

    /// <summary>Yalniz string deger (TryGetValue&lt;string&gt;); aksi null
    /// (sayi 3 != string "3").</summary>
    public static string? Str(JsonNode? node)
    {
        // Strict: a number 3 gives null here, while Raw would give "3".
        return node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    }

    /// <summary>
    /// Returns the unquoted text for a string, the compact JSON for any other node, and null only
    /// for a missing or null node.
    /// </summary>
    public static string? Raw(JsonNode? node)
    {
        return node is JsonValue v && v.TryGetValue<string>(out var s)
            ? s
            : node?.ToJsonString();
    }

    /// <summary>UI gosterimi: anahtar yok "undefined", null "null", aksi
    /// dosyadaki bicim; string HAM (JSON tirnagi gosterme).</summary>
    public static string Display(JsonObject obj, string key)
    {
        // Telling "absent" apart from "present but null" relies on ContainsKey, since the indexer
        // gives null in both cases.
        if (!obj.ContainsKey(key))
        {
            return "undefined";
        }
        return Raw(obj[key]) ?? "null";
    }

    public static JsonNode? Clone(JsonNode? node)
    {
        // A node that already has a parent cannot be attached to a second object, so it must be
        // cloned before being moved into another payload.
        return node?.DeepClone();
    }

    /// <summary>Payload'a anahtar tasi (anahtar yoksa ekleme; false/{}/[]
    /// gecerli deger): DEEP clone (paylasilan referans iki payload'u sessiz
    /// baglardi).</summary>
    public static void Copy(JsonObject from, string key, JsonObject to)
    {
        // ContainsKey keeps an explicit null: the key is copied as null, while an absent key is
        // left out.
        if (from.ContainsKey(key))
        {
            to[key] = Clone(from[key]);
        }
    }
}

/// <summary>Rol yayini: slug + kaynak satiri.</summary>
internal sealed record RolePlan(string Slug, JsonObject Row);

/// <summary>Shard yayini: grup, slug, hedef kitle, aciklama, govde ve payload.</summary>
internal sealed record ShardPlan(
    string Group,
    string Slug,
    string Audience,
    string? Description,
    string Body,
    JsonObject Payload);

/// <summary>Skill yayini: variant, skill payload'u ve uyarilar.</summary>
internal sealed record SkillPlan(
    SkillVariant Variant,
    SkillPayload Skill,
    IReadOnlyList<string> Warnings);

/// <summary>Yazma siralamasindan ONCE okunmus + dogrulanmis kaynak plani.</summary>
internal sealed record PublishPlan(
    JsonObject Manifest,
    IReadOnlyList<RolePlan> Roles,
    JsonArray Groups,
    IReadOnlyList<ShardPlan> Shards,
    IReadOnlyList<SkillPlan> Skills,
    IReadOnlyList<FlatProfileRow> Profiles);
