/*
 * Writes the role prompt and skills under .local-compose and, only when a file changed in a real
 * run, runs docker compose pull then restart with that folder as project directory. The docker
 * runner can be injected and defaults to DockerCli.Run.
 */
using System.ComponentModel;
using PriroTec.ProfileSync.Resolve;
using Spectre.Console;

namespace PriroTec.ProfileSync.Emit;

/// <summary>
/// Local compose stack: the prompt and skills under <c>.local-compose/</c>; when they changed, the
/// stack is pulled and restarted through <see cref="DockerCli"/>.
/// </summary>
public static class LocalComposeEmitter
{
    public const string DirName = ".local-compose";

    public static void Emit(string targetDir, string roleName, string monolithic, IReadOnlyList<ResolvedSkill> skills,
        FileOutputService fileOutput, IAnsiConsole console, DockerCli.Runner? docker = null)
    {
        console.MarkupLine("[cyan]local-compose hedefi:[/]");
        var dir = Path.Combine(Path.GetFullPath(targetDir), DirName);
        var changed = fileOutput.WriteIfChanged(Path.Combine(dir, roleName + ".md"), monolithic, targetDir);
        // The non-short-circuiting |= always writes the skills, even after the prompt already
        // changed.
        changed |= SkillEmitter.EmitTo(Path.Combine(dir, "skills"), skills, fileOutput, targetDir);
        if (!changed)
        {
            console.MarkupLine("  [dim]degisiklik yok; docker compose cagrilmadi.[/]");
            return;
        }
        // A dry run still reports differing content as changed, so it stops here without calling
        // docker.
        if (fileOutput.DryRun) return;

        docker ??= DockerCli.Run;
        // Restart runs only after pull succeeded. Any failing step ends with a warning, and the
        // written files stay.
        foreach (var step in new[] { "pull", "restart" })
        {
            DockerCli.Result result;
            try
            {
                // Both exception types end the refresh with a warning instead of propagating.
                result = docker(["compose", "--project-directory", dir, step]);
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                console.MarkupLine($"[yellow]UYARI:[/] docker calistirilamadi ({ex.Message.EscapeMarkup()}); dosyalar yazildi, stack yenilenmedi.");
                return;
            }
            if (result.ExitCode != 0)
            {
                console.MarkupLine($"[yellow]UYARI:[/] docker compose {step} exit {result.ExitCode}: {result.StdErr.Trim().EscapeMarkup()}; dosyalar yazildi.");
                return;
            }
        }
        console.MarkupLine("  [green]docker compose pull + restart[/] " + DirName);
    }
}
