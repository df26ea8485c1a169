/*
 * Bridges the deprecated MCP inputs of prepare. Read normalizes the no-mcp switch, the agent-PAT
 * flag and env variable, and the two conductor URL env variables into an Inputs record. Warnings
 * turns each supplied input into a deprecation message. Apply prints those messages to stderr and
 * then stops on no-mcp or when no agent PAT resolves. Otherwise it writes per-editor MCP config
 * from the API base and PAT, adding the lane server when its URL is set. For Claude Desktop it
 * writes config with the conductor server merged in when that URL is set.
 */
using System.Text.Json.Nodes;
using PriroTec.ProfileSync.Catalog;
using PriroTec.ProfileSync.Emit;
using Spectre.Console;

namespace PriroTec.ProfileSync.Headless;

/// <summary>
/// Deprecation KOPRUSU: 'prepare' icin eski MCP bayraklarini/env'ini okur,
/// yayilim uyarisi verir ve agent-PAT verilmisse MCP config'ini eskisi gibi
/// yazar. Yeni yol ayri 'mcp' komutudur.
/// </summary>
public static class LegacyPrepareMcp
{
    public const string ConductorMcpUrlEnv = "PROFILE_SYNC_CONDUCTOR_MCP_URL";     // Desktop (konak) -> desktop-readonly
    public const string ConductorLaneMcpUrlEnv = "PROFILE_SYNC_CONDUCTOR_LANE_MCP_URL"; // suruculer -> lane

    /// <summary>Cozumlenmis (flag || env) eski MCP girdileri — saf, test edilebilir.</summary>
    public sealed record Inputs(
        bool NoMcp, string? AgentPatFlag, string? AgentPatEnv, string? ConductorUrl, string? LaneUrl)
    {
        /// <summary>
        /// The flag takes precedence; the env value is used only when the normalized flag is null.
        /// </summary>
        public string? AgentPat => AgentPatFlag ?? AgentPatEnv;
    }

    public static Inputs Read(bool noMcp, string? agentPatFlag, Func<string, string?> env) => new(
        noMcp,
        PrepareArgs.Norm(agentPatFlag),
        PrepareArgs.Norm(env("PROFILE_SYNC_AGENT_PAT")),
        PrepareArgs.Norm(env(ConductorMcpUrlEnv)),
        PrepareArgs.Norm(env(ConductorLaneMcpUrlEnv)));

    /// <summary>
    /// Deger verilmis her eski MCP girdisi icin yayilim uyarisi.
    /// </summary>
    public static IReadOnlyList<string> Warnings(Inputs inputs)
    {
        var w = new List<string>();
        // Each input is checked on its own, so several warnings can come back together, always in
        // this order: no-mcp, PAT flag, PAT env, conductor URL, lane URL.
        if (inputs.NoMcp)
            w.Add("--no-mcp: prepare sonraki surumde MCP yazmaz ve bu bayragi exit 3 ile reddeder. Yerine: bayragi birakin (MCP gerekiyorsa ayri 'profile-sync mcp api' / 'mcp conductor').");
        if (inputs.AgentPatFlag is not null)
            w.Add("--agent-pat: prepare'de sonraki surumde exit 3. Yerine: profile-sync mcp api --api-base <url> --agent-pat <token>.");
        if (inputs.AgentPatEnv is not null)
            w.Add("env PROFILE_SYNC_AGENT_PAT: prepare sonraki surumde bununla MCP yazmaz. Yerine: profile-sync mcp api (ayni env'i okur).");
        if (inputs.ConductorUrl is not null)
            w.Add("env PROFILE_SYNC_CONDUCTOR_MCP_URL: prepare sonraki surumde okumaz. Yerine: profile-sync mcp conductor coordinator --editors claude-desktop --url <url> (rol koordinator PAT'inden (--coordinator-pat / env PROFILE_SYNC_COORDINATOR_PAT), PAT yoksa --actor-role <slug>).");
        if (inputs.LaneUrl is not null)
            w.Add("env PROFILE_SYNC_CONDUCTOR_LANE_MCP_URL: prepare sonraki surumde okumaz. Yerine: profile-sync mcp conductor lane --url <url>.");
        return w;
    }

