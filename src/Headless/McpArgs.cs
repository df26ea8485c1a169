/*
 * Turns the argv of the three headless mcp modes into option records, collecting every validation
 * message into one error list rather than stopping at the first problem. Each parser hands its
 * mode's flag arrays to PrepareArgs.Tokenize, then runs ParseCommon for editors and the target
 * directory, then checks the values that belong only to that mode. Where a flag and an environment
 * variable both supply a value, the flag is read first. A result carries options only when the
 * error list is empty; otherwise the options are null and all messages come back together.
 */
using PriroTec.ProfileSync.Emit;

namespace PriroTec.ProfileSync.Headless;

/// <summary>headless mcp komutunun kiplerinin ayrıştırıcıları: api (agent MCP girişi), coordinator (koordinatörün
/// 'conductor' girişi) ve lane (şeridin 'conductor-lane' girişi). Ortak argv: --editors --target-dir --dry-run;
/// api: --agent-pat (env PROFILE_SYNC_AGENT_PAT) --api-base (env PROFILE_SYNC_API_BASE) --surface (mcp|sandbox|
/// mcp,sandbox) --conductor-sandbox; coordinator: --url (zorunlu) --coordinator-pat (env PROFILE_SYNC_COORDINATOR_PAT)
/// --actor-role (PAT yoksa zorunlu; PAT varsa --actor-role çatışır) --api-base (reddedilir);
/// lane: --url (zorunlu) --lane-pat (env PROFILE_SYNC_LANE_PAT).</summary>
public static class McpArgs
{
    public const string CoordinatorSubcommand = "coordinator";
    public const string LaneSubcommand = "lane";
    public const string UrlFlag = "--url";
    public const string CoordinatorPatSources = "--coordinator-pat / env PROFILE_SYNC_COORDINATOR_PAT";
    public const string LanePatSources = "--lane-pat / env PROFILE_SYNC_LANE_PAT";

    /// <summary>Koordinatör kipi rol kaynağı: koordinatör PAT'i, PAT yoksa --actor-role.</summary>
    public const string CoordinatorRoleSource =
        "rol koordinator PAT'inden (--coordinator-pat / env PROFILE_SYNC_COORDINATOR_PAT), PAT yoksa --actor-role <slug>";

    /// <summary>conductor alt komutu seçeneklerinin tek metin kaynağı.</summary>
    public const string ConductorSubcommandChoice =
        "coordinator (koordinator kipi: 'conductor' girisi; " + CoordinatorRoleSource + ") | "
        + "lane (serit kipi: 'conductor-lane' girisi; PAT " + LanePatSources + ", istege bagli)";

    /// <summary>
    /// These arrays are the value-flag and boolean-flag sets each parser passes to Tokenize;
    /// spreading CommonValueFlags and CommonBoolFlags gives every mode --editors, --target-dir and
    /// --dry-run.
    /// </summary>
    private static readonly string[] CommonValueFlags = ["--editors", "--target-dir"];
    private static readonly string[] CommonBoolFlags = ["--dry-run"];
    private static readonly string[] ApiValueFlags = [.. CommonValueFlags, "--api-base", "--agent-pat", "--surface"];
    public const string ConductorSandboxFlag = "--conductor-sandbox";
    private static readonly string[] ApiBoolFlags = [.. CommonBoolFlags, ConductorSandboxFlag];
    /// <summary>
    /// SurfaceValues[0] is the default when --surface is absent, and the array also builds the
    /// ParseSurface error text, so reordering it changes the default surface.
    /// </summary>
    public static readonly string[] SurfaceValues = ["mcp", "sandbox"];
    /// <summary>
    /// --api-base is listed as a coordinator value flag so its presence reaches ParseCoordinator,
    /// which then reports it as an error instead of using it.
    /// </summary>
    private static readonly string[] CoordinatorValueFlags = [.. CommonValueFlags, UrlFlag, "--actor-role", "--api-base", "--coordinator-pat"];
    private static readonly string[] LaneValueFlags = [.. CommonValueFlags, UrlFlag, "--lane-pat"];

