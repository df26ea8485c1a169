/*
 * Holds one flattened profile coordinate with its instruction groups and skills. It builds a
 * pipe-joined key for comparing rows and the JSON upload object.
 */
using System.Text.Json.Nodes;

namespace PriroTec.ProfileSync.Publishing;

/// <summary>Duzlestirilmis profil satiri: koordinat (role/workType/scope/stack/modelTier) + instruction gruplari ve skill listesi.</summary>
public sealed class FlatProfileRow
{
    public required string Role { get; init; }
    /// <summary>
    /// Missing axes become empty segments in Key, so Role dev with ModelTier large gives
    /// dev||||large, but they are sent as JSON null in ToPayload.
    /// </summary>
    public string? WorkType { get; init; }
    public string? Scope { get; init; }
    public string? Stack { get; init; }
    public required string ModelTier { get; init; }
    public required IReadOnlyList<string> InstructionGroups { get; init; }
    /// <summary>
    /// Skills alone can be replaced after construction; ToPayload reads whatever list is current.
    /// </summary>
    public required IReadOnlyList<string> Skills { get; set; }

    /// <summary>Koordinat anahtari: Role|WorkType|Scope|Stack|ModelTier (eksik eksen bos).</summary>
    public string Key => $"{Role}|{WorkType ?? ""}|{Scope ?? ""}|{Stack ?? ""}|{ModelTier}";

    /// <summary>Satirin yukleme govdesi.</summary>
    public JsonObject ToPayload() => new JsonObject
    {
        ["role"] = Role,
        ["workType"] = WorkType,
        ["scope"] = Scope,
        ["stack"] = Stack,
        ["modelTier"] = ModelTier,
        ["instructionGroups"] = new JsonArray(InstructionGroups.Select(g => (JsonNode?)g).ToArray()),
        ["skills"] = new JsonArray(Skills.Select(s => (JsonNode?)s).ToArray()),
    };
}
