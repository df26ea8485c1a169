/*
 * Implements the headless `prepare` and `verify` commands. `PrepareArgs` turns argv into
 * `PrepareOptions` or a list of usage errors. `Prepare` resolves credentials, fetches a catalog
 * snapshot, renders the resolved profile for the chosen editors, records render state, then
 * applies legacy MCP setup. `Verify` checks the target against that stored state, either offline
 * or by repeating the same render as a silent dry run against the current catalog. `Guard` and
 * `UsageError` map outcomes to exit codes 1 and 3, and `McpUsage` only prints help text for the
 * mcp subcommands.
 */
using PriroTec.ProfileSync.Capabilities;
using PriroTec.ProfileSync.Catalog;
using PriroTec.ProfileSync.Emit;
using PriroTec.ProfileSync.Resolve;
using Spectre.Console;

namespace PriroTec.ProfileSync.Headless;

// Headless prepare argumanlarinin ayristirilmasi. Yalniz --role zorunlu.
public static class PrepareArgs
{
    /// <summary>
    /// Flags that consume the following argument as their value; `Tokenize` matches them
    /// case-insensitively.
    /// </summary>
    private static readonly string[] ValueFlags = ["--role", "--work-type", "--scope", "--stack", "--model-tier",
        "--target-dir", "--editors", "--api-base", "--pat", "--session-id", "--agent-pat"];

    /// <summary>
    /// Presence-only flags: they take no value and are recorded in the flag set returned by
    /// `Tokenize`.
    /// </summary>
    private static readonly string[] BoolFlags = ["--no-mcp", "--dry-run", "--prune", "--no-prune"];

    /// <summary>
    /// Collects every problem instead of stopping at the first one, so a single run reports missing
    /// role, bad editors and unknown arguments together. `cwd` is only the fallback for
    /// `--target-dir` and is not made absolute here; `Prepare` resolves it later.
    /// </summary>
    public static PrepareParseResult Parse(string[] args, string cwd)
    {
        var errors = new List<string>();
        // `Tokenize` appends unknown-argument and missing-value errors to the same list that the
        // role and editor checks below extend.
        var (values, flags) = Tokenize(args, ValueFlags, BoolFlags, errors);

        // A role made only of whitespace counts as missing, matching the trim applied when the
        // option is built.
        if (string.IsNullOrWhiteSpace(values.GetValueOrDefault("--role")))
            errors.Add("--role zorunlu.");

        // Runs even when earlier errors exist, but its "no valid editor" message depends on the
        // error count. With `--editors " , "` alone it is reported; if `--role` is also missing,
        // only the role error appears.
        var editors = ParseEditors(values.GetValueOrDefault("--editors"), errors);
        // A blank `--target-dir` value falls back to `cwd`; a non-blank one is trimmed but kept
        // relative if given relative.
        var targetDir = values.TryGetValue("--target-dir", out var td) && !string.IsNullOrWhiteSpace(td) ? td.Trim() : cwd;

        // Options are withheld whenever any error was recorded, so callers never see a half-valid
        // option set.
        if (errors.Count > 0) return new PrepareParseResult(null, errors);

        // Indexing `--role` directly cannot miss here: an absent or blank role would already have
        // added an error and returned above.
        return new PrepareParseResult(new PrepareOptions(
            Role: values["--role"].Trim(),
            WorkType: Norm(values.GetValueOrDefault("--work-type")),
            Scope: Norm(values.GetValueOrDefault("--scope")),
            Stack: Norm(values.GetValueOrDefault("--stack")),
            ModelTier: Norm(values.GetValueOrDefault("--model-tier")),
            TargetDir: targetDir,
            Editors: editors,
            NoMcp: flags.Contains("--no-mcp"),
            DryRun: flags.Contains("--dry-run"),
            ApiBase: Norm(values.GetValueOrDefault("--api-base")),
            Pat: Norm(values.GetValueOrDefault("--pat")),
            SessionId: Norm(values.GetValueOrDefault("--session-id")),
            AgentPat: Norm(values.GetValueOrDefault("--agent-pat")),
            // Varsayilan: prune acik; --no-prune kapatir.
            Prune: !flags.Contains("--no-prune")), errors);
    }