    /// <summary>
    /// Both apiBase and agentPat are required. If a value is missing, an error is recorded but
    /// parsing continues, so one call reports every problem.
    /// </summary>
    public static McpParseResult<McpApiOptions> ParseApi(string[] args, string cwd, Func<string, string?> env)
    {
        var errors = new List<string>();
        (var values, var flags) = PrepareArgs.Tokenize(args, ApiValueFlags, ApiBoolFlags, errors);
        var (editors, targetDir) = ParseCommon(values, cwd, errors);
        var conductorSandbox = flags.Contains(ConductorSandboxFlag);

        // The flag value is tried first and the environment variable second; only if both
        // normalize to null is the value treated as missing.
        var apiBase = PrepareArgs.Norm(values.GetValueOrDefault("--api-base")) ?? PrepareArgs.Norm(env("PROFILE_SYNC_API_BASE"));
        if (apiBase is null)
        {
            errors.Add("--api-base veya env PROFILE_SYNC_API_BASE zorunlu.");
        }

        var agentPat = PrepareArgs.Norm(values.GetValueOrDefault("--agent-pat")) ?? PrepareArgs.Norm(env("PROFILE_SYNC_AGENT_PAT"));
        if (agentPat is null)
        {
            errors.Add("--agent-pat veya env PROFILE_SYNC_AGENT_PAT zorunlu (agent MCP runtime cred).");
        }

        // With no --surface the raw text is "mcp". A null result means ParseSurface has already
        // added an error, so the sandbox check below is skipped.
        var surface = ParseSurface(PrepareArgs.Norm(values.GetValueOrDefault("--surface")) ?? SurfaceValues[0], errors);
        // Sandbox output needs a target directory, so any selected editor of kind ClaudeDesktop
        // fails this check. Names are matched case-insensitively against EditorConfig.Defaults.
        if (surface is not null && surface.Value.HasFlag(McpSurface.Sandbox)
            && EditorConfig.Defaults().Any(e => e.Kind == EditorKind.ClaudeDesktop
                && editors.Contains(e.Name, StringComparer.OrdinalIgnoreCase)))
        {
            errors.Add("--surface sandbox Claude Desktop'a uygulanmaz (global config, hedef dizin yok); --editors'tan claude-desktop'u cikarin.");
        }

        // The list may also hold messages from Tokenize and ParseCommon, not only the checks in
        // this method.
        if (errors.Count > 0)
        {
            return new McpParseResult<McpApiOptions>(null, errors);
        }

        // The `!` on surface is sound: errors are empty here, so ParseSurface returned non-null.
        // The image is set only for the sandbox surface without --conductor-sandbox, e.g.
        // "mcp,sandbox" with no flag → env AGENT_RUNTIME_IMAGE, else the built-in default.
        var runtimeImage = surface!.Value.HasFlag(McpSurface.Sandbox) && !conductorSandbox
            ? (PrepareArgs.Norm(env(RuntimeKitWriter.ImageEnv)) ?? McpCommand.DefaultRuntimeImage)
            : null;
        // apiBase and agentPat cannot be null here, because either being null would have added an
        // error and returned above.
        return new McpParseResult<McpApiOptions>(
            new McpApiOptions(apiBase!, agentPat!, editors, targetDir, flags.Contains("--dry-run"), surface.Value, runtimeImage, conductorSandbox),
            errors);
    }

