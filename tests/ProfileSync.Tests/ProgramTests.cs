/*
 * Checks Program.Main's exit codes: 0 for --help, 3 for no command, an unknown command, or an
 * unknown option.
 */
namespace PriroTec.ProfileSync.Tests;

public class ProgramTests
{
    [Fact]
    public async Task RoutesHelpAndRefusesUnknownCommands()
    {
        Assert.Equal(0, await Program.Main(["--help"]));
        Assert.Equal(3, await Program.Main([]));
        Assert.Equal(3, await Program.Main(["nosuch"]));
        Assert.Equal(3, await Program.Main(["verify", "--nosuch"]));
    }
}
