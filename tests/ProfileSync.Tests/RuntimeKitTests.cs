/*
 * Tests the runtime kit install through RuntimeKitCommand.Execute and through McpCommand.RunApi
 * with the sandbox surface, passing FakeDocker.Run as the docker delegate. ImageWith writes files
 * under agent-runtime/consumer in a temp folder that serves as the image contents, and the fake's
 * "cp" copies them into the destination the command gives. The tests follow the installed files,
 * the kit record in render state, the pinned image in .agent-runtime.json, and the results when
 * the image is missing, cannot be pulled, or holds no run-job.sh.
 */
using System.Text.Json.Nodes;
using PriroTec.ProfileSync.Emit;
using PriroTec.ProfileSync.Headless;

namespace PriroTec.ProfileSync.Tests;

public class RuntimeKitTests
{
    /// <summary>
    /// A tag reference; the pin the tests expect is the bare repository plus digest, without the
    /// tag.
    /// </summary>
    private const string Image = "reg.example/team/runtime:latest";
    private const string Repo = "reg.example/team/runtime";

    /// <summary>A docker of the test's own: one image folder, pullable or not, local or not.</summary>
    private sealed class FakeDocker(string imageRoot)
    {
        /// <summary>
        /// Local decides whether "image" subcommands succeed, and a successful pull sets it to
        /// true.
        /// </summary>
        public bool Local, Pullable = true;
        /// <summary>
        /// The digest returned in the repository-digest answer, and so the value that ends up in
        /// the pin.
        /// </summary>
        public string Digest = "sha256:aaa";
        public List<string> Calls { get; } = [];

        public DockerCli.Result Run(IReadOnlyList<string> args)
        {
            Calls.Add(string.Join(' ', args));
            switch (args[0])
            {
                case "version": return Ok("27");
                case "pull" when Pullable: Local = true; return Ok("pulled");
                case "pull": return new DockerCli.Result(1, "", "unauthorized");
                case "image" when !Local: return new DockerCli.Result(1, "", "No such image");
                // The fake reads the format string at args[3]: "{{.Id}}" gets the image id, and
                // anything else gets a JSON list with one repository digest.
                case "image": return Ok(args[3] == "{{.Id}}" ? "sha256:id1" : $"[\"{Repo}@{Digest}\"]");
                case "create": return Ok("cid");
                case "cp":
                    // Copies every file in the image's consumer folder into args[2]; File.Copy
                    // throws if a file of that name is already there.
                    foreach (var file in Directory.EnumerateFiles(Path.Combine(imageRoot, "agent-runtime/consumer")))
                        File.Copy(file, Path.Combine(args[2], Path.GetFileName(file)));
                    return Ok("");
                default: return Ok("");
            }
        }

        /// <summary>
        /// Stdout ends in a newline, as real command output does.
        /// </summary>
        private static DockerCli.Result Ok(string stdout) => new(0, stdout + "\n", "");
    }

    private static (TempDir Image, FakeDocker Docker) ImageWith(params string[] files)
    {
        var image = new TempDir();
        foreach (var file in files) image.Write("agent-runtime/consumer/" + file, "#!/bin/bash\necho " + file + "\n");
        // Images start as present locally; tests that need a pull set Local to false.
        return (image, new FakeDocker(image.Path) { Local = true });
    }

    [Fact]
    public void KitIsInstalledRecordedAndLosesFilesTheNewKitLacks()
    {
        using var target = new TempDir();
        var (image, docker) = ImageWith("run-job.sh", "old.sh");
        using (image)
        {
            // Two files written as raw bytes, so the kit holds four files: run-job.sh, old.sh,
            // tool.bin and bom.txt.
            File.WriteAllBytes(image.File("agent-runtime/consumer/tool.bin"), [0xff, 0xfe, 0x00, 0x01]);
            File.WriteAllBytes(image.File("agent-runtime/consumer/bom.txt"), [0xef, 0xbb, 0xbf, (byte)'a']);
            Assert.Equal(0, RuntimeKitCommand.Execute(new RuntimeKitOptions(target.Path, Image, false), new TestConsole().Console, docker.Run));
            // The installed run-job.sh must have the user-execute mode bit set.
            Assert.True(File.GetUnixFileMode(target.File(".agent-runtime/run-job.sh")).HasFlag(UnixFileMode.UserExecute));
            var kit = RenderState.TryLoad(target.Path, out _)!.RuntimeKit!;
            // ImageId comes from the fake's "{{.Id}}" answer, and the count covers all four copied
            // files.
            Assert.Equal(("sha256:id1", 4), (kit.ImageId, kit.Files.Count));

            // Kit files are hashed as bytes: a fresh kit verifies clean, a changed byte is found.
            int Verify(StringWriter stdout) => HeadlessMode.Verify(["--target-dir", target.Path], target.Path, _ => null, null, stdout, new StringWriter());
            Assert.Equal(0, Verify(new StringWriter()));
            // Changing one byte of tool.bin makes Verify return 1 with a single "modified"
            // finding.
            File.WriteAllBytes(target.File(".agent-runtime/tool.bin"), [0xff, 0xfe, 0x00, 0x02]);
            var findings = new StringWriter();
            Assert.Equal(1, Verify(findings));
            Assert.Equal("modified .agent-runtime/tool.bin\nverify: 1 bulgu.\n", findings.ToString());

            // Once old.sh is removed from the image, a rerun deletes the target's copy, reports it
            // as STALE and records three files.
            File.Delete(image.File("agent-runtime/consumer/old.sh"));
            var console = new TestConsole();
            Assert.Equal(0, RuntimeKitCommand.Execute(new RuntimeKitOptions(target.Path, Image, false), console.Console, docker.Run));
            Assert.False(File.Exists(target.File(".agent-runtime/old.sh")));
            Assert.Contains("STALE kaldirildi .agent-runtime/old.sh", console.Output);
            Assert.Equal(3, RenderState.TryLoad(target.Path, out _)!.RuntimeKit!.Files.Count);
        }
    }

