/*
 * Sends JSON requests to a catalog API over one HttpClient whose base address and Bearer token are
 * set once in the constructor. SendAsync serializes the body, parses the reply leniently, turns
 * HTTP errors and succeeded:false bodies into CatalogApiException, and unwraps a result property
 * when one is present. GetAsync is a body-less shortcut, and disposing the client disposes the
 * HttpClient.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PriroTec.ProfileSync.Catalog;

namespace PriroTec.ProfileSync.Publishing;

/// <summary>
/// Katalog API yazma istemcisi. Tum HTTP bu sinifta; istekler Bearer PAT ile gonderilir.
/// </summary>
public sealed class CatalogWriteClient : IDisposable
{
    private readonly HttpClient http;

    public CatalogWriteClient(string apiBase, string pat, HttpMessageHandler? handler = null)
    {
        if (string.IsNullOrWhiteSpace(apiBase)) throw new ArgumentException("apiBase zorunlu (gateway API koku).", nameof(apiBase));
        if (string.IsNullOrWhiteSpace(pat)) throw new ArgumentException("Yazma PAT'i zorunlu.", nameof(pat));
        ApiBase = apiBase.Trim().TrimEnd('/');
        // A supplied handler replaces the default HttpClient transport.
        http = handler is null ? new HttpClient() : new HttpClient(handler);
        http.BaseAddress = new Uri(ApiBase + "/");
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pat.Trim());
    }

    public string ApiBase { get; }

    /// <summary>GET -> result govdesi.</summary>
    public Task<JsonNode?> GetAsync(string path, CancellationToken cancellationToken = default)
        => SendAsync(HttpMethod.Get, path, null, cancellationToken);

    /// <summary>
    /// Basarisiz HTTP durumu veya <c>succeeded:false</c> govdesi <see cref="CatalogApiException"/> firlatir
    /// (code + message ile). Basarida govdede <c>result</c> varsa o, yoksa tum govde doner.
    /// </summary>
    public async Task<JsonNode?> SendAsync(HttpMethod method, string path, JsonNode? body, CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new HttpRequestMessage(method, path.TrimStart('/'));
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await http.SendAsync(request, cancellationToken);
        string text = await response.Content.ReadAsStringAsync(cancellationToken);
        // An empty or non-JSON body parses to null instead of throwing, so error reporting can
        // fall back to the raw text.
        JsonNode? payload = TryParse(text);
        if (!response.IsSuccessStatusCode)
        {
            string? code = Str(payload?["code"]);
            string? reason = Str(payload?["message"]);
            // The reason is the JSON message if present, else the raw body cut to 300 characters,
            // else the reason phrase with the WWW-Authenticate header.
            string reasonText = !string.IsNullOrEmpty(reason) ? reason! : (!string.IsNullOrWhiteSpace(text) ? Trim(text) : $"{response.ReasonPhrase}; WWW-Authenticate={response.Headers.WwwAuthenticate}");
            throw new CatalogApiException((int)response.StatusCode, code ?? "http.error",
                $"HTTP {(int)response.StatusCode} {method.Method} {path}{(code is not null ? " code=" + code : "")} :: {reasonText}");
        }
        // A success status can still fail here, but only when succeeded is a JSON boolean false; a
        // missing or non-boolean succeeded counts as success.
        if (payload is JsonObject obj &&
            (obj["succeeded"] as JsonValue)?.TryGetValue(out bool ok) == true && !ok)
        {
            string code = Str(obj["code"]) ?? "api.fail";
            throw new CatalogApiException((int)response.StatusCode, code, $"API fail {method.Method} {path} code={code} :: {Str(obj["message"])}");
        }
        // {"succeeded":true,"result":{...}} returns the inner node, an object without result
        // returns the whole object, and an empty body returns null.
        return payload is JsonObject { Count: > 0 } o && o.ContainsKey("result") ? o["result"] : payload;
    }

    private static JsonNode? TryParse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text); } catch (System.Text.Json.JsonException) { return null; }
    }

    private static string? Str(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;

    private static string Trim(string s) => s.Length <= 300 ? s : s.Substring(0, 300) + "...";

    public void Dispose() => http.Dispose();
}
