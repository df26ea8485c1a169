/*
 * Copies a consumer kit from a locally present Docker image into a hidden directory under a target
 * folder, records its file hashes as a pin in render state, and can later remove it. Write checks
 * its preconditions in order: the target exists, render state is writable, the daemon is reachable
 * and the image is local. It then extracts the kit into a temporary staging folder through a
 * container that is created but never started. The git-ignore check and the diff against the
 * current kit follow, and unless this is a dry run, the kit is swapped in by directory renames and
 * the pin is saved. Remove and EnsureRemovable handle the clean-up side.
 */
using System.Text.Json;

using PriroTec.ProfileSync.Capabilities;

using Spectre.Console;

namespace PriroTec.ProfileSync.Emit;

/// <summary>
/// Tuketici imajin tasidigi kiti ("kit") imajdan hedefe kopyalar:
/// <c>&lt;hedef&gt;\.agent-runtime\</c>. Hedefe yazilan kit dosyalari ve pin'i
/// (render-state) buradan yonetilir.
/// </summary>
public static class RuntimeKitWriter
{
    /// <summary>
    /// The same name is used as the folder on disk, as the Dir field of the state and as the prefix
    /// of every manifest path.
    /// </summary>
    public const string DirName = ".agent-runtime";
    public const string ImageEnv = "AGENT_RUNTIME_IMAGE";
    public const string DefaultImage =
        "registry.sample-host.example/ai-sample-prod/prirotec-agent-runtime:latest";
    /// <summary>Imaj icindeki kit kokunun yolu.</summary>
    public const string ImageKitPath = "/agent-runtime/consumer/";
    /// <summary>
    /// Extract requires this file at the staging root; without it the run fails before anything is
    /// written to the target.
    /// </summary>
    public const string EntryScript = "run-job.sh";

    /// <summary>
    /// For example, KitDir("/repo") gives "/repo/.agent-runtime".
    /// </summary>
    public static string KitDir(string targetDir) => Path.Combine(targetDir, DirName);

    /// <summary>
    /// Removed lists paths relative to the kit that exist in the current kit but not in the new
    /// file list.
    /// </summary>
    public sealed record Outcome(RuntimeKitState Kit, IReadOnlyList<string> Removed);

    /// <summary>
    /// Kiti ceker (on kosullari once kontrol eder), .gitignore guard'indan
    /// gecirir, atomik yerlestirir, render-state'e pin'i kaydeder. Basarisizlikta
    /// mevcut .agent-runtime yerinde birakilir.
    /// </summary>
    public static Outcome Write(
        string targetDir,
        string image,
        FileOutputService fileOutput,
        IAnsiConsole console,
        DockerCli.Runner? docker = null,
        GitIgnoreGuard.GitRunner? git = null)
    {
        // A null runner falls back to DockerCli.Run, while a null git runner is passed on to
        // GitIgnoreGuard as it is.
        docker ??= DockerCli.Run;

        targetDir = Path.GetFullPath(targetDir);
        if (!Directory.Exists(targetDir))
            throw new RuntimeKitException($"hedef dizin yok: {targetDir}");

        try
        {
            // The manifest is checked before any docker call, and InvalidDataException is mapped
            // so callers only see RuntimeKitException.
            RenderState.EnsureWritable(targetDir);
        }
        catch (InvalidDataException ex)
        {
            throw new RuntimeKitException($"render-state manifest okunamadi: {ex.Message}");
        }

        // Later steps use the inspected image ID rather than the tag, so extraction uses exactly
        // the image that was checked.
        var imageId = Preflight(image, docker);

        var kitDir = KitDir(targetDir);
        // Staging lives in the system temp folder under a random name, so any failure before
        // Install leaves the target untouched.
        var staging = Path.Combine(Path.GetTempPath(), "profile-sync-kit-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(staging);
            Extract(imageId, image, staging, docker);

            // Paths use forward slashes and ordinal sorting, which keeps the manifest order stable
            // across platforms.
            var kitFiles = Directory
                .EnumerateFiles(staging, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(staging, f).Replace(Path.DirectorySeparatorChar, '/'))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();

            // This runs before any write and throws if any kit file would not be ignored by git.
            EnsureIgnored(kitDir, kitFiles, git);

            // Each entry is prefixed with DirName and hashed from the staged bytes, and the
            // timestamp has second precision in UTC, for example "2000-01-01T12:00:00Z".
            var state = new RuntimeKitState(
                Dir: DirName,
                Image: image,
                ImageId: imageId,
                OverriddenAt: DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                Files: kitFiles.Select(f => new ManifestFile(
                    DirName + "/" + f,
                    FileOutputService.HashBytes(File.ReadAllBytes(Path.Combine(staging, f))),
                    CanTouchExecBit: true,
                    IsBinary: true)).ToList());

            // The comparison ignores case. For example, an old kit with "a.sh" and "x.txt" and a
            // new list of "A.sh" gives ["x.txt"].
            var removed = (Directory.Exists(kitDir) ? Directory.EnumerateFiles(kitDir, "*", SearchOption.AllDirectories)
                    .Select(f => Path.GetRelativePath(kitDir, f).Replace(Path.DirectorySeparatorChar, '/')).ToList()
                    : new List<string>())
                .Except(kitFiles, StringComparer.OrdinalIgnoreCase)
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();

            // A dry run returns the same outcome but neither installs the kit nor writes the pin.
            if (fileOutput.DryRun)
            {
                console.MarkupLine($"[yellow]DRY-RUN[/] kit yazilmadi: {DirName}/ <- {image.EscapeMarkup()} " +
                                   $"({kitFiles.Count} dosya, {removed.Count} kalkacak)");
                return new Outcome(state, removed);
            }

            // The pin is written only after Install succeeds; if Install throws, render state is
            // left as it was.
            Install(staging, kitDir);
            RenderState.WriteRuntimeKit(targetDir, state, fileOutput);
            return new Outcome(state, removed);
        }
        finally
        {
            // Staging is deleted on every path, including exceptions from Preflight onward.
            TryDelete(staging);
        }
    }

