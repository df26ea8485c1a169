/*
 * Parses the runtime-kit arguments, then lets RuntimeKitWriter copy the consumer kit from a local
 * image into the target, and finally prints a summary. Run turns usage errors into exit 3 and
 * writer failures into exit 1. Parse and Execute take the working directory, the environment
 * lookup and the docker and git runners as parameters, so each can be called on its own. All file
 * writes go through one FileOutputService, which holds the dry-run switch and feeds the counters
 * printed at the end.
 */
using System.Text.Json.Nodes;
using PriroTec.ProfileSync.Emit;
using static PriroTec.ProfileSync.Emit.DockerCli;
using static PriroTec.ProfileSync.Emit.GitIgnoreGuard;
using Spectre.Console;

namespace PriroTec.ProfileSync.Headless;

/// <summary>
/// "profile-sync runtime-kit" — agent-runtime tüketici kitini yerel imajdaki
/// /agent-runtime/consumer/ dizininden hedefin .agent-runtime/ klasörüne yazar.
/// İmajı sabitlemez: .agent-runtime.json'a dokunulmaz.
/// </summary>
public static class RuntimeKitCommand
{
    /// <summary>
    /// Printed as the last warning of every successful run, because the kit's source image can
    /// differ from the one run-job later picks.
    /// </summary>
    public const string NoPinWarning =
        "runtime-kit imaji sabitlemez: .agent-runtime.json'a digest yazilmaz. " +
        "run-job imaji AGENT_RUNTIME_IMAGE > kimlik dosyasindaki pin > :latest sirasiyla secer; " +
        "bu kit o imajdan gelmeyebilir. Kalici kurulum ve tazelik: profile-sync mcp api --surface sandbox.";

    /// <summary>
    /// These two lists tell the tokenizer which flags take a value and which are bare switches; a
    /// new flag must be added to one of them.
    /// </summary>
    static readonly string[] ValueFlags = ["--target-dir", "--image"];
    static readonly string[] BoolFlags = ["--dry-run"];

    public static int Run(string[] args)
    {
        // Help is checked before parsing, in any letter case, so "--help" next to otherwise
        // invalid arguments still prints usage and exits 0.
        if (args.Contains("--help", StringComparer.OrdinalIgnoreCase) || args.Contains("-h", StringComparer.OrdinalIgnoreCase))
        {
            PrintUsage();
            return 0;
        }
        // Passing the working directory and the environment lookup in keeps Parse free of process
        // state.
        var parsed = Parse(args, Directory.GetCurrentDirectory(), Environment.GetEnvironmentVariable);
        if (!parsed.IsValid)
        {
            foreach (var e in parsed.Errors) Console.Error.WriteLine("HATA (kullanim): " + e);
            PrintUsage();
            // Exit 3 is the usage-error code listed in PrintUsage.
            return 3;
        }
        return Execute(parsed.Options!, AnsiConsole.Console);
    }

    /// <summary>Saf parse: hedef (verilmediyse cwd), imaj (--image > env
    /// AGENT_RUNTIME_IMAGE > varsayılan :latest imajı).</summary>
    public static McpParseResult<RuntimeKitOptions> Parse(string[] args, string cwd, Func<string, string?> env)
    {
        var errs = new List<string>();
        var (values, flags) = PrepareArgs.Tokenize(args, ValueFlags, BoolFlags, errs);
        // Tokenizer errors return with null options; Run only dereferences Options after IsValid
        // succeeds.
        if (errs.Count > 0) return new McpParseResult<RuntimeKitOptions>(null, errs);

        // An empty or missing --target-dir falls back to the working directory.
        var target = PrepareArgs.Norm(values.GetValueOrDefault("--target-dir")) ?? cwd;
        // The first non-null value wins: for example, with no --image and AGENT_RUNTIME_IMAGE set
        // to "local:dev", the image is "local:dev"; with neither set, the default :latest
        // reference is used.
        var image = PrepareArgs.Norm(values.GetValueOrDefault("--image"))
                    ?? PrepareArgs.Norm(env(RuntimeKitWriter.ImageEnv))
                    ?? "registry.example/ai-prod/prirotec-agent-runtime:latest";
        return new McpParseResult<RuntimeKitOptions>(
            new RuntimeKitOptions(target, image, flags.Contains("--dry-run")), errs);
    }