    /// <summary>--surface 'mcp' | 'sandbox' | 'mcp,sandbox' → bayrak; hatada null + errors.</summary>
    private static McpSurface? ParseSurface(string raw, List<string> errors)
    {
        // Tokens are trimmed and lowercased, then ORed into one flag value. For example "mcp,
        // Sandbox" gives Mcp|Sandbox, and "mcp,mcp" simply sets Mcp twice.
        var surface = McpSurface.None;
        var ok = true;
        foreach (var token in raw.Split(','))
        {
            var trimmed = token.Trim();
            switch (trimmed.ToLowerInvariant())
            {
                case "mcp": surface |= McpSurface.Mcp; break;
                case "sandbox": surface |= McpSurface.Sandbox; break;
                // An empty token, such as the middle of "mcp,,sandbox", is reported as "(bos)".
                // The loop keeps going after a bad token so that every bad token is listed.
                default:
                    errors.Add($"--surface bilinmeyen deger: {(trimmed.Length == 0 ? "(bos)" : trimmed)} ({string.Join(" | ", SurfaceValues)}; birlikte: {string.Join(",", SurfaceValues)}).");
                    ok = false;
                    break;
            }
        }

        return ok ? surface : null;
    }

    /// <summary>
    /// Exactly one role source is accepted: a coordinator PAT from the flag or environment, or
    /// --actor-role. Giving neither, or both, is an error.
    /// </summary>
    public static McpParseResult<McpCoordinatorOptions> ParseCoordinator(string[] args, string cwd, Func<string, string?> env)
    {
        var errors = new List<string>();
        (var values, var flags) = PrepareArgs.Tokenize(args, CoordinatorValueFlags, CommonBoolFlags, errors);
        var (editors, targetDir) = ParseCommon(values, cwd, errors);

        var url = PrepareArgs.Norm(values.GetValueOrDefault(UrlFlag));
        var actorRole = PrepareArgs.Norm(values.GetValueOrDefault("--actor-role"));
        var apiBase = PrepareArgs.Norm(values.GetValueOrDefault("--api-base"));
        var coordinatorPat = PrepareArgs.Norm(values.GetValueOrDefault("--coordinator-pat")) ?? PrepareArgs.Norm(env("PROFILE_SYNC_COORDINATOR_PAT"));
        if (url is null)
        {
            errors.Add("--url zorunlu: yazilacak 'conductor' girisinin adresi (orn. http://localhost:5100/mcp).");
        }

        // This check and the next one cover both invalid combinations. When neither source is
        // given, the role would be missing. When both are given, the role would be ambiguous.
        if (coordinatorPat is null && actorRole is null)
        {
            errors.Add(
                "--actor-role zorunlu (koordinator PAT'i yok: --coordinator-pat / env PROFILE_SYNC_COORDINATOR_PAT; " +
                "conductor TurnActorGate rolsuz istegi reddeder).");
        }

        if (actorRole is not null && coordinatorPat is not null)
        {
            errors.Add("--actor-role koordinator PAT'iyle (--coordinator-pat / env PROFILE_SYNC_COORDINATOR_PAT) birlikte verilemez: rolun tek kaynagi PAT, conductor onu PAT'ten okur; --actor-role'u kaldirin.");
        }

        // Any non-blank --api-base value is rejected, even though Tokenize accepted the flag.
        if (apiBase is not null)
        {
            errors.Add("--api-base mcp conductor coordinator'da etkisiz: arac rol okumaz (koordinator PAT'inin rolunu conductor okur); kaldirin.");
        }

        if (errors.Count > 0)
        {
            return new McpParseResult<McpCoordinatorOptions>(null, errors);
        }

        // On success, ActorRole is null exactly when CoordinatorPat is set, and the other way
        // round.
        return new McpParseResult<McpCoordinatorOptions>(
            new McpCoordinatorOptions(url!, actorRole, editors, targetDir, flags.Contains("--dry-run"), coordinatorPat),
            errors);
    }

