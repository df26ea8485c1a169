/*
 * Runs the publish command: the string-args entry handles help and usage errors, then hands the
 * process working directory, environment and console to an overload that tests can call with their
 * own. That overload finds the agent-config directory and requires a manifest subdirectory. It
 * then resolves credentials through PublishAuth, builds a catalog write client unless the run is
 * an offline dry run, and passes it to PublishRunner. Each known failure type from the run becomes
 * an exit code: source errors 3, missing write scope 4, catalog or network errors 1.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PriroTec.ProfileSync.Catalog;

namespace PriroTec.ProfileSync.Publishing;

/// <summary>
/// <c>profile-sync publish</c> — agent-config/ dosya agacini catalog'a
/// yayinlar. Kimlik yalniz env (PROFILE_SYNC_API_BASE + YAZMA PAT'i SADECE
/// PROFILE_SYNC_PUBLISH_PAT, *:catalog:write). PROFILE_SYNC_PAT okuma
/// PAT'idir; publish onu YAZMA icin kullanmaz (bayrakla da verilmez).
/// Exit: 0 ok / 1 catalog·ag hata / 3 kullanim·kaynak / 4 yazma yetkisi yok.
/// </summary>
public static class PublishCommand
{
    /// <summary>Exit 4: yazma PAT'i gereken scope'u tasimiyor.</summary>
    public const int ExitScopeDenied = 4;

    public static async Task<int> RunAsync(string[] args)
    {
        // Help is checked before parsing, so it wins even when other arguments are invalid. The
        // comparison ignores case, so "-H" and "--HELP" also match.
        if (args.Contains("--help", StringComparer.OrdinalIgnoreCase) ||
            args.Contains("-h", StringComparer.OrdinalIgnoreCase))
        {
            PrintUsage();
            return 0;
        }

        var parsed = PublishArgs.Parse(args);
        if (!parsed.IsValid)
        {
            // Every parse error is reported, not just the first. Usage text follows and the exit
            // code is 3.
            foreach (var e in parsed.Errors)
            {
                await Console.Error.WriteLineAsync("HATA (kullanim): " + e);
            }
            PrintUsage();
            return 3;
        }

        // A null handler is passed here, so the client gets no test handler. Environment lookups
        // read the real process environment.
        return await RunAsync(
            parsed.Options!,
            Directory.GetCurrentDirectory(),
            Environment.GetEnvironmentVariable,
            null,
            Console.Out,
            Console.Error);
    }

    /// <summary>Test icin: cevre/handler/stdout enjeksiyonu. Fail-closed.</summary>
    public static async Task<int> RunAsync(
        PublishOptions opt,
        string cwd,
        Func<string, string?> env,
        HttpMessageHandler? handler,
        TextWriter stdout,
        TextWriter stderr)
    {
        // An explicit directory is resolved against cwd, so a relative value like "cfg" becomes
        // cwd/cfg. Otherwise AgentConfigSource.Locate searches from cwd and returns null when
        // nothing is found.
        var locator = opt.AgentConfigDir != null
            ? Path.GetFullPath(opt.AgentConfigDir, cwd)
            : AgentConfigSource.Locate(cwd);
        // This check runs before credentials are resolved. A bad source path is reported with exit
        // 3 even when the PAT is also missing, and no network call has been made yet.
        if (locator == null ||
            !Directory.Exists(Path.Combine(locator, "manifest")))
        {
            await stderr.WriteLineAsync(locator == null
                ? "HATA (kullanim): agent-config/manifest bulunamadi (" + cwd +
                  " ve ustleri); --agent-config <dizin> verin."
                : "HATA (kullanim): " + locator + " altinda manifest/ yok.");
            return 3;
        }

        // Resolve fails when there is no api base and no --dry-run, or when there is an api base
        // but no publish PAT.
        var auth = PublishAuth.Resolve(opt, env);
        if (!auth.IsValid)
        {
            await stderr.WriteLineAsync("HATA (kullanim): " + auth.Error);
            return 3;
        }

        try
        {
            // Offline is only set for a dry run with no api base. In that case client is null, and
            // "using" on a null value skips disposal. The "!" below only silences the nullable
            // warning, so the runner really receives null.
            using var client = auth.Offline
                ? null
                : new CatalogWriteClient(auth.ApiBase!, auth.Pat!, handler);
            var runner = new PublishRunner(new AgentConfigSource(locator), client!, opt, stdout);
            await runner.RunAsync();
            return 0;
        }
        catch (PublishSourceException ex)
        {
            await stderr.WriteLineAsync("HATA (kaynak): " + ex.Message);
            return 3;
        }
        catch (PublishScopeException ex)
        {
            // The message changes with WritesBefore. At 0 it says nothing was written; otherwise
            // it states how many writes this run already made before the scope refusal stopped it.
            await stderr.WriteLineAsync(
                "HATA (yetki): yazma PAT'i *:catalog:write tasimiyor (status=" +
                ex.StatusCode + "); yayin durdu, " +
                (ex.WritesBefore == 0
                    ? "hicbir yazma yapilmadi."
                    : "bu kosuda once " + ex.WritesBefore + " yazma yapilmisti.") +
                " Ortak tanim yazimi tum projeleri kapsayan yetki ister; tek projeli <proje>:catalog:write" +
                " gecmez. PROFILE_SYNC_PUBLISH_PAT" +
                " icin *:catalog:write tasiyan bir PAT verin. :: " + ex.Message);
            return ExitScopeDenied;
        }
        catch (CatalogApiException ex)
        {
            // The catalog error code and HTTP status are both printed, along with the message, so
            // failures can be told apart from the output.
            await stderr.WriteLineAsync(
                "HATA (catalog): code=" + ex.Code + " status=" + ex.StatusCode + " :: " + ex.Message);
            return 1;
        }
        catch (HttpRequestException ex)
        {
            await stderr.WriteLineAsync("HATA (ag): " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Usage always goes to Console.Out, even when called from the error path and even when the
    /// injected overload would use other writers.
    /// </summary>
    private static void PrintUsage()
    {
        Console.WriteLine("profile-sync publish — agent-config/ dosya agacini catalog'a yayinlar.");
        Console.WriteLine();
        Console.WriteLine("Adimlar: roller (+ roles.json disi aktif rol archive), gruplar, shard'lar, skill'ler,");
        Console.WriteLine("prune (shard, sonra manifest disi grup; skill variant), profil flatten");
        Console.WriteLine("(+ activate, flatten disi aktif profil archive), phase template'ler, tag registry.");
        Console.WriteLine("Kaynak once tamamen okunur ve dogrulanir; bozuk kaynakta hicbir yazma yapilmaz.");
        Console.WriteLine();
        Console.WriteLine("Kullanim:");
        Console.WriteLine("  profile-sync publish [--agent-config <dizin>] [--api-base <url>] [bayraklar]");
        Console.WriteLine();
        Console.WriteLine("  --agent-config <dizin>  yoksa CWD ve ustlerinde agent-config/manifest aranir");
        Console.WriteLine("  --api-base <url>        veya env PROFILE_SYNC_API_BASE");
        Console.WriteLine("  --dry-run               yazma yok, plan + sayim (api base yoksa OFFLINE: ag ve PAT gerekmez)");
        Console.WriteLine("  --no-prune              manifest disi rol arsivi, shard + grup silme ve dizin disi skill variant");
        Console.WriteLine("                          silme adimlarini atla");
        Console.WriteLine("  --skip-profiles         profil senkronu (flatten + activate + archive) adimini atla");
        Console.WriteLine("  --skip-skills           skill yukleme + skill prune adimlarini atla");
        Console.WriteLine("  --skip-templates        phase template yukleme adimini atla");
        Console.WriteLine("  --skip-tags             tag registry adimini atla");
        Console.WriteLine();
        Console.WriteLine("Auth: YALNIZ env PROFILE_SYNC_PUBLISH_PAT (*:catalog:write; bayrakla verilmez).");
        Console.WriteLine("      Tek projeli <proje>:catalog:write ortak tanim yazamaz.");
        Console.WriteLine("      PROFILE_SYNC_PAT okuma PAT'idir, publish onu okumaz.");
        Console.WriteLine();
        // These exit codes match the returns in both RunAsync overloads and ExitScopeDenied.
        Console.WriteLine("Exit: 0 ok · 1 catalog/ag hata · 3 kullanim/kaynak hata (yazma yok) · 4 yazma yetkisi yok.");
    }
}