    /// <summary>
    /// <c>kit clean</c>: kiti siler ve varsa pin'i temizler.
    /// </summary>
    public static bool Remove(string targetDir, FileOutputService fileOutput)
    {
        var kitDir = KitDir(targetDir);
        var existed = Directory.Exists(kitDir);
        // This is evaluated before Clean. A pin counts only if render state loads and holds a
        // RuntimeKit entry.
        var pinned = RenderState.TryLoad(targetDir, out _)?.RuntimeKit is not null;
        fileOutput.Clean(kitDir, targetDir);
        if (pinned)
            RenderState.ClearRuntimeKit(targetDir, fileOutput);
        // Returns true if either the directory or the pin was present.
        return existed || pinned;
    }

    /// <summary>
    /// Temizlik oncesi on kontrol: kit varsa render-state manifest'inin yazilabilir
    /// oldugunu dogrular; okunamazsa <see cref="RuntimeKitException"/> atar.
    /// </summary>
    public static void EnsureRemovable(string targetDir)
    {
        // With no kit directory nothing is checked, even if a pin is recorded.
        if (!Directory.Exists(KitDir(targetDir))) return; // silinecek kit yok
        try
        {
            RenderState.EnsureWritable(targetDir);
        }
        catch (InvalidDataException ex)
        {
            throw new RuntimeKitException($"render-state manifest okunamadi: {ex.Message}");
        }
    }

    // --- on kosullar (hedefe dokunmaz) ---

    private static string Preflight(string image, DockerCli.Runner docker)
    {
        EnsureDaemon(docker);
        var inspect = docker(["image", "inspect", "--format", "{{.Id}}", image]);
        // An exit code of 0 with empty output is still treated as a missing image.
        var imageId = inspect.StdOut.Trim();
        if (inspect.ExitCode != 0 || imageId.Length == 0)
        {
            throw new RuntimeKitException(
                $"imaj yerelde yok: {image} (docker: {inspect.StdErr.Trim()}). " +
                $"profile-sync imaj cekmez; once: docker pull {image}");
        }

        return imageId;
    }

    /// <summary>
    /// Docker daemon erisim on kosulu: yoksa anlasilir bir mesajla durur.
    /// </summary>
    public static void EnsureDaemon(DockerCli.Runner docker)
    {
        DockerCli.Result ping;
        try
        {
            // The format asks for a server field, so the call depends on reaching the daemon and
            // not just on the client.
            ping = docker(["version", "--format", "{{.Server.Version}}"]);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Failing to start the process at all, for example when docker is not on PATH, is
            // reported separately from an unreachable daemon.
            throw new RuntimeKitException($"docker calistirilamadi ({ex.Message}). " +
                                          "On kosul: Docker kurulu ve 'docker' PATH'te.");
        }

        if (ping.ExitCode != 0)
        {
            throw new RuntimeKitException(
                $"Docker daemon'una ulasilamiyor (docker version exit {ping.ExitCode}: {ping.StdErr.Trim()}). " +
                "Docker'i baslatin.");
        }
    }