    /// <summary>
    /// A lane PAT is optional, but the editor selection must contain at least one editor with an
    /// MCP file and no Claude Desktop editor.
    /// </summary>
    public static McpParseResult<McpLaneOptions> ParseLane(string[] args, string cwd, Func<string, string?> env)
    {
        var errors = new List<string>();
        (var values, var flags) = PrepareArgs.Tokenize(args, LaneValueFlags, CommonBoolFlags, errors);
        (var editors, var targetDir) = ParseCommon(values, cwd, errors);

        var url = PrepareArgs.Norm(values.GetValueOrDefault(UrlFlag));
        var lanePat = PrepareArgs.Norm(values.GetValueOrDefault("--lane-pat")) ?? PrepareArgs.Norm(env("PROFILE_SYNC_LANE_PAT"));
        if (url is null)
        {
            errors.Add("--url zorunlu: yazilacak 'conductor-lane' girisinin adresi (orn. http://localhost:5100/mcp/lane/{project}/{slot}).");
        }

        // Only names found in EditorConfig.Defaults end up in this list. An empty or unmatched
        // --editors value therefore fails the HasMcpFile check below.
        var selected = EditorConfig.Defaults().Where(e => editors.Contains(e.Name, StringComparer.OrdinalIgnoreCase)).ToList();
        if (!selected.Any(McpEmitter.HasMcpFile))
        {
            errors.Add("serit kipi file editor MCP dosyasina yazar; --editors file editor (claude-code, cursor, trae) icermiyor.");
        }

        // ParseCommon lets Claude Desktop through for all modes, so lane mode has to reject it
        // here on its own.
        if (selected.Any(e => e.Kind == EditorKind.ClaudeDesktop))
        {
            errors.Add("serit kipi Claude Desktop'a yazmaz; --editors'tan claude-desktop'u cikarin.");
        }

        if (errors.Count > 0)
        {
            return new McpParseResult<McpLaneOptions>(null, errors);
        }

        return new McpParseResult<McpLaneOptions>(
            new McpLaneOptions(url!, editors, targetDir, flags.Contains("--dry-run"), lanePat),
            errors);
    }

    /// <summary>Ortak editör/hedef-dizin ayrıştırma (tüm kipler için).</summary>
    private static (IReadOnlyList<string> Editors, string TargetDir) ParseCommon(Dictionary<string, string> values, string cwd, List<string> errors)
    {
        // Selected editors that have no MCP file and are not Claude Desktop are reported as
        // unsupported. Claude Desktop is allowed here because ParseApi and ParseLane apply their
        // own rules to it.
        var editors = PrepareArgs.ParseEditors(values.GetValueOrDefault("--editors"), errors);
        var mcpUnsupported = EditorConfig.Defaults()
            .Where(e => editors.Contains(e.Name, StringComparer.OrdinalIgnoreCase))
            .Where(e => !McpEmitter.HasMcpFile(e) && e.Kind != EditorKind.ClaudeDesktop)
            .Select(e => e.Name).ToList();
        if (mcpUnsupported.Count > 0)
        {
            errors.Add($"MCP hedefi olmayan editor: {string.Join(", ", mcpUnsupported)} (MCP yazilabilen: claude-code, cursor, trae, claude-desktop).");
        }

        // The tuple is returned even after errors are added, so callers can continue their own
        // checks with the parsed editors. The target directory falls back to cwd when the flag is
        // absent.
        var targetDir = PrepareArgs.Norm(values.GetValueOrDefault("--target-dir")) ?? cwd;
        return (editors, targetDir);
    }
}

/// <summary>Koordinatörün 'conductor' girişinin seçenekleri.</summary>
/// <param name="CoordinatorPat">Koordinatör PAT'i (--coordinator-pat / env PROFILE_SYNC_COORDINATOR_PAT); yoksa null ve ActorRole zorunlu.</param>
public sealed record McpCoordinatorOptions(
    string Url,
    string? ActorRole,
    IReadOnlyList<string> Editors,
    string TargetDir,
    bool DryRun,
    string? CoordinatorPat);

/// <summary>Şeridin 'conductor-lane' girişinin seçenekleri.</summary>
public sealed record McpLaneOptions(string Url, IReadOnlyList<string> Editors, string TargetDir, bool DryRun, string? LanePat);
