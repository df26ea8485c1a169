/*
 * Fetches the agent configuration snapshot from a catalog HTTP API and unwraps it from a service
 * response envelope. The constructor sets the base address and one auth header on a single
 * HttpClient, and every GetSnapshotAsync call reuses them until Dispose releases the client. A
 * non-success status, an unparseable body, succeeded:false or a missing result is raised as
 * CatalogApiException, which carries the HTTP status and the server's code.
 */
using System.Text.Json;

namespace PriroTec.ProfileSync.Catalog;

/// <summary>Servis yanıt zarfı: {succeeded,result,code,message}.</summary>
public sealed record ServiceResponseEnvelope<T>(bool Succeeded, T? Result, string? Code, string? Message);

/// <summary>Katalog API hatası: HTTP durum kodunu ve varsa sunucunun hata kodunu taşır.</summary>
public sealed class CatalogApiException : Exception
{
    public CatalogApiException(int statusCode, string? code, string message) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public int StatusCode { get; }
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

/// <summary>
/// Katalog API okuma istemcisi: <c>GET {apiBase}/agent-config/snapshot</c>. PAT Bearer olarak,
/// oturum kimligi X-Session-Id basligiyla gider.
/// </summary>
public sealed class CatalogTransport : IDisposable
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so the lowercase envelope fields bind
    /// to the record's PascalCase parameters.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;

    public CatalogTransport(string apiBase, CatalogAuth auth, HttpMessageHandler? handler = null)
    {
        http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Trimming and then adding back exactly one slash keeps the last base segment when the
        // relative path resolves. For example, a base ending in "/api//" becomes "/api/", while a
        // base ending in "/api" without the slash would lose "api" during Uri resolution.
        http.BaseAddress = new Uri(apiBase.Trim().TrimEnd('/') + "/");
        // Only one header is ever set: Pat sends the token as a Bearer credential, and any other
        // method sends it as X-Session-Id.
        if (auth.Method == CatalogAuthMethod.Pat)
            http.DefaultRequestHeaders.Authorization = new("Bearer", auth.Token.Trim());
        else
            http.DefaultRequestHeaders.Add("X-Session-Id", auth.Token.Trim());
    }

    /// <summary>Non-success status or <c>succeeded:false</c> throws <see cref="CatalogApiException"/>.</summary>
    public async Task<AgentConfigSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        using var response = await http.GetAsync("agent-config/snapshot", cancellationToken);
        // The body is read before the status is checked, so an error response can still supply the
        // server's code and message.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        ServiceResponseEnvelope<AgentConfigSnapshot>? envelope = null;
        // Malformed JSON is swallowed and leaves envelope null, so that failure surfaces as the
        // same CatalogApiException below.
        try { envelope = JsonSerializer.Deserialize<ServiceResponseEnvelope<AgentConfigSnapshot>>(text, Json); }
        catch (JsonException) { }

        var status = (int)response.StatusCode;
        // Both checks must pass. HTTP 200 with succeeded:false still throws, falling back to
        // "http.error" and the reason phrase when the envelope gives no code or message.
        if (!response.IsSuccessStatusCode || envelope is not { Succeeded: true, Result: not null })
            throw new CatalogApiException(status, envelope?.Code ?? "http.error",
                $"HTTP {status} GET agent-config/snapshot :: {envelope?.Message ?? response.ReasonPhrase}");
        return envelope.Result;
    }

    public void Dispose() => http.Dispose();
}