    /// <summary>Çekirdek: docker ve git koşucuları test için enjekte edilebilir.</summary>
    public static int Execute(RuntimeKitOptions opt, IAnsiConsole console,
        Runner? docker = null, GitRunner? git = null)
    {
        var stats = new SyncStats();
        // Dry-run lives only in FileOutputService, so the writer runs its full path, including the
        // copy out of the image, but nothing reaches the target.
        var fileOutput = new FileOutputService(stats, opt.DryRun, console);
        RuntimeKitWriter.Outcome outcome;
        try
        {
            outcome = RuntimeKitWriter.Write(opt.TargetDir, opt.Image, fileOutput, console, docker, git);
        }
        // Kit eksik/yanlışsa hiçbir dosya yazılmadı (bkz. RuntimeKitWriter akış sırası).
        catch (RuntimeKitException ex)
        {
            Console.Error.WriteLine("HATA (runtime-kit): " + ex.Message);
            return 1;
        }
        var state = outcome.Kit;

        // Image references and ids are escaped because square brackets in them would be read as
        // Spectre markup.
        console.MarkupLine($"[cyan]agent-runtime kiti:[/] .agent-runtime/ <- {state.Image.EscapeMarkup()} " +
                           $"[dim]({state.ImageId.EscapeMarkup()})[/] -- {state.Files.Count} dosya");
        // Files left over from a previous kit and deleted by this run are listed one per line.
        foreach (var removed in outcome.Removed)
            console.MarkupLine($"  [yellow]STALE kaldirildi[/] .agent-runtime/{removed.EscapeMarkup()}");
        console.MarkupLine(
            "[dim]Kosum: bash .agent-runtime/run-job.sh <is-klasoru> -- kilavuz .agent-runtime/USAGE.md[/]");
        console.MarkupLine("[yellow]UYARI:[/] " + NoPinWarning.EscapeMarkup());

        // The counters gathered by FileOutputService are printed, marked by the dry-run flag.
        stats.Print(opt.DryRun);
        return 0;
    }

    static void PrintUsage()
    {
        Console.WriteLine("profile-sync runtime-kit — agent-runtime tuketici kitini yerel imajdan hedefe yazar.");
        Console.WriteLine("Imaj gelistirme/test yolu (orn. --image ile yerel build). Kalici kurulum: profile-sync mcp api --surface sandbox");
        Console.WriteLine("  (imaj edinimi + tazelik + kit + digest pin'i).");
        Console.WriteLine();
        Console.WriteLine("Kullanim:");
        Console.WriteLine("  profile-sync runtime-kit [--target-dir <path>] [--image <ref>] [--dry-run]");
        Console.WriteLine();
        Console.WriteLine("  --target-dir <path>   opsiyonel (yoksa CWD); kit {target-dir}/.agent-runtime/ altina yazilir");
        Console.WriteLine("  --image <ref>         opsiyonel; yoksa env AGENT_RUNTIME_IMAGE (run-job ile ayni), o da yoksa");
        Console.WriteLine("                        registry.example/ai-prod/prirotec-agent-runtime:latest");
        Console.WriteLine("  --dry-run             on kosullari ve imajdan kopyayi dener, hedefe yazmaz");
        Console.WriteLine();
        Console.WriteLine("Kaynak imajdaki /agent-runtime/consumer/ (docker create + docker cp). Imaj CEKILMEZ: once docker pull <imaj>.");
        Console.WriteLine("docker yoksa, daemon kapaliysa, imaj yerelde yoksa ya da kiti tasimiyorsa HICBIR dosya yazilmaz (exit 1).");
        Console.WriteLine("Kit klasoru tumuyle kite aittir: her kosu onu degistirir, onceki kitten kalan dosya kalkar.");
        Console.WriteLine("Hedef git agaciysa .agent-runtime/ ignore edilmis olmali; degilse yazilmaz ve eklenecek satir");
        Console.WriteLine("  basilir. .gitignore'a dokunulmaz.");
        Console.WriteLine($"Kit {RenderState.RelativePath} manifest'ine girer; profile-sync verify kiti de kiyaslar.");
        Console.WriteLine("Pin YOK: .agent-runtime.json'a dokunulmaz; run-job imaji AGENT_RUNTIME_IMAGE > pin > :latest");
        Console.WriteLine("  sirasiyla secer ve bu kitin kaynak imaji o olmayabilir.");
        Console.WriteLine("Kosum: bash .agent-runtime/run-job.sh <is-klasoru> (Windows/NTFS'te de bu bicim;");
        Console.WriteLine("  Linux/macOS/WSL hedefinde *.sh dosyalarina calistirma biti verilir).");
        Console.WriteLine();
        // Exit 1 covers every writer failure; exit 3 covers only argument errors.
        Console.WriteLine("Exit: 0 ok · 1 on kosul eksik / imaj kiti tasimiyor / kit ignore edilmiyor / manifest okunamadi · 3 kullanim hata.");
    }
}