    // Bilinen argumanlari tarar. Deger bayraklari bir sonraki degeri alir; bilinmeyenler
    // hata.
    internal static (Dictionary<string, string> Values, HashSet<string> Flags) Tokenize(
        string[] args, string[] valueFlags, string[] boolFlags, List<string> errors)
    {
        // Both collections compare case-insensitively, so `--ROLE x` and `--role x` fill the same
        // key. A repeated value flag keeps its last value, for example `--role a --role b` yields
        // `b`.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Walks the arguments once; value flags advance the index past their value so that value
        // is never re-examined as an argument.
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (boolFlags.Contains(a, StringComparer.OrdinalIgnoreCase)) { flags.Add(a); continue; }
            if (valueFlags.Contains(a, StringComparer.OrdinalIgnoreCase))
            {
                // A value flag at the end, or followed by any token starting with `--`, records an
                // error without consuming the next token. For `--role --dry-run` this gives
                // `--role icin deger eksik.` and `--dry-run` is still set as a flag; values that
                // themselves begin with `--` cannot be passed.
                if (i + 1 >= args.Length || IsFlag(args[i + 1]))
                {
                    errors.Add($"{a} icin deger eksik.");
                    continue;
                }
                // The pre-increment consumes the value so the loop resumes after it.
                values[a] = args[++i];
                continue;
            }
            // Anything else, including a bare positional value, is reported as an unknown argument
            // rather than ignored.
            errors.Add($"bilinmeyen arguman: {a}");
        }
        return (values, flags);
    }

    /// <summary>
    /// Only the leading `--` is checked; a single-dash token such as `-x` is accepted as a value.
    /// </summary>
    private static bool IsFlag(string s) => s.StartsWith("--", StringComparison.Ordinal);
    /// <summary>
    /// Maps null, empty and whitespace-only input to null and trims everything else, for example `"
    /// local "` becomes `local`.
    /// </summary>
    internal static string? Norm(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// A blank list yields the default `["claude-code"]` without any validation. Otherwise entries
    /// are split on commas, trimmed and checked against the known editor names. Duplicates are
    /// dropped case-insensitively, keeping the first spelling and the input order: `"cursor,
    /// CURSOR,trae"` becomes `["cursor","trae"]`.
    /// </summary>
    internal static IReadOnlyList<string> ParseEditors(string? csv, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(csv))
            return ["claude-code"];
        // Bilinen set'in YALNIZ ADLARI.
        var known = EditorConfig.Defaults().Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        foreach (var x in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!known.Contains(x))
            {
                // Each unknown entry gets its own error listing the known names sorted, so the
                // message is the same on every run.
                errors.Add($"bilinmeyen editor: {x} (gecerli: {string.Join(", ", known.OrderBy(k => k))}).");
                continue;
            }
            if (!list.Contains(x, StringComparer.OrdinalIgnoreCase)) list.Add(x);
        }
        // The empty-list message is added only when nothing else was reported. An input of `","`
        // triggers it; `"foo"` does not, because the unknown-editor error already explains why the
        // list is empty.
        if (list.Count == 0 && errors.Count == 0) errors.Add("--editors gecerli editor icermiyor.");
        return list;
    }
}

/// <summary>Parsed <c>prepare</c> options (see <see cref="PrepareArgs.Parse"/>).</summary>
public sealed record PrepareOptions(
    string Role,
    string? WorkType,
    string? Scope,
    string? Stack,
    string? ModelTier,
    string TargetDir,
    IReadOnlyList<string> Editors,
    bool NoMcp,
    bool DryRun,
    string? ApiBase,
    string? Pat,
    string? SessionId,
    string? AgentPat,
    bool Prune);

/// <summary>
/// `Parse` pairs null options with a non-empty error list, or real options with an empty one.
/// </summary>
public sealed record PrepareParseResult(PrepareOptions? Options, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Requires both conditions, so a result carrying options alongside errors would still be
    /// treated as invalid.
    /// </summary>
    public bool IsValid => Options is not null && Errors.Count == 0;
}

// mcp alt komutlarinin yardim metinleri.
internal static class McpUsage
{
    /// <summary>
    /// Help for the `mcp` root; it writes through `Console` directly, not through an
    /// `IAnsiConsole`, so markup is never interpreted.
    /// </summary>
    public static void Root()
    {
        Console.WriteLine("profile-sync mcp — MCP baglantisi (profil ciktisindan ayri; katalog cagirmaz).");
        Console.WriteLine();
        Console.WriteLine("  profile-sync mcp api        agent-ops + knowledge-base (agent-PAT'li) + .agent-runtime.json");
        Console.WriteLine("  profile-sync mcp conductor coordinator  koordinator kipi: conductor girisi, secili MCP editorleri");
        Console.WriteLine("                                          (kimlik --coordinator-pat / env PROFILE_SYNC_COORDINATOR_PAT)");
        Console.WriteLine("  profile-sync mcp conductor lane         serit kipi: conductor-lane girisi, file editor");
        Console.WriteLine("                                          (PAT --lane-pat / env PROFILE_SYNC_LANE_PAT, istege bagli)");
        Console.WriteLine("  profile-sync mcp desktop-path  Claude Desktop config yolu (JSON, stdout); dosyaya dokunmaz");
        Console.WriteLine();
        Console.WriteLine("Her kosu yalniz yazdigi dosyadaki KENDI girisini yeni degere esitler; diger girisler korunur (sira onemsiz).");
        Console.WriteLine("Parametre verilmemesi mevcut girisi kaldirmaz, temizlik elle. Tek istisna: mcp api --surface kumesi");
        Console.WriteLine("  bildirimseldir -- kumede mcp yoksa kendi agent-ops/knowledge-base girislerini MCP dosyalarindan, sandbox");
        Console.WriteLine("  yoksa kiti ve imaj pin'ini kaldirir.");
        Console.WriteLine("Ayrinti: profile-sync mcp api --help · profile-sync mcp conductor coordinator --help ·");
        Console.WriteLine("  profile-sync mcp conductor lane --help · profile-sync mcp desktop-path --help");
        Console.WriteLine();
        Console.WriteLine("Exit: 0 ok · 1 mevcut config okunamadi / Claude Desktop config yolu yok / token dosyasi git'te ignore edilmiyor ·");
        Console.WriteLine("  3 kullanim/validasyon hata.");
    }

