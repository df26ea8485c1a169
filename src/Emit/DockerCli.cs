using System.Diagnostics;

namespace PriroTec.ProfileSync.Emit;

/// <summary>
/// <c>docker</c> komutlarini calistirir (<see cref="LocalComposeEmitter"/> uretim tarafi).
/// <para>
/// Neden bir seam: <c>docker compose pull/restart</c> gercek fiziksel side effect
/// (calisan konteynerlerin imajini degistirir / yeniden baglar). <see cref="Runner"/> ile
/// gercek docker daemon'una baglanmadan yerine baska bir calistirici verilebilir.
/// </para>
/// </summary>
public static class DockerCli
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);

    public sealed record Result(int ExitCode, string StdOut, string StdErr);

    public delegate Result Runner(IReadOnlyList<string> args);

    /* `docker pull` uzun surebilir (katmanlar iner ve acilir); bu yuzden ayri, daha uzun bir zaman asimi. */
    private static readonly TimeSpan PullTimeout = TimeSpan.FromMinutes(30);

    /* args[0] — subcommand (pull/info/...); <see cref="Timeout"/>/<see cref="PullTimeout"/> zaman asimi icin. */
    public static Result Run(IReadOnlyList<string> args)
    {
        // Only a "pull" subcommand gets the 30-minute limit; an empty argument list or any other
        // subcommand gets 120 seconds.
        var timeout = args.Count > 0 && args[0] == "pull" ? PullTimeout : Timeout;
        var psi = new ProcessStartInfo("docker")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args)
        {
            // ArgumentList passes each element as its own argument, so values containing spaces or
            // quotes need no manual escaping.
            psi.ArgumentList.Add(arg);
        }
        using var proc = Process.Start(psi)
                         ?? throw new InvalidOperationException("docker sureci baslatilamadi");
        // Both streams are drained before waiting; if a redirected pipe filled up unread, docker
        // would block and the wait would run out.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();
        var stderrTask = proc.StandardError.ReadToEndAsync();
        if (!proc.WaitForExit(timeout))
        {
            // Kill can throw if the process exited between the timeout and this call; that case is
            // ignored.
            try { proc.Kill(entireProcessTree: true); } catch { /* zaten bittiyse */ }
            // A timeout is reported as exit code -1 with a message in StdErr, not as an exception.
            return new Result(-1, "", $"docker {timeout.TotalSeconds:0} sn icinde bitmedi");
        }
        return new Result(proc.ExitCode, stdoutTask.GetAwaiter().GetResult(), stderrTask.GetAwaiter().GetResult());
    }
}