    /// <summary>
    /// Once yayilim uyarilarini stderr'e yazar; agent-PAT varsa MCP config'ini
    /// editorlere (lane varsa birlestirerek) ve Claude Desktop'a eskisi gibi yazar.
    /// </summary>
    public static void Apply(
        Inputs inputs, IReadOnlyList<EditorConfig> editors, string targetDir,
        string? apiBase, string? actorRole, FileOutputService fileOutput,
        IAnsiConsole console, TextWriter stderr, string? desktopConfigPath = null)
    {
        // Warnings are written before either early return, so they appear even when nothing is
        // emitted.
        foreach (var warning in Warnings(inputs))
            stderr.WriteLine($"[DEPRECATED] {warning}");

        // no-mcp wins even when an agent PAT is also present.
        if (inputs.NoMcp)
        {
            console.MarkupLine("[dim]MCP config atlandi: --no-mcp[/]");
            return;
        }

        if (inputs.AgentPat is null)
        {
            console.MarkupLine("[dim]MCP config yazilmadi: prepare MCP yazmaz -> profile-sync mcp api / mcp conductor.[/]");
            // Conductor and lane URLs are ignored without a PAT; this only tells the user their
            // entries were not written.
            if (inputs.ConductorUrl is not null || inputs.LaneUrl is not null)
                console.MarkupLine("  [yellow][[WARN]] conductor/serit env'i tanimli ama agent-PAT yok: giris YAZILMADI (profile-sync mcp conductor PAT istemez).[/]");
            return;
        }

        var auth = new CatalogAuth(CatalogAuthMethod.Pat, inputs.AgentPat);
        // Runs on the editor MCP file paths before any PAT-bearing file is emitted.
        TokenFileGuard.EnsureIgnored(McpEmitter.McpFilePaths(editors, targetDir));
        // apiBase is dereferenced with the null-forgiving operator, so callers must pass a base
        // whenever an agent PAT is set. The lane URL only affects these per-editor files, where it
        // is unioned with the API servers.
        McpEmitter.Emit(editors, targetDir,
            e => inputs.LaneUrl is null
                ? McpConfigGenerator.BuildApiServers(apiBase!, auth, e.Name) // host/coordinator
                : McpServersMerge.Union(
                    McpConfigGenerator.BuildApiServers(apiBase!, auth, e.Name),
                    McpConfigGenerator.BuildLaneServer(inputs.LaneUrl)),
            fileOutput, targetDir);

        console.MarkupLine("[yellow]Not:[/] MCP config agent-PAT gomuyor — bu dosyalari commit ETMEYIN.");

        // Desktop config is written only when at least one selected editor is Claude Desktop. The
        // conductor URL applies only here, with actorRole passed through to the conductor server
        // entry.
        if (editors.Any(e => e.Kind == EditorKind.ClaudeDesktop))
        {
            var desktopServers = ClaudeDesktopMcpWriter.BuildApiServers(apiBase!, auth);
            if (inputs.ConductorUrl is not null)
                desktopServers = McpServersMerge.Union(
                    desktopServers, ClaudeDesktopMcpWriter.BuildConductorServer(inputs.ConductorUrl, actorRole));
            // DryRun from the file output service is forwarded so the desktop write honors it too.
            ClaudeDesktopMcpWriter.Write(desktopServers, fileOutput.DryRun, console, desktopConfigPath);
        }
    }

    /// <summary>Slug'dan rolun actor_role'u (snapshot); yoksa null — emitter kendi fallback'i.</summary>
    public static string? ActorRoleFor(AgentConfigSnapshot snapshot, string role) =>
        snapshot.Roles.FirstOrDefault(r => string.Equals(r.Slug, role, StringComparison.Ordinal))?.ActorRole;
}
