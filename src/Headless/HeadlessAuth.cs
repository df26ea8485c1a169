/*
 * Resolves the API base URL and catalog credentials for headless runs, taking each value from its
 * flag and falling back to an environment variable when the flag is null or whitespace. A missing
 * base fails first. After that a PAT wins over a session id, the chosen values are trimmed into an
 * Ok result, and a Fail result carries the message otherwise.
 */
using PriroTec.ProfileSync.Catalog;

namespace PriroTec.ProfileSync.Headless;

public sealed record HeadlessAuthResult(string? ApiBase, CatalogAuth? Auth, string? Error)
{
    /// <summary>
    /// False for every Fail result, and for any hand-built result that lacks a base or auth.
    /// </summary>
    public bool IsValid => Error is null && ApiBase is not null && Auth is not null;

    public static HeadlessAuthResult Ok(string apiBase, CatalogAuth auth) => new(apiBase, auth, null);
    public static HeadlessAuthResult Fail(string error) => new(null, null, error);
}

public static class HeadlessAuth
{
    public static HeadlessAuthResult Resolve(
        PrepareOptions opt, Func<string, string?> env) =>
        Resolve(opt.ApiBase, opt.Pat, opt.SessionId, env);

    public static HeadlessAuthResult Resolve(
        string? apiBaseFlag, string? patFlag, string? sessionFlag,
        Func<string, string?> env)
    {
        var baseUrl = First(apiBaseFlag, env("PROFILE_SYNC_API_BASE"));
        if (string.IsNullOrWhiteSpace(baseUrl))
            return HeadlessAuthResult.Fail("--api-base veya env PROFILE_SYNC_API_BASE zorunlu.");

        var pat = First(patFlag, env("PROFILE_SYNC_PAT"));
        // Example: patFlag "  " with env PROFILE_SYNC_PAT "abc " gives Pat auth "abc", and the
        // session inputs are never consulted.
        if (!string.IsNullOrWhiteSpace(pat))
            return HeadlessAuthResult.Ok(baseUrl.Trim(), new CatalogAuth(CatalogAuthMethod.Pat, pat.Trim()));

        var session = First(sessionFlag, env("PROFILE_SYNC_SESSION"));
        if (!string.IsNullOrWhiteSpace(session))
            return HeadlessAuthResult.Ok(baseUrl.Trim(), new CatalogAuth(CatalogAuthMethod.SessionId, session.Trim()));

        return HeadlessAuthResult.Fail(
            "Auth eksik: --pat / --session-id veya env PROFILE_SYNC_PAT / PROFILE_SYNC_SESSION verin (pat > session).");
    }

    // Bos / whitespace ilk deger yok sayilir (sonraki kaynaga gecilir).
    private static string? First(string? a, string? b) =>
        string.IsNullOrWhiteSpace(a) ? b : a;
}