    /// <summary>
    /// Imajdan kiti soguk cikarir: konteyner OLUSTURULUR (baslatilmaz),
    /// kit kopyalanir, konteyner silinir.
    /// </summary>
    private static void Extract(string imageId, string image, string staging, DockerCli.Runner docker)
    {
        // The container is only created, so no entrypoint in the image ever runs.
        var create = docker(["create", imageId]);
        var cid = create.StdOut.Trim();
        if (create.ExitCode != 0 || cid.Length == 0)
            throw new RuntimeKitException($"imajdan container olusturulamadi: {image} (docker create exit {create.ExitCode}: {create.StdErr.Trim()})");

        try
        {
            var cp = docker(["cp", cid + ":" + ImageKitPath + ".", staging]);
            if (cp.ExitCode != 0)
            {
                throw new RuntimeKitException(
                    $"imajda {ImageKitPath} kopyalanamadi: {image} (docker cp exit {cp.ExitCode}: {cp.StdErr.Trim()}). " +
                    "Imaj tuketici kitini tasimiyor olabilir (kiti tasimayan eski bir yayin); " +
                    "kiti tasiyan imaji cekin ya da --image ile verin.");
            }
        }
        finally
        {
            // Removal errors are swallowed so they cannot hide the cp error being thrown.
            try { docker(["rm", "-f", cid]); } catch { }
        }

        // This check happens after the container is gone and uses only staged files.
        if (!File.Exists(Path.Combine(staging, EntryScript)))
        {
            throw new RuntimeKitException(
                $"imajdaki kit eksik: {ImageKitPath}{EntryScript} yok ({image}). Hedefe hicbir sey yazilmadi.");
        }
    }

    private static void EnsureIgnored(string kitDir, IReadOnlyList<string> files, GitIgnoreGuard.GitRunner? git)
    {
        // Kit-relative paths are mapped to where they will land under kitDir, so git is asked
        // about the future locations.
        var problems = GitIgnoreGuard.FindProblems(files.Select(f =>
            Path.Combine(kitDir, f.Replace('/', Path.DirectorySeparatorChar))), git);
        if (problems.Count == 0) return;

        var wt = problems[0].WorkTree;
        // For example, worktree "/repo" and kitDir "/repo/sub/.agent-runtime" suggest the line
        // "/sub/.agent-runtime/".
        var rel = Path.GetRelativePath(wt, kitDir).Replace('\\', '/');
        // .gitignore'a yazilmaz; kullaniciya eklenecek satir gosterilir.
        throw new RuntimeKitException(
            $"agent-runtime kiti git'te ignore edilmiyor; HICBIR dosya yazilmadi. Eklenecek ignore satiri " +
            $"({Path.Combine(wt, ".gitignore")}): /{rel}/ -- .gitignore'a dokunulmaz.{Environment.NewLine}" +
            string.Join(Environment.NewLine, problems.Select(p => "  - " + p.Message)));
    }

    // --- atomik yerlestirme ---

    /// <summary>
    /// Staging -> <c>.agent-runtime.new-&lt;h&gt;</c> kopyala + exec bit,
    /// onceki kiti <c>.agent-runtime.old-&lt;h&gt;</c>'e al, yeni'yi yerlestir, eski'yi
    /// sil; tasima basarisizsa eski geri alinir.
    /// </summary>
    private static void Install(string staging, string kitDir)
    {
        // The 8 hex characters form one suffix shared by the new and old sibling folders of this
        // run.
        var h = Guid.NewGuid().ToString("N")[..8];
        var incoming = kitDir + ".new-" + h;
        var swap = kitDir + ".old-" + h;

        try
        {
            // The copy goes to a sibling of kitDir in the same parent, so the later moves are
            // renames within one directory.
            CopyTree(staging, incoming);
            MarkExecutable(incoming);

            // The old kit is moved aside first and the new one renamed in second, so kitDir is
            // missing only between these two moves.
            if (Directory.Exists(kitDir))
                Directory.Move(kitDir, swap);
            Directory.Move(incoming, kitDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Geri alma: <.agent-runtime> yoksa ve <.old> varsa eski kiti geri getir.
            if (!Directory.Exists(kitDir) && Directory.Exists(swap))
                Directory.Move(swap, kitDir);
            // The half-built incoming copy is dropped before the error is reported.
            TryDelete(incoming);
            throw new RuntimeKitException($"kit yerlestirilemedi ({ex.Message}); onceki kit yerinde birakildi.");
        }

        // The old kit is deleted only after a successful swap, and a failed delete is ignored.
        TryDelete(swap);
    }

    private static void CopyTree(string source, string destination)
    {
        // Subdirectories are created before copying, and destination is created explicitly for a
        // source with no subfolders.
        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, dir)));
        Directory.CreateDirectory(destination);
        // File.Copy does not overwrite, which fits because destination is new for each run.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)));
    }

    /// <summary>Windows disinda .sh dosyalarina exec bit verir.</summary>
    public static void MarkExecutable(string dir)
    {
        if (OperatingSystem.IsWindows())
            return;
        foreach (var script in Directory.EnumerateFiles(dir, "*.sh", SearchOption.AllDirectories))
        {
            // Execute bits for user, group and other are added, and existing mode bits are kept.
            File.SetUnixFileMode(script, File.GetUnixFileMode(script) |
                UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        }
    }

    private static void TryDelete(string dir)
    {
        // A failed delete of a temp or old folder never fails the operation.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* temizlik best-effort */ }
    }
}
