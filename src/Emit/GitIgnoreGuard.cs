using System.ComponentModel;
using System.Diagnostics;

namespace PriroTec.ProfileSync.Emit;

// Uretilen dosyalarin git tarafindan ignore edildigini `git check-ignore -q -- <goreli>` ile dogrular;
// ignore edilmeyen ya da durumu dogrulanamayan yollar problem olarak doner.
public static class GitIgnoreGuard
{
    // Bir git cagrisinin sonucu.
    public sealed record GitResult(int ExitCode, string StdErr);

    /// <summary>
    /// Injectable so tests can replace the real git process; it must return git's exit code and
    /// stderr.
    /// </summary>
    public delegate GitResult GitRunner(string workDir, IReadOnlyList<string> args);

    // Tek bir git cagrisi icin ust zaman siniri.
    private static readonly TimeSpan GitTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// One path that is not ignored or whose status could not be verified, with the hint text shown
    /// to the user.
    /// </summary>
    public sealed record Problem(string Path, string WorkTree, string RelativePath, string Message);

    // Verilen yollarin ignore durumunu denetler.
    // `check-ignore` exit 0 = ignore ediliyor, 1 = ignore edilmiyor, digerleri = dogrulanamadi.
    public static IReadOnlyList<Problem> FindProblems(
        IEnumerable<string> paths, GitRunner? git = null)
    {
        git ??= RunGit;
        var problems = new List<Problem>();
        // Paths are made absolute and de-duplicated case-insensitively, so the same file passed
        // twice in different forms is checked only once.
        foreach (var path in paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var workTree = FindWorkTreeRoot(path);
            if (workTree is null)
                continue; // git calisma agaci degil; denetlenecek ignore yok.
            // git expects forward slashes in pathspecs, so Windows separators are converted before
            // the path is passed.
            var relative = Path.GetRelativePath(workTree, path).Replace('\\', '/');
            GitResult result;
            try
            {
                // `--` yolun secenek olarak yorumlanmasini onler.
                result = git(workTree, ["check-ignore", "-q", "--", relative]);
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                // A git that cannot start is mapped to exit -1, so the path lands in the "could
                // not verify" branch instead of aborting the whole check.
                result = new GitResult(-1, $"git calistirilamadi: {ex.Message}");
            }

            switch (result.ExitCode)
            {
                case 0: break;
                case 1:
                    // Exit 1 covers both a missing ignore rule and a tracked file, so the message
                    // suggests the ignore line and also the untracked-removal command.
                    problems.Add(new Problem(path, workTree, relative,
                        $"{path}: git'te ignore edilmiyor ya da izleniyor. Eklenecek ignore satiri " +
                        $"({Path.Combine(workTree, ".gitignore")}): /{relative} -- dosya izleniyorsa ayrica: " +
                        $"git rm --cached -- {relative}"));
                    break;
                default:
                    problems.Add(new Problem(path, workTree, relative,
                        $"{path}: ignore durumu dogrulanamadi (git exit {result.ExitCode}: " +
                        $"{result.StdErr.Trim()}). Dogrulanamayan hedefe yazilmaz."));
                    break;
            }
        }
        return problems;
    }

    // `.git` dizini ya da dosyasi iceren en yakin ust dizin; bulunmazsa null.
    public static string? FindWorkTreeRoot(string path)
    {
        // Starts from the parent directory, so a path that is itself a work tree root is not
        // matched; `.git` may be a file for worktrees and submodules.
        for (var dir = Path.GetDirectoryName(Path.GetFullPath(path)); dir is not null; dir = Path.GetDirectoryName(dir))
            if (Path.Exists(Path.Combine(dir, ".git")))
                return dir;
        return null;
    }

    // git'i argumanlari tek tek gecirerek calistirir; zaman asiminda sureci sonlandirir.
    private static GitResult RunGit(string workDir, IReadOnlyList<string> args)
    {
        var startInfo = new ProcessStartInfo("git")
        {
            WorkingDirectory = workDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("git sureci baslatilamadi");
        // Both streams are drained asynchronously so a full pipe buffer cannot block git before
        // WaitForExit returns.
        var stderr = process.StandardError.ReadToEndAsync();
        _ = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(GitTimeout))
        {
            // Kill failures are ignored because the process may already have exited between the
            // timeout and the kill.
            try { process.Kill(entireProcessTree: true); } catch { }
            return new GitResult(-1, $"git {GitTimeout.TotalSeconds:0} sn icinde bitmedi");
        }
        return new GitResult(process.ExitCode, stderr.GetAwaiter().GetResult());
    }
}