    // Alt komutlarin paylastigi hedef + kosum bayraklari.
    private static void Common()
    {
        // Shared target and run flags, printed inside the `Api`, `Coordinator` and `Lane` help
        // after each command's own flags.
        Console.WriteLine("  --editors <csv>       opsiyonel (default claude-code; MCP hedefi olanlar: claude-code, cursor, trae, claude-desktop)");
        Console.WriteLine("                        file editor -> {target-dir} altindaki MCP dosyasi (.mcp.json, .cursor/mcp.json, .trae/mcp.json)");
        Console.WriteLine("                        claude-desktop -> GLOBAL Claude Desktop config (.bak.1..3 yedekli)");
        Console.WriteLine("  --target-dir <path>   opsiyonel (yoksa CWD)");
        Console.WriteLine("  --dry-run             dosya yazma");
    }

    /// <summary>
    /// Help for `mcp api`; only text is produced here, and the surface, sandbox and leak-guard
    /// rules it describes are enforced elsewhere.
    /// </summary>
    public static void Api()
    {
        Console.WriteLine("profile-sync mcp api — agent-ops + knowledge-base girisleri.");
        Console.WriteLine();
        Console.WriteLine("  --api-base <url>      ZORUNLU (veya env PROFILE_SYNC_API_BASE); MCP URL'leri gateway kokunden turer");
        Console.WriteLine("  --agent-pat <token>   ZORUNLU (veya env PROFILE_SYNC_AGENT_PAT); agent MCP runtime cred, Bearer olarak gomulur");
        Console.WriteLine("  --surface <kume>      opsiyonel: mcp (default) | sandbox | mcp,sandbox (birlesik; sira onemsiz)");
        Console.WriteLine("  --conductor-sandbox   opsiyonel: sandbox Conductor uzerinden kosar; hedefe kit, pin ve");
        Console.WriteLine("                        .agent-runtime.json yazilmaz, docker cagrilmaz; oncekiler silinir (her kumede)");
        Common();
        Console.WriteLine();
        Console.WriteLine("Kume bildirimseldir: kumedeki yuzey yazilir, kumede olmayanin izi bu kosuda silinir.");
        Console.WriteLine("mcp: ajan MCP API'yi dogrudan gorur; MCP dosyalarina girisler yazilir.");
        Console.WriteLine("  Kumede yoksa: MCP dosyalarindan agent-ops/knowledge-base kaldirilir (conductor girislerine dokunulmaz).");
        Console.WriteLine("sandbox: ajan MCP API'yi agent-runtime sandbox'i uzerinden de gorur (adimlar asagida).");
        Console.WriteLine("  Kumede yoksa: .agent-runtime/ kiti ve .agent-runtime.json pin'i kaldirilir; docker'a dokunulmaz.");
        Console.WriteLine("mcp,sandbox: ikisi birden. Sandbox kurulamazsa (imaj edinilemedi, kit yazilamadi) kosu yalniz MCP ile");
        Console.WriteLine("  tamamlanir ve UYARI basar (exit 0); onceki kit ve pin (varsa) yerinde kalir.");
        Console.WriteLine("Sandbox adimlari:");
        Console.WriteLine("  1. imaj (env AGENT_RUNTIME_IMAGE, yoksa registry.example/ai-prod/prirotec-agent-runtime:latest)");
        Console.WriteLine("     docker pull ile edinilir ve tazelenir: registry digest'i yereldekinden farkliysa cekilir.");
        Console.WriteLine("     Yerelde yok ve cekilemiyorsa (docker yok / robot login eksik) yalniz sandbox'ta HICBIR dosya yazilmaz (exit 1);");
        Console.WriteLine("     login: client/agent-runtime/SETUP.md bolum A.2 (Harbor pull kimligi). Yerelde varken pull duserse yerel");
        Console.WriteLine("     imajla devam edilir ve UYARI basilir (sebep docker'in ham metnindedir).");
        Console.WriteLine("     MCP dosyalari ve .agent-runtime.json docker'dan ONCE okunur; biri bozuksa hicbir sey yapilmaz (exit 1).");
        Console.WriteLine("  2. kit ayni digest'ten .agent-runtime/'a yazilir (runtime-kit ile ayni yol; ignore kapisi dahil).");
        Console.WriteLine("  3. .agent-runtime.json kimligin yaninda \"image\": \"<repo>@sha256:<digest>\" pin'ini tasir.");
        Console.WriteLine("  Kumede sandbox varken claude-desktop secilemez (global config; exit 3). --dry-run hedefe yazmaz/silmez;");
        Console.WriteLine("  docker pull yine kosar.");
        Console.WriteLine();
        Console.WriteLine("Rol basligi YAZILMAZ: gateway rolu PAT'in actor: scope'undan kurar.");
        Console.WriteLine();
        Console.WriteLine(".agent-runtime.json: --editors secimi ne olursa olsun {target-dir} kokune yazilir (agent-runtime");
        Console.WriteLine("  kimlik dosyasi): {\"servers\":{\"<ad>\":{\"url\",\"token\"}}} -- MCP dosyalariyla ayni adres, ayni token.");
        Console.WriteLine("Sizinti korumasi: token tasiyan hedef-dizin dosyasi (MCP dosyalari + .agent-runtime.json) bir git");
        Console.WriteLine("  calisma agacindaysa ignore edilmis olmali; degilse HICBIR dosya yazilmaz (exit 1) ve eklenecek ignore");
        Console.WriteLine("  satiri basilir. .gitignore'a dokunulmaz. Git agaci olmayan hedef (orn. Claude Desktop config) kontrol edilmez.");
        Console.WriteLine("Exit: 0 ok · 1 mevcut config okunamadi / token dosyasi git'te ignore edilmiyor / yalniz-sandbox kumede imaj");
        Console.WriteLine("  ya da kit edinilemedi · 3 kullanim hatasi (orn. agent-PAT yok, bilinmeyen --surface, sandbox + claude-desktop).");
    }

