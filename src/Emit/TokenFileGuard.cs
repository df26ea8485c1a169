namespace PriroTec.ProfileSync.Emit;

/// <summary>MCP/kimlik YAZIMINDAN ÖNCE zorunlu sızıntı kapısı: token/kimlik taşıyan hedefler git'te
/// takip edilebilir tipte olamaz. Sorunlu bir yol varsa hiçbir MCP/kimlik dosyası yazılmadan
/// reddedilir.</summary>
public static class TokenFileGuard
{
    /// <summary>
    /// Gate to call before any MCP or credential file is written; a null git runner is handed
    /// through to GitIgnoreGuard.FindProblems unchanged.
    /// </summary>
    public static void EnsureIgnored(IEnumerable<string> paths, GitIgnoreGuard.GitRunner? git = null)
    {
        IReadOnlyList<GitIgnoreGuard.Problem> problems = GitIgnoreGuard.FindProblems(paths, git);
        // Any single problem path rejects the whole batch, so no file in the set is written.
        if (problems.Count > 0)
        {
            // The message lists every offending path, one per line, so all can be fixed in one
            // pass.
            throw new McpConfigException("token tasiyan dosya git'e sizabilir; HICBIR MCP/kimlik dosyasi yazilmadi (sizinti korumasi):"
                + Environment.NewLine + string.Join(Environment.NewLine, problems.Select(p => "  - " + p.Message)));
        }
    }
}