    [Fact]
    public void KitWithoutEntryScriptOrImageIsRefusedWithTargetUntouched()
    {
        using var target = new TempDir();
        var (image, docker) = ImageWith("USAGE.md");
        using (image)
        {
            // An image holding only USAGE.md is refused with exit 1.
            Assert.Equal(1, RuntimeKitCommand.Execute(new RuntimeKitOptions(target.Path, Image, false), new TestConsole().Console, docker.Run));
            docker.Local = false;
            // The second refusal, with the image not local, also leaves the target empty.
            Assert.Equal(1, RuntimeKitCommand.Execute(new RuntimeKitOptions(target.Path, Image, false), new TestConsole().Console, docker.Run));
            Assert.Empty(Directory.EnumerateFileSystemEntries(target.Path));
        }
    }

    [Fact]
    public void SandboxPullsInstallsAndPinsThenPlainApiRemovesKitAndPin()
    {
        using var target = new TempDir();
        var (image, docker) = ImageWith("run-job.sh");
        using (image)
        {
            // Not local, so the sandbox run must pull; the recorded call is "pull " plus the tag.
            docker.Local = false;
            var sandbox = new McpApiOptions("http://api", "TOK", ["claude-code"], target.Path, false, McpSurface.Sandbox, Image);
            Assert.Equal(0, McpCommand.RunApi(sandbox, new TestConsole().Console, docker: docker.Run));
            Assert.Contains("pull " + Image, docker.Calls);
            // The pin is the repository plus the digest from the fake's answer, not the tag.
            Assert.Equal($"{Repo}@sha256:aaa", (string?)JsonNode.Parse(target.Read(".agent-runtime.json"))!["image"]);
            Assert.True(File.Exists(target.File(".agent-runtime/run-job.sh")));
            // A tag beside the digest: the pin is still the repository's digest.
            Assert.Equal(0, McpCommand.RunApi(sandbox with { RuntimeImage = Repo + ":latest@sha256:aaa" }, new TestConsole().Console, docker: docker.Run));
            Assert.Equal($"{Repo}@sha256:aaa", (string?)JsonNode.Parse(target.Read(".agent-runtime.json"))!["image"]);

            // Options without a surface or runtime image: the rerun drops the "image" key and
            // deletes the kit folder.
            var plain = new McpApiOptions("http://api", "TOK", ["claude-code"], target.Path, false);
            Assert.Equal(0, McpCommand.RunApi(plain, new TestConsole().Console, docker: docker.Run));
            Assert.Null(JsonNode.Parse(target.Read(".agent-runtime.json"))!["image"]);
            Assert.False(Directory.Exists(target.File(".agent-runtime")));
        }
    }

    [Fact]
    public void PullFailureStopsSandboxWithoutLocalImageAndWarnsWithOne()
    {
        using var target = new TempDir();
        var (image, docker) = ImageWith("run-job.sh");
        using (image)
        {
            // Neither local nor pullable: sandbox alone returns 1 and writes nothing.
            docker.Local = false;
            docker.Pullable = false;
            var sandbox = new McpApiOptions("http://api", "TOK", ["claude-code"], target.Path, false, McpSurface.Sandbox, Image);
            Assert.Equal(1, McpCommand.RunApi(sandbox, new TestConsole().Console, docker: docker.Run));
            Assert.Empty(Directory.EnumerateFileSystemEntries(target.Path));

            // With both surfaces, the MCP config is still written and the run returns 0; the
            // sandbox part is only warned about, and no kit folder appears.
            var both = sandbox with { Surface = McpSurface.Mcp | McpSurface.Sandbox };
            var console = new TestConsole();
            Assert.Equal(0, McpCommand.RunApi(both, console.Console, docker: docker.Run));
            Assert.Contains("sandbox kurulamadi", console.Output);
            Assert.True(File.Exists(target.File(".mcp.json")));
            Assert.False(Directory.Exists(target.File(".agent-runtime")));

            // Local but still not pullable: the kit installs from the local image, and the output
            // warns with "dogrulanamadi".
            docker.Local = true;
            console = new TestConsole();
            Assert.Equal(0, McpCommand.RunApi(sandbox, console.Console, docker: docker.Run));
            Assert.Contains("dogrulanamadi", console.Output);
            Assert.True(File.Exists(target.File(".agent-runtime/run-job.sh")));
        }
    }
}