    /// <summary>
    /// Help for `desktop-path`, describing the one-line JSON result and its per-platform paths.
    /// </summary>
    public static void DesktopPath()
    {
        Console.WriteLine("profile-sync mcp desktop-path — Claude Desktop config yolu (makine-okunur; dosyaya dokunmaz).");
        Console.WriteLine();
        Console.WriteLine("stdout tek satir JSON: {\"platform\":\"windows|macos|linux|null\",\"path\":\"...|null\",\"exists\":bool,\"reason\":\"...|null\"}");
        Console.WriteLine("  windows -> %APPDATA%\\Claude\\claude_desktop_config.json");
        Console.WriteLine("  macos   -> $HOME/Library/Application Support/Claude/claude_desktop_config.json");
        Console.WriteLine("  linux   -> $HOME/.config/Claude/claude_desktop_config.json");
        Console.WriteLine("Yol mcp api / mcp conductor coordinator --editors claude-desktop'un yazdigi yoldur (tek kaynak).");
        Console.WriteLine("Exit: 0 yol cozuldu · 1 cozulemedi (desteklenmeyen OS / ortam degiskeni yok; sebep reason'da) · 3 kullanim hatasi.");
    }

    /// <summary>
    /// Help for the `conductor` group, which only explains that a mode subcommand must be chosen.
    /// </summary>
    public static void Conductor()
    {
        Console.WriteLine("profile-sync mcp conductor <kip> — conductor (koordinator) | conductor-lane (serit) girisi.");
        Console.WriteLine();
        Console.WriteLine("  profile-sync mcp conductor coordinator  'conductor' girisi, secili her MCP editoru (file editor ve/veya claude-desktop)");
        Console.WriteLine("  profile-sync mcp conductor lane         'conductor-lane' girisi, yalniz file editor MCP dosyasi");
        Console.WriteLine();
        Console.WriteLine("Kip alt komutla secilir; alt komutsuz cagri exit 3. Iki kipte de girisin adresi --url'dir.");
        Console.WriteLine("Her kip yalniz kendi bayraklarini ve kendi PAT girdisini tanir; digerinin bayragi bilinmeyen argumandir (exit 3).");
        Console.WriteLine("Bir kip diger kipin girisine dokunmaz (ayni .mcp.json'da conductor ve conductor-lane yan yana durabilir);");
        Console.WriteLine("agent-ops/knowledge-base'e dokunulmaz.");
        Console.WriteLine("Ayrinti: profile-sync mcp conductor coordinator --help · profile-sync mcp conductor lane --help");
    }

