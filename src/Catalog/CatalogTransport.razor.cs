using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sha256HashAlgorithm = global::System.Security.Cryptography.SHA256;

namespace PriroTec.ProfileSync.Catalog;

/// <summary>Servis yanıt zarfı: {succeeded,result,code,message}.</summary>
public sealed record ServiceResponseEnvelope<T>(bool Succeeded, T? Result, string? Code, string? Message);

/// <summary>Katalog API hatası: HTTP durum kodunu ve varsa sunucunun hata kodunu taşır.</summary>
public sealed class CatalogApiException : Exception
{
    /// <summary>
    /// Status code and server code are kept apart from the message so callers can branch on them
    /// without parsing text.
    /// </summary>
    public CatalogApiException(int statusCode, string? code, string message) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    /// <summary>
    /// Holds the HTTP status of the failed catalog call.
    /// </summary>
    public int StatusCode { get; }
    /// <summary>
    /// Null when the server sent no error code of its own.
    /// </summary>
    public string? Code { get; }
}

/// <summary>Agent yapılandırma anlık görüntüsü: roller, talimat grupları ve parçaları,
/// yetenekler ve profiller.</summary>
public sealed record AgentConfigSnapshot(
    IReadOnlyList<SnapshotRole> Roles,
    IReadOnlyList<SnapshotInstructionGroup> InstructionGroups,
    IReadOnlyList<SnapshotInstructionShard> InstructionShards,
    IReadOnlyList<SnapshotSkill> Skills,
    IReadOnlyList<SnapshotProfile> Profiles);
