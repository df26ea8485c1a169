/*
 * Dispatches the `mcp` command line to three subcommands (api, conductor with its coordinator and
 * lane modes, desktop-path), parses each one's options and runs the matching writer. Exit codes
 * are 0 for success or help, 3 for usage errors and 1 for config or I/O failures. Each run path
 * builds its own SyncStats and FileOutputService, so dry-run handling and the final statistics
 * belong to that single invocation. Where a token is written, the target files are checked against
 * .gitignore before anything is emitted. In RunApi, sandbox image and kit delivery is settled
 * before the MCP files are written.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PriroTec.ProfileSync.Catalog;
using PriroTec.ProfileSync.Emit;
using Spectre.Console;

namespace PriroTec.ProfileSync.Headless;

/// <summary>
/// `mcp` alt komut ailesi: <c>api</c> (ajan uretimi), <c>conductor</c> (koordinator / serit kipleri)
/// ve <c>desktop-path</c> (Claude Desktop config konumu). Bilinmeyen kip / eksik alt komut 3,
/// <c>--help</c> kullanim 0, okuma/yazma hatasi 1.
/// </summary>
public static class McpCommand
{
	/// <summary>
	/// Pairs the acquired runtime image with the kit written for it, so PrintSandbox can report
	/// both after all MCP writes have finished.
	/// </summary>
	private sealed record SandboxResult(RuntimeImageAcquirer.Result Acquired, RuntimeKitWriter.Outcome Kit);

	/// <summary>
	/// Used only when the options carry no runtime image.
	/// </summary>
	internal const string DefaultRuntimeImage = "registry.example/prirotec-prod/prirotec-agent-runtime:latest";

	public static int Run(string[] args)
	{
		// The mode is lowercased for matching, but the unknown-subcommand message prints args[0]
		// with its original casing.
		string? mode = args.Length > 0 ? args[0].ToLowerInvariant() : null;
		// With exactly one argument the range yields an empty array, so `rest` is never null.
		var rest = args.Length > 0 ? args[1..] : Array.Empty<string>();
		// Help is looked for only after the mode, so a bare `mcp --help` falls through to the
		// explicit case below instead of this flag.
		bool help = HasHelp(rest);
		switch (mode)
		{
			case "api":
				if (help) { McpUsage.Api(); return 0; }
				var api = McpArgs.ParseApi(rest, Directory.GetCurrentDirectory(), Environment.GetEnvironmentVariable);
				return api.IsValid
					? RunApi(api.Options, AnsiConsole.Console)
					: UsageError(api.Errors, McpUsage.Api);
			case "conductor":
				return RunConductorCli(rest);
			case "desktop-path":
				if (help) { McpUsage.DesktopPath(); return 0; }
				// Any extra token is a usage error with code 3 rather than being ignored.
				if (rest.Length > 0)
				{
					Console.Error.WriteLine(
						"HATA (kullanim): mcp desktop-path parametre almaz: " + string.Join(' ', rest));
					McpUsage.DesktopPath();
					return 3;
				}
				return RunDesktopPath(Console.Out);
			case "--help" or "-h":
				McpUsage.Root();
				return 0;
			default:
				// A missing mode and an unknown mode produce different messages, but both show the
				// root usage and return 3.
				Console.Error.WriteLine(mode is null
					? "HATA (kullanim): alt komut eksik (api | conductor | desktop-path)."
					: "HATA (kullanim): bilinmeyen alt komut: " + args[0] + " (api | conductor | desktop-path).");
				McpUsage.Root();
				return 3;
		}
	}

	/// <summary>
	/// Matches case-insensitively and at any position, so `api --target x -H` still counts as a
	/// help request.
	/// </summary>
	internal static bool HasHelp(string[] args) =>
		args.Contains("--help", StringComparer.OrdinalIgnoreCase)
		|| args.Contains("-h", StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// <c>conductor</c> aile grubu: <c>coordinator</c> (koordinator iscisi; PAT yoksa
	/// <c>--actor-role</c>) ve <c>lane</c> (serit iscisi).
	/// </summary>
	private static int RunConductorCli(string[] args)
	{
		// Same dispatch shape as Run, one level down: tokens after the coordinator/lane mode go to
		// that mode's parser.
		string? mode = args.Length > 0 ? args[0].ToLowerInvariant() : null;
		var rest = args.Length > 0 ? args[1..] : Array.Empty<string>();
		bool help = HasHelp(rest);
		switch (mode)
		{
			case "coordinator":
				if (help) { McpUsage.Coordinator(); return 0; }
				var coord = McpArgs.ParseCoordinator(rest, Directory.GetCurrentDirectory(), Environment.GetEnvironmentVariable);
				return coord.IsValid
					? RunCoordinator(coord.Options, AnsiConsole.Console)
					: UsageError(coord.Errors, McpUsage.Coordinator);
			case "lane":
				if (help) { McpUsage.Lane(); return 0; }
				var lane = McpArgs.ParseLane(rest, Directory.GetCurrentDirectory(), Environment.GetEnvironmentVariable);
				return lane.IsValid
					? RunLane(lane.Options, AnsiConsole.Console)
					: UsageError(lane.Errors, McpUsage.Lane);
			case "--help" or "-h":
				McpUsage.Conductor();
				return 0;
			default:
				Console.Error.WriteLine(mode is null
					? "HATA (kullanim): mcp conductor kip alt komutu eksik: " + McpArgs.ConductorSubcommandChoice + "."
					: $"HATA (kullanim): mcp conductor bilinmeyen kip: {args[0]} ({McpArgs.ConductorSubcommandChoice}).");
				McpUsage.Conductor();
				return 3;
		}
	}

	/// <summary>Kullanim hatalarini yazar, kullanimi gosterir (komut 3).</summary>
	private static int UsageError(IReadOnlyList<string> errors, Action usage)
	{
		// Every parser error is printed before the usage text, so several bad options are reported
		// in one run.
		foreach (string error in errors)
			Console.Error.WriteLine("HATA (kullanim): " + error);
		usage();
		return 3;
	}

	/// <summary>
	/// <c>mcp api</c> kumesi: katalog MCP girdileri agent-PAT ile proje MCP dosyalarina yazilir;
	/// sandbox kumede ise agent-runtime imaji edinilip kit yazilir, degilse kit kaldirilir.
	/// Token tasiyan dosyalarin .gitignore'da oldugu yazimdan once dogrulanir.
	/// </summary>
	public static int RunApi(
		McpApiOptions opt, IAnsiConsole console, string? desktopConfigPath = null, GitIgnoreGuard.GitRunner? git = null,
		DockerCli.Runner? docker = null)
	{
		// Editors not listed in the defaults are dropped here without any error.
		var selected = Selected(opt.Editors);
		var auth = new CatalogAuth(CatalogAuthMethod.Pat, opt.AgentPat);
		var stats = new SyncStats();
		var output = new FileOutputService(stats, opt.DryRun, console);
		// Worked example: Surface = Mcp|Sandbox with ConductorSandbox false gives true/true/true.
		// Setting ConductorSandbox to true forces sandboxAllowed and mcpActive to false, so the
		// kit is removed and the runtime config is retired.
		bool mcpSurfaceActive = opt.Surface.HasFlag(McpSurface.Mcp);
		bool sandboxAllowed = opt.Surface.HasFlag(McpSurface.Sandbox) && !opt.ConductorSandbox;
		// This depends only on ConductorSandbox and not on the Mcp surface flag, so
		// .agent-runtime.json is still emitted when the MCP surface is off.
		bool mcpActive = !opt.ConductorSandbox;
		try
		{
			var mcpFiles = McpEmitter.McpFilePaths(selected, opt.TargetDir).AsEnumerable();
			// Runs before any write. The runtime config path is included only when it will be
			// emitted, because that file also carries the agent PAT.
			TokenFileGuard.EnsureIgnored(
				mcpActive
					? mcpFiles.Append(AgentRuntimeConfig.PathIn(opt.TargetDir))
					: mcpFiles,
				git);
			// With the MCP surface off, empty server objects plus the API server names are
			// planned; the closing message says those names are not written and are removed if
			// present.
			var plan = mcpSurfaceActive
				? McpEmitter.Plan(selected, opt.TargetDir,
					e => McpConfigGenerator.BuildApiServers(opt.ApiBase, auth, e.Name), null)
				: McpEmitter.Plan(selected, opt.TargetDir,
					_ => new JsonObject(),
					McpConfigGenerator.ApiServerNames);
			var runtimeConfig = AgentRuntimeConfig.Load(opt.TargetDir);
			// Captured before any write, so the later removal message reflects whether a pin
			// existed at the start of the run.
			bool pinOwned = AgentRuntimeConfig.HasImagePin(runtimeConfig);
			if (!sandboxAllowed)
			{
				try
				{
					// Checks removability before anything is written, so a failure here exits 1
					// with the target untouched.
					RuntimeKitWriter.EnsureRemovable(opt.TargetDir);
				}
				catch (RuntimeKitException ex)
				{
					Console.Error.WriteLine("HATA (sandbox kaldirma): " + ex.Message);
					return 1;
				}
			}
			// Sandbox teslimati MCP yazimindan ONCE kurulur: imaj/kit iflasinda MCP kumesi
			// kapaliysa hicbir config yazilmaz.
			SandboxResult? sandbox = null;
			string? sandboxFailure = null;
			if (sandboxAllowed)
			{
				try
				{
					// With the MCP surface off, a failure exits 1 before any config is written.
					// With it on, the message is kept and the run continues, leaving the old kit
					// and pin as they were.
					var acquired = RuntimeImageAcquirer.Acquire(
						opt.RuntimeImage ?? DefaultRuntimeImage, console, docker);
					var kit = RuntimeKitWriter.Write(
						opt.TargetDir, acquired.PinnedRef, output, console, docker, git);
					sandbox = new SandboxResult(acquired, kit);
				}
				catch (RuntimeKitException ex)
				{
					if (!mcpSurfaceActive)
					{
						Console.Error.WriteLine("HATA (sandbox): " + ex.Message);
						return 1;
					}
					// MCP kurulumu sandbox iflasiyla iptal olmaz; eski kit ve pin (varsa) yerinde kalir.
					sandboxFailure = ex.Message;
				}
			}
			// The plan is written only after the sandbox outcome is known.
			McpEmitter.Write(plan, output, opt.TargetDir);
			bool runtimeConfigRetired = false;
			// The pinned ref is null when the sandbox was not allowed or failed. The last argument
			// marks that the sandbox is not part of this run.
			if (mcpActive)
				AgentRuntimeConfig.Emit(
					opt.TargetDir, runtimeConfig,
					AgentRuntimeConfig.BuildApiServers(opt.ApiBase, opt.AgentPat),
					output, sandbox?.Acquired.PinnedRef,
					!sandboxAllowed);
			else
				runtimeConfigRetired = AgentRuntimeConfig.Retire(opt.TargetDir, runtimeConfig, output);
			// Short-circuits, so Remove runs only when the sandbox is not allowed.
			bool kitRemoved = !sandboxAllowed && RuntimeKitWriter.Remove(opt.TargetDir, output);
			if (mcpSurfaceActive)
			{
				var desktopEditors = selected.Where(e => e.Kind == EditorKind.ClaudeDesktop).ToList();
				if (desktopEditors.Count > 0)
				{
					console.MarkupLine("[cyan]Claude Desktop hedefi:[/]");
					var desktop = ClaudeDesktopMcpWriter.Write(
						ClaudeDesktopMcpWriter.BuildApiServers(opt.ApiBase, auth), opt.DryRun, console,
						desktopConfigPath);
					// By this point project MCP files may already be written; only the exit code
					// reports the desktop failure.
					if (!desktop) return 1;
				}
			}

			if (sandbox is not null) PrintSandbox(sandbox, console);
			if (sandboxFailure is not null)
				console.MarkupLine("[yellow]UYARI:[/] sandbox kurulamadi; kosu yalniz MCP ile tamamlandi ("
					+ sandboxFailure.EscapeMarkup()
					+ "). Onceki kit ve pin (varsa) yerinde birakildi.");
			// The conductor-sandbox message appears only if something was actually removed or
			// retired.
			if (opt.ConductorSandbox)
			{
				if (kitRemoved || runtimeConfigRetired)
					console.MarkupLine("[cyan]sandbox Conductor uzerinden:[/] .agent-runtime/ kiti ve .agent-runtime.json kaldirildi; hedefe yazilmaz.");
			}
			else if (!sandboxAllowed && (kitRemoved || pinOwned))
				console.MarkupLine("[cyan]sandbox kumede yok:[/] .agent-runtime/ kiti ve .agent-runtime.json pin'i kaldirildi.");
			console.MarkupLine(mcpSurfaceActive
				? "[cyan]mcp:[/] " + string.Join(", ", McpConfigGenerator.ApiServerNames) + " MCP dosyalarina yazildi."
				: "[cyan]mcp kumede yok:[/] MCP dosyalarina " + string.Join(", ", McpConfigGenerator.ApiServerNames)
					+ " yazilmaz (varsa kaldirilir).");
		}
		catch (McpConfigException ex)
		{
			Console.Error.WriteLine("HATA (mcp config): " + ex.Message);
			return 1;
		}
		// The warning names .agent-runtime.json only when it was emitted in this run.
		console.MarkupLine(mcpActive
			? "[yellow]Not:[/] MCP config ve .agent-runtime.json agent-PAT gomuyor — bu dosyalari commit ETMEYIN / paylasmayin."
			: "[yellow]Not:[/] MCP config agent-PAT gomuyor — commit ETMEYIN / paylasmayin.");
		stats.Print(opt.DryRun);
		return 0;
	}

	private static void PrintSandbox(SandboxResult sandbox, IAnsiConsole console)
	{
		var image = sandbox.Acquired;
		var kit = sandbox.Kit;
		// Precedence: a warning wins, then a missing previous digest means first acquisition, then
		// Updated tells a refreshed image apart from a current one.
		string state = image.Warning is not null ? "[yellow]dogrulanamadi[/]"
			: image.PreviousDigest is null ? "edinildi"
			: image.Updated ? $"guncellendi (onceki {image.PreviousDigest.EscapeMarkup()})" : "guncel";
		console.MarkupLine($"[cyan]agent-runtime imaji:[/] {image.PinnedRef.EscapeMarkup()} -- {state}; "
			+ $"tazelik kontrolu {image.Elapsed.TotalMilliseconds:0} ms");
		if (image.Warning is not null) console.MarkupLine("[yellow]UYARI:[/] " + image.Warning.EscapeMarkup());
		console.MarkupLine($"[cyan]agent-runtime kiti:[/] .agent-runtime/ -- "
			+ $"{kit.Kit.Files.Count} dosya"
			+ (kit.Removed.Count > 0 ? $", {kit.Removed.Count} eski dosya kalkti" : "")
			+ "; kimlik ve pin .agent-runtime.json'da.");
	}

	/// <summary>Claude Desktop MCP config dosya konumunu JSON olarak yazar.</summary>
	public static int RunDesktopPath(TextWriter stdout,
		ClaudeDesktopMcpWriter.Location? location = null)
	{
		// An injected location skips Locate.
		location ??= ClaudeDesktopMcpWriter.Locate();
		stdout.WriteLine(ClaudeDesktopMcpWriter.ToJson(location));
		// The JSON is written even when no path was found; only the exit code signals that case
		// with 1.
		return location.Path is not null ? 0 : 1;
	}

	/// <summary>
	/// <c>conductor coordinator</c>: koordinator iscisi. PAT verilirse server girdisi PAT tasir ve
	/// MCP dosyalarinin .gitignore'da oldugu dogrulanir; PAT yoksa girdi kimliksiz yazilir.
	/// </summary>
	public static int RunCoordinator(McpCoordinatorOptions opt, IAnsiConsole console,
		string? desktopConfigPath = null, GitIgnoreGuard.GitRunner? git = null)
	{
		var selected = Selected(opt.Editors);
		var stats = new SyncStats();
		var output = new FileOutputService(stats, opt.DryRun, console);
		try
		{
			// The .gitignore check is needed only when a PAT will be embedded; entries without a
			// PAT are written without it.
			if (opt.CoordinatorPat is not null)
				TokenFileGuard.EnsureIgnored(McpEmitter.McpFilePaths(selected, opt.TargetDir), git);
			// Desktop targets are also written through ClaudeDesktopMcpWriter below; a false
			// result there exits 1 after the project files were already emitted.
			McpEmitter.Emit(selected, opt.TargetDir,
				e => McpConfigGenerator.BuildConductorServer(opt.Url, opt.ActorRole, e.Name, opt.CoordinatorPat), output, opt.TargetDir);
			if (selected.Any(e => e.Kind == EditorKind.ClaudeDesktop))
			{
				console.MarkupLine("[cyan]Claude Desktop hedefi:[/]");
				if (!ClaudeDesktopMcpWriter.Write(
						ClaudeDesktopMcpWriter.BuildConductorServer(opt.Url, opt.ActorRole, pat: opt.CoordinatorPat),
						opt.DryRun, console, desktopConfigPath))
					return 1;
			}
		}
		catch (McpConfigException ex)
		{
			Console.Error.WriteLine("HATA (mcp config): " + ex.Message);
			return 1;
		}
		console.MarkupLine(opt.CoordinatorPat is not null
			? "[yellow]Not:[/] conductor girisi PAT gomuyor (rolu conductor PAT'ten okur) — commit ETMEYIN / paylasmayin."
			: "[yellow]UYARI:[/] koordinator PAT'i yok (--coordinator-pat / env PROFILE_SYNC_COORDINATOR_PAT); conductor girisi kimliksiz yazildi. Conductor kimlik zorlamasi (AIT-980) acildiginda bu giris reddedilir.");
		stats.Print(opt.DryRun);
		return 0;
	}

	/// <summary>
	/// <c>conductor lane</c>: serit iscisi. PAT verilirse server girdisi PAT tasir.
	/// </summary>
	public static int RunLane(McpLaneOptions opt, IAnsiConsole console,
		GitIgnoreGuard.GitRunner? git = null)
	{
		var selected = Selected(opt.Editors);
		var stats = new SyncStats();
		var output = new FileOutputService(stats, opt.DryRun, console);
		try
		{
			// Same PAT-conditional guard as the coordinator, but lane has no desktop target, and
			// the PAT note is printed only when one is set.
			if (opt.LanePat is not null)
				TokenFileGuard.EnsureIgnored(McpEmitter.McpFilePaths(selected, opt.TargetDir), git);
			McpEmitter.Emit(selected, opt.TargetDir,
				_ => McpConfigGenerator.BuildLaneServer(opt.Url, opt.LanePat), output, opt.TargetDir);
		}
		catch (McpConfigException ex)
		{
			Console.Error.WriteLine("HATA (mcp config): " + ex.Message);
			return 1;
		}
		if (opt.LanePat is not null)
			console.MarkupLine("[yellow]Not:[/] conductor-lane girisi PAT gomuyor — commit ETMEYIN / paylasmayin.");
		stats.Print(opt.DryRun);
		return 0;
	}

	/// <summary>
	/// Result order follows EditorConfig.Defaults, not the given names. Duplicate or differently
	/// cased names select each editor once, and an empty list selects none.
	/// </summary>
	internal static List<EditorConfig> Selected(IReadOnlyList<string> names) =>
		EditorConfig.Defaults()
			.Where(e => names.Contains(e.Name, StringComparer.OrdinalIgnoreCase))
			.ToList();
}