    /// <summary>
    /// Help for coordinator mode, including the rule that a PAT and `--actor-role` are mutually
    /// exclusive.
    /// </summary>
    public static void Coordinator()
    {
        Console.WriteLine("profile-sync mcp conductor coordinator — koordinator kipi: 'conductor' girisi.");
        Console.WriteLine();
        Console.WriteLine("  --url <url>             ZORUNLU; secili her MCP editorune 'conductor' girisi (orn. http://localhost:5100/mcp)");
        Console.WriteLine("                        claude-code, cursor, trae -> {target-dir} MCP dosyasi; claude-desktop -> global config");
        Console.WriteLine("  --actor-role <slug>   koordinator rolu; conductor girisine X-Conductor-Role basligi olarak yazilir.");
        Console.WriteLine("                        PAT yoksa ZORUNLU; PAT varsa VERILEMEZ (exit 3): rolu conductor PAT'ten okur");
        Console.WriteLine("  --coordinator-pat <tok>  conductor girisinin PAT'i (veya env PROFILE_SYNC_COORDINATOR_PAT; bayrak varsa");
        Console.WriteLine("                        env okunmaz); koordinator PAT'i ya da calisma klasorunun agent-mcp PAT'i");
        Common();
        Console.WriteLine();
        Console.WriteLine("Koordinator kimligi: --coordinator-pat / env PROFILE_SYNC_COORDINATOR_PAT ({proje}:conductor:coordinate kapsamli PAT;");
        Console.WriteLine("  bayrak > env). Varsa giris yalniz Authorization: Bearer (+ X-Client) tasir, rol basligi YAZILMAZ: rolun tek");
        Console.WriteLine("  kaynagi PAT'tir ve conductor onu kendisi okur. Bearer file editorde header (dosya git'te ignore edilmis olmali,");
        Console.WriteLine("  degilse hicbir dosya yazilmaz, exit 1), Claude Desktop'ta env blogu.");
        Console.WriteLine("  Yoksa giris auth'suz yazilir, rol --actor-role'dan X-Conductor-Role olur ve UYARI basilir: conductor kimlik");
        Console.WriteLine("  zorlamasi acildiginda reddedilir.");
        Console.WriteLine("Serit PAT'i (--lane-pat / env PROFILE_SYNC_LANE_PAT) ve PROFILE_SYNC_PAT okunmaz.");
        Console.WriteLine("--api-base kabul edilmez (exit 3): arac gateway'e gitmez.");
        Console.WriteLine("Serit worktree'sinde koordinator kipi kosmayin: 'conductor' girisi serit ajanina tur yuzeyi acar.");
        Console.WriteLine("Ornek (Claude Code): PROFILE_SYNC_COORDINATOR_PAT=<pat> profile-sync mcp conductor coordinator --editors claude-code --url http://localhost:5100/mcp");
        Console.WriteLine("Ornek (Desktop):     profile-sync mcp conductor coordinator --editors claude-desktop --url http://localhost:5100/mcp --coordinator-pat <pat>");
    }

    /// <summary>
    /// Help for lane mode, which writes only to file-editor MCP files.
    /// </summary>
    public static void Lane()
    {
        Console.WriteLine("profile-sync mcp conductor lane — serit kipi: 'conductor-lane' girisi.");
        Console.WriteLine();
        Console.WriteLine("  --url <url>             ZORUNLU; file editor MCP dosyasina 'conductor-lane' girisi");
        Console.WriteLine("                        (orn. http://localhost:5100/mcp/lane/{project}/{slot}); file editor gerekir,");
        Console.WriteLine("                        claude-desktop secilemez (exit 3)");
        Console.WriteLine("  --lane-pat <tok>      serit PAT'i (veya env PROFILE_SYNC_LANE_PAT; bayrak varsa env okunmaz); istege bagli");
        Common();
        Console.WriteLine();
        Console.WriteLine("Serit PAT'i varsa giris yalniz Authorization: Bearer tasir (dosya git'te ignore edilmis olmali, degilse hicbir");
        Console.WriteLine("  dosya yazilmaz, exit 1); yoksa giris basliksiz yazilir.");
        Console.WriteLine("Koordinator PAT'i (--coordinator-pat / env PROFILE_SYNC_COORDINATOR_PAT) ve PROFILE_SYNC_PAT okunmaz;");
        Console.WriteLine("  --actor-role, --api-base ve --coordinator-pat bu kipte bilinmeyen argumandir (exit 3).");
        Console.WriteLine("Ornek: profile-sync mcp conductor lane --url http://localhost:5100/mcp/lane/prirotec/backend");
    }
}

