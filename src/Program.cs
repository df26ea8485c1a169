/*
 * Dispatches the first argument, case-insensitively, to a subcommand and passes it the remaining
 * arguments. The help flags print usage and return 0; a missing or unknown command prints an error
 * to stderr plus usage and returns 3.
 */
using PriroTec.ProfileSync.Headless;
using PriroTec.ProfileSync.Publishing;

namespace PriroTec.ProfileSync;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // The range drops the command name, leaving only its arguments.
        var rest = args.Length > 0 ? args[1..] : [];
        switch (args.Length > 0 ? args[0].ToLowerInvariant() : null)
        {
            case "prepare": return HeadlessMode.Prepare(rest);
            case "mcp": return McpCommand.Run(rest);
            case "runtime-kit": return RuntimeKitCommand.Run(rest);
            case "publish": return await PublishCommand.RunAsync(rest);
            case "verify": return HeadlessMode.Verify(rest);
            // Help is recognised only as the first argument; later, it goes to the subcommand.
            case "--help" or "-h":
                Usage();
                return 0;
            default:
                Console.Error.WriteLine(args.Length == 0
                    ? "HATA (kullanim): komut eksik."
                    : "HATA (kullanim): bilinmeyen komut: " + args[0]);
                Usage();
                // 3 is the usage-error code listed in Usage.
                return 3;
        }
    }

    private static void Usage()
    {
        Console.WriteLine("profile-sync <komut> [--help]");
        Console.WriteLine();
        Console.WriteLine("  prepare       katalog profilini (talimat + skill) editor dosyalarina render eder");
        Console.WriteLine("  mcp           MCP girisleri: mcp api | mcp conductor coordinator|lane | mcp desktop-path");
        Console.WriteLine("  runtime-kit   agent-runtime kitini yerel imajdan .agent-runtime/'a yazar");
        Console.WriteLine("  publish       agent-config/ agacini kataloga yayinlar");
        Console.WriteLine("  verify        hedefi render state'e (ve --remote ile kataloga) karsi denetler");
        Console.WriteLine();
        Console.WriteLine("Exit: 0 ok · 1 calisma hatasi · 3 kullanim hatasi.");
    }
}
