using System.Diagnostics;
using System.Text.Json;
using Spectre.Console;

namespace PriroTec.ProfileSync.Emit;

/// <summary>
/// agent-runtime imaj alimi: <c>docker pull</c> ile tazelik kontrolu, registry'e
/// ulasilamiyorsa yerel cache fallback'i, yerelde de yoksa temiz hata — kurulum
/// dokumani Bolum A.2&apos;ye iletilir. Pin her zaman registry digest'inden
/// "repo@sha256:" olarak kurulur.
/// </summary>
public static class RuntimeImageAcquirer
{
    public const string SetupLoginSection = "client/agent-runtime/SETUP.md bolum A.2 (Harbor pull kimligi)";

    /// <summary>Imaj cozumlemesi (pinleme oncesi): imaj tazelik icin pull edilir; pull
    /// basarisizsa yerelde zaten bulunan imajla uyariyla devam edilir. Pull sonrasi yerel
    /// imaj yoksa ya da registry digest'i yoksa dosya yazmadan hata verilir.</summary>
    public static Result Acquire(string image, IAnsiConsole console, DockerCli.Runner? docker = null)
    {
        docker ??= DockerCli.Run;
        // The daemon is checked first, so a stopped daemon fails here rather than looking like a
        // missing image.
        RuntimeKitWriter.EnsureDaemon(docker);

        var repository = Repository(image);
        // The digest taken before the pull is used later to tell whether the pull brought a new
        // image.
        var before = LocalDigest(image, repository, docker);

        console.MarkupLine("[dim]agent-runtime imaji: docker pull " + image.EscapeMarkup() + " (tazelik kontrolu)[/]");
        var sw = Stopwatch.StartNew();
        var pull = docker.Invoke(["pull", image]);
        sw.Stop();

        string? warning = null;
        if (pull.ExitCode != 0)
        {
            var pullError = $"docker pull exit {pull.ExitCode}: {pull.StdErr.Trim()}";
            // A failed pull is fatal only when no local copy exists; otherwise work goes on with
            // the cached image plus a warning.
            if (!before.Present)
                throw new RuntimeKitException(
                    $"imaj yerelde yok ve cekilemedi: {image} ({pullError}). Pull kimligi eksikse makine basina bir kez: " +
                    $"docker login {Registry(image)} -- kurulum: {SetupLoginSection}. Hicbir dosya yazilmadi.");
            warning = $"docker pull basarisiz, tazelik dogrulanamadi; yerel imajla devam ({pullError}). " +
                      $"Kimlik eksikse: {SetupLoginSection}.";
        }

        var after = LocalDigest(image, repository, docker);
        if (!after.Present)
            throw new RuntimeKitException("imaj pull sonrasi yerelde bulunamadi: " + image + ". Hicbir dosya yazilmadi.");
        // A local build has no RepoDigests entry, and a pin needs a registry digest, so such
        // images are rejected.
        if (after.Digest is null)
            throw new RuntimeKitException(
                $"imajin registry digest'i yok: {image} (yerel build ya da registry'siz etiket). sandbox kiti ve pin'i " +
                "registry digest'inden alir; Harbor imajini kullanin (AGENT_RUNTIME_IMAGE env'ini kaldirin). " +
                "Hicbir dosya yazilmadi.");

        return new Result(repository + "@" + after.Digest, after.Digest, before.Digest, warning, sw.Elapsed);
    }

    /// <summary>Yerel imajin bu repository'ye ait registry digest'i (RepoDigests'ten).
    /// Imaj yerelde yoksa Present false; digest yoksa Digest null.</summary>
    private static Local LocalDigest(string image, string repository, DockerCli.Runner docker)
    {
        var inspect = docker.Invoke(["image", "inspect", "--format", "{{json .RepoDigests}}", image]);
        if (inspect.ExitCode != 0) return new Local(false, null);

        string[] repoDigests;
        try
        {
            // Bad or null JSON is treated as having no digests, which ends in the "no registry
            // digest" error and not a crash.
            repoDigests = JsonSerializer.Deserialize<string[]>(inspect.StdOut.Trim()) ?? [];
        }
        catch (JsonException)
        {
            repoDigests = [];
        }

        var prefix = repository + "@";
        // Only a digest for this exact repository is taken, so a digest from another tag or mirror
        // is ignored.
        var match = repoDigests.FirstOrDefault(d => d.StartsWith(prefix, StringComparison.Ordinal));
        return new Local(true, match != null ? match[prefix.Length..] : null);
    }

    public static string Repository(string image)
    {
        // A digest is cut off first; a tag beside it ("app:1.2@sha256:...") goes too.
        var at = image.IndexOf('@');
        if (at >= 0) image = image[..at];
        // A colon counts as a tag only after the last slash; "host:5000/app" keeps its port, while
        // "host:5000/app:1.2" becomes "host:5000/app".
        var colon = image.LastIndexOf(':');
        return colon > image.LastIndexOf('/') ? image[..colon] : image;
    }

    public static string Registry(string image)
    {
        var slash = image.IndexOf('/');
        if (slash < 0) return "docker.io";
        var host = image[..slash];
        // The first part is a registry host only if it has a dot or port or is localhost;
        // "library/ubuntu" resolves to docker.io.
        return host.Contains('.') || host.Contains(':') || host == "localhost" ? host : "docker.io";
    }

    public sealed record Result(string PinnedRef, string Digest, string? PreviousDigest, string? Warning,
        TimeSpan Elapsed)
    {
        /// <summary>
        /// A run that had a pull warning never counts as updated, because freshness could not be
        /// checked.
        /// </summary>
        public bool Updated => Warning is null && PreviousDigest != Digest;
    }

    private sealed record Local(bool Present, string? Digest);
}

public sealed class RuntimeKitException : Exception
{
    public RuntimeKitException(string message) : base(message) { }
}