/// <summary>
/// <c>prepare</c> (katalog profilini hedefe render eder) ve <c>verify</c> (hedefi render state'e
/// karsi denetler). Exit: 0 ok, 1 calisma hatasi / bulgu, 3 kullanim.
/// </summary>
public static class HeadlessMode
{
    /// <summary>
    /// Binds the real process environment: current directory, environment variables, the default
    /// HTTP handler (null) and the real consoles. The other overload takes each of these as a
    /// parameter so they can be replaced.
    /// </summary>
    public static int Prepare(string[] args) =>
        Prepare(args, Directory.GetCurrentDirectory(), Environment.GetEnvironmentVariable, null, AnsiConsole.Console, Console.Error);

    public static int Prepare(string[] args, string cwd, Func<string, string?> env, HttpMessageHandler? handler,
        IAnsiConsole console, TextWriter stderr)
    {
        // Help is detected before parsing, so a help request returns 0 even if the other arguments
        // would fail validation.
        if (McpCommand.HasHelp(args)) { PrepareUsage(); return 0; }
        var parsed = PrepareArgs.Parse(args, cwd);
        if (!parsed.IsValid) return UsageError(parsed.Errors, stderr, PrepareUsage);
        var opt = parsed.Options!;
        // Credentials come from the parsed options plus the environment lookup. A failure here is
        // a usage error (exit 3), not a runtime error.
        var auth = HeadlessAuth.Resolve(opt, env);
        if (!auth.IsValid) return UsageError([auth.Error!], stderr, PrepareUsage);

        // `GetFullPath` with `cwd` as base resolves a relative target against the supplied
        // directory, not the process directory. Trimming the trailing separator keeps `Relative`
        // output free of a leading separator.
        var targetDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(opt.TargetDir, cwd));
        var selector = new ProfileSelector(opt.Role, opt.WorkType, opt.Scope, opt.Stack, opt.ModelTier);
        var editors = McpCommand.Selected(opt.Editors);
        var stats = new SyncStats();
        // One `FileOutputService` is shared by rendering, the state write and the legacy MCP step,
        // so stats and dry-run behaviour cover all three.
        var fileOutput = new FileOutputService(stats, opt.DryRun, console);
        // Everything that touches the disk or the network runs inside `Guard`, so catalog,
        // network, profile, render and MCP-config failures become exit 1 with a single line.
        return Guard(stderr, () =>
        {
            // Writability is checked before the snapshot is fetched, so an unusable target fails
            // without a catalog request.
            RenderState.EnsureWritable(targetDir);
            var snapshot = FetchSnapshot(auth, handler);
            console.MarkupLine($"[cyan]prepare:[/] rol {opt.Role.EscapeMarkup()} -> {targetDir.EscapeMarkup()}");
            Render(snapshot, selector, targetDir, editors, fileOutput, console, opt.Prune);
            // The manifest is skipped in dry runs. Paths are made relative with forward slashes
            // and sorted ordinally, so the same output always produces the same state file.
            // `ToList` captures `WrittenPaths` at this point, so files written by the later MCP
            // step are not listed.
            if (!opt.DryRun)
                RenderState.WriteProfile(targetDir, selector, editors.Select(e => e.Name).ToList(),
                    fileOutput.WrittenPaths.Select(p => new ManifestFile(Relative(targetDir, p.Key), p.Value))
                        .OrderBy(f => f.Path, StringComparer.Ordinal).ToList(),
                    fileOutput);
            // Runs after the profile state is recorded, with the actor role derived from the
            // fetched snapshot and the requested role.
            LegacyPrepareMcp.Apply(LegacyPrepareMcp.Read(opt.NoMcp, opt.AgentPat, env), editors, targetDir,
                auth.ApiBase, LegacyPrepareMcp.ActorRoleFor(snapshot, opt.Role), fileOutput, console, stderr);
            // Stats are printed last so the summary includes the legacy MCP writes.
            stats.Print(opt.DryRun);
            return 0;
        });
    }

    /// <summary>
    /// `verify` recognises only these flags; prepare-only flags such as `--role` or `--editors` are
    /// rejected as unknown arguments.
    /// </summary>
    private static readonly string[] VerifyValueFlags = ["--target-dir", "--api-base", "--pat", "--session-id"];
    private static readonly string[] VerifyBoolFlags = ["--remote"];

    /// <summary>
    /// Same binding pattern as the `Prepare` convenience overload, but with a plain `TextWriter`
    /// for stdout because findings are plain lines.
    /// </summary>
    public static int Verify(string[] args) =>
        Verify(args, Directory.GetCurrentDirectory(), Environment.GetEnvironmentVariable, null, Console.Out, Console.Error);

    public static int Verify(string[] args, string cwd, Func<string, string?> env, HttpMessageHandler? handler,
        TextWriter stdout, TextWriter stderr)
    {
        if (McpCommand.HasHelp(args)) { VerifyUsage(); return 0; }
        var errors = new List<string>();
        // Reuses the prepare tokenizer with verify's own flag sets, so duplicate, case and
        // missing-value handling match exactly.
        var (values, flags) = PrepareArgs.Tokenize(args, VerifyValueFlags, VerifyBoolFlags, errors);
        if (errors.Count > 0) return UsageError(errors, stderr, VerifyUsage);
        var remote = flags.Contains("--remote");
        HeadlessAuthResult? auth = null;
        // Credentials are resolved only for remote checks, so local verification works offline
        // with no API base or token.
        if (remote)
        {
            auth = HeadlessAuth.Resolve(values.GetValueOrDefault("--api-base"), values.GetValueOrDefault("--pat"),
                values.GetValueOrDefault("--session-id"), env);
            if (!auth.IsValid) return UsageError([auth.Error!], stderr, VerifyUsage);
        }

        // `Norm` makes a blank `--target-dir` fall back to `cwd`, and the path is normalised the
        // same way as in `Prepare`, so the stored relative paths line up.
        var targetDir = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(PrepareArgs.Norm(values.GetValueOrDefault("--target-dir")) ?? cwd, cwd));
        // Loading happens outside `Guard`. A missing or unreadable state file gives exit 1, with
        // the loader's own message preferred over the generic "run prepare first" text.
        var manifest = RenderState.TryLoad(targetDir, out var error);
        if (manifest is null)
        {
            stderr.WriteLine("HATA: " + (error ?? $"{RenderState.RelativePath} yok: once profile-sync prepare calistirin."));
            return 1;
        }

        return Guard(stderr, () =>
        {
            IReadOnlyList<VerifyFinding> findings;
            // The local check compares the files on disk only with the manifest, without any
            // catalog access.
            if (!remote)
                findings = RenderStateVerifier.VerifyLocal(manifest, targetDir);
            else if (manifest.Profile is null)
            {
                stderr.WriteLine("HATA: render state profil tasimiyor: once profile-sync prepare calistirin.");
                return 1;
            }
            else
            {
                // The same render as prepare, in a dry run that writes and prints nothing.
                var silent = AnsiConsole.Create(new AnsiConsoleSettings { Out = new AnsiConsoleOutput(TextWriter.Null) });
                var dry = new FileOutputService(new SyncStats(), true, silent);
                Render(FetchSnapshot(auth!, handler), manifest.Profile, targetDir, McpCommand.Selected(manifest.Editors), dry, silent, prune: false);
                // Keys are relativised exactly as prepare's manifest entries are, so each freshly
                // rendered file is matched to its stored counterpart by identical path strings.
                findings = RenderStateVerifier.VerifyRemote(manifest,
                    dry.WrittenPaths.ToDictionary(p => Relative(targetDir, p.Key), p => new RenderedFile(p.Value)));
            }

            // Each finding is printed as `Kind Path`, followed by a summary line. Any finding
            // makes the exit code 1, and none gives 0.
            foreach (var finding in findings) stdout.WriteLine($"{finding.Kind} {finding.Path}");
            stdout.WriteLine(findings.Count == 0 ? "verify: bulgu yok." : $"verify: {findings.Count} bulgu.");
            return findings.Count == 0 ? 0 : 1;
        });
    }

    private static void Render(AgentConfigSnapshot snapshot, ProfileSelector selector, string targetDir,
        IReadOnlyList<EditorConfig> editors, FileOutputService fileOutput, IAnsiConsole console, bool prune)
    {
        // The profile is resolved from the snapshot by the selector; resolution errors surface as
        // `ProfileResolveException` and are reported by `Guard`.
        var profile = ProfileResolver.Resolve(snapshot, selector);
        var placeholders = PlaceholderContext.For(targetDir, snapshot, profile);
        // Both renders finish before anything is written, so a bad token leaves the target untouched.
        var mdcShards = ProfileRenderer.BuildMdcShards(profile, placeholders);
        var monolithic = ProfileRenderer.BuildMonolithicVariants(profile, placeholders);
        // `prune` decides whether stale files are removed: prepare passes the user's choice (on by
        // default) and verify always passes false.
        EmitOrchestrator.Run(editors, targetDir, profile.Role, mdcShards, monolithic, profile.Skills, fileOutput, console, prune);
    }

    private static AgentConfigSnapshot FetchSnapshot(HeadlessAuthResult auth, HttpMessageHandler? handler)
    {
        // Callers pass only credentials already checked by `IsValid`, which is why `ApiBase` and
        // `Auth` are dereferenced with `!`. The transport is disposed once the snapshot is
        // returned.
        using var transport = new CatalogTransport(auth.ApiBase!, auth.Auth!, handler);
        // Blocks on the async fetch because both commands are synchronous entry points returning
        // an exit code.
        return transport.GetSnapshotAsync().GetAwaiter().GetResult();
    }

    /// <summary>Runs a job and maps its failures to exit 1 with one error line.</summary>
    private static int Guard(TextWriter stderr, Func<int> job)
    {
        // Only the exception types listed below are caught; any other exception propagates to the
        // caller unchanged.
        try
        {
            return job();
        }
        catch (CatalogApiException ex) { stderr.WriteLine($"HATA (catalog): code={ex.Code} status={ex.StatusCode} :: {ex.Message}"); }
        catch (HttpRequestException ex) { stderr.WriteLine("HATA (ag): " + ex.Message); }
        catch (ProfileResolveException ex) { stderr.WriteLine($"HATA (profil): {ex.Code} :: {ex.Message}"); }
        catch (ProfileRenderException ex) { stderr.WriteLine($"HATA (render): {ex.Code} :: {ex.Message}"); }
        catch (McpConfigException ex) { stderr.WriteLine("HATA (mcp config): " + ex.Message); }
        catch (InvalidDataException ex) { stderr.WriteLine("HATA (render-state): " + ex.Message); }
        // Reached only after one of the catch blocks has printed its line, so every caught failure
        // yields exit 1.
        return 1;
    }

    /// <summary>
    /// Forward slashes make manifest paths the same on every OS: root `C:\t` and path
    /// `C:\t\.cursor\mcp.json` give `.cursor/mcp.json`.
    /// </summary>
    private static string Relative(string root, string path) =>
        Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>
    /// Each error goes to stderr with a usage prefix, the help text then goes to stdout, and the
    /// command exits with 3.
    /// </summary>
    private static int UsageError(IReadOnlyList<string> errors, TextWriter stderr, Action usage)
    {
        foreach (var error in errors) stderr.WriteLine("HATA (kullanim): " + error);
        usage();
        return 3;
    }

    /// <summary>
    /// Help for `prepare`, printed on `--help` with exit 0 or after usage errors with exit 3.
    /// </summary>
    private static void PrepareUsage()
    {
        Console.WriteLine("profile-sync prepare — katalog profilini hedef klasore render eder.");
        Console.WriteLine();
        Console.WriteLine("  --role <slug>          ZORUNLU");
        Console.WriteLine("  --work-type, --scope, --stack <deger>   profil secicisi (en spesifik profil kazanir)");
        Console.WriteLine("  --model-tier <tier>    frontier (default) | local (yoksa frontier'e duser)");
        Console.WriteLine("  --editors <csv>        claude-code (default), cursor, trae, claude-desktop, local-compose");
        Console.WriteLine("  --target-dir <path>    opsiyonel (yoksa CWD)");
        Console.WriteLine("  --api-base <url>       veya env PROFILE_SYNC_API_BASE");
        Console.WriteLine("  --pat | --session-id   veya env PROFILE_SYNC_PAT / PROFILE_SYNC_SESSION (pat > session)");
        Console.WriteLine("  --dry-run              dosya yazma; --no-prune: stale dosyalari yalniz listele");
        Console.WriteLine("  --agent-pat, --no-mcp  ESKI (deprecated): yerine profile-sync mcp api");
        Console.WriteLine();
        Console.WriteLine("Exit: 0 ok · 1 catalog/ag/profil/render hatasi · 3 kullanim hatasi.");
    }

    /// <summary>
    /// Help for `verify`; it names the render-state path from `RenderState.RelativePath`, so the
    /// text follows that constant.
    /// </summary>
    private static void VerifyUsage()
    {
        Console.WriteLine("profile-sync verify — hedefi render state'e (" + RenderState.RelativePath + ") karsi denetler.");
        Console.WriteLine();
        Console.WriteLine("  --target-dir <path>    opsiyonel (yoksa CWD)");
        Console.WriteLine("  --remote               katalogdaki guncel render ile kiyasla (content-stale);");
        Console.WriteLine("                         --api-base, --pat | --session-id (veya env) prepare'deki gibi");
        Console.WriteLine();
        Console.WriteLine("Yerel bulgular: missing, modified, orphan, unmanaged-editor-dir.");
        Console.WriteLine("Exit: 0 bulgu yok · 1 bulgu var / hata · 3 kullanim hatasi.");
    }
}
