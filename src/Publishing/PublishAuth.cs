using PriroTec.ProfileSync.Headless;

namespace PriroTec.ProfileSync.Publishing;

/// <summary>
/// Publish kimlik mantigi: SADECE env (kimlik ic dosyadan
/// gelmez). PROFILE_SYNC_API_BASE veya --api-base + PROFILE_SYNC_PUBLISH_PAT
/// zorunlu; PROFILE_SYNC_PAT (okuma) yazma icin kullanilmaz. Api base yoksa
/// dry-run offline kabul edilir (ag calistirmaz).
/// </summary>
public static class PublishAuth
{
    /// <summary>
    /// Api base comes from --api-base first, then PROFILE_SYNC_API_BASE; the PAT comes only from
    /// PROFILE_SYNC_PUBLISH_PAT, so no flag can supply a write token.
    /// </summary>
    public static PublishAuthResult Resolve(PublishOptions opt, Func<string, string?> env)
    {
        var apiBase = PrepareArgs.Norm(opt.ApiBase) ?? PrepareArgs.Norm(env("PROFILE_SYNC_API_BASE"));
        if (apiBase == null)
        {
            // A dry-run without an api base returns Offline with null base and PAT, and no token
            // is asked for.
            if (opt.DryRun)
            {
                return new PublishAuthResult(
                    null, null, Offline: true,
                    Error: null);
            }
            return new PublishAuthResult(null, null, false,
                "--api-base veya env PROFILE_SYNC_API_BASE zorunlu (sunucusuz plan icin --dry-run).");
        }

        // The PAT is checked only after an api base is found, so an offline dry-run never fails on
        // a missing token.
        var pat = PrepareArgs.Norm(env("PROFILE_SYNC_PUBLISH_PAT"));
        if (pat == null)
        {
            return new PublishAuthResult(null, null, false,
                "Yazma PAT'i eksik: env PROFILE_SYNC_PUBLISH_PAT (*:catalog:write) verin. " +
                "PROFILE_SYNC_PAT okuma PAT'idir, publish onu okumaz.");
        }

        return new PublishAuthResult(apiBase, pat, false, null);
    }
}
