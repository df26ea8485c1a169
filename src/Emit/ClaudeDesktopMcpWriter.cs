/*
 * Builds Claude Desktop MCP server entries that start mcp-remote through npx, finds the platform's
 * Desktop config file, and merges the entries into it. BuildApiServers and BuildConductorServer
 * both shape each entry through Entry and return a name-to-entry object. Write takes that object
 * and uses Locate when no path is given. It merges the object into the existing text with
 * McpServersMerge.Merge and writes only when the text changed and the run is not a dry run,
 * rotating backups first. ToJson turns a Locate result into a one-line JSON report.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PriroTec.ProfileSync.Catalog;
using Spectre.Console;

namespace PriroTec.ProfileSync.Emit;

/// <summary>
/// Claude Desktop's global config. Desktop starts MCP servers as commands, so each entry runs
/// <c>npx -y mcp-remote &lt;url&gt; --header Name:${ENV}</c> with the header value in its env block.
/// </summary>
public static class ClaudeDesktopMcpWriter
{
    public sealed record Location(string? Platform, string? Path, bool Exists, string? Reason);

    public static JsonObject BuildApiServers(string apiBase, CatalogAuth auth)
    {
        var servers = new JsonObject();
        foreach (var name in McpConfigGenerator.ApiServerNames)
            servers[name] = Entry(McpConfigGenerator.ApiServerUrl(apiBase, name), ("Authorization", "Bearer " + auth.Token));
        return servers;
    }

    /// <summary>
    /// A PAT wins: with both a PAT and a role only Authorization is sent; a role alone sends
    /// X-Conductor-Role; with neither the entry has no header and no env block. Unlike the file
    /// editors' entry, no X-Client header is added.
    /// </summary>
    public static JsonObject BuildConductorServer(string url, string? actorRole, string? pat = null) =>
        new()
        {
            ["conductor"] = pat is not null ? Entry(url, ("Authorization", "Bearer " + pat))
                : actorRole is not null ? Entry(url, ("X-Conductor-Role", actorRole))
                : Entry(url),
        };

    private static JsonObject Entry(string url, params (string Name, string Value)[] headers)
    {
        var args = new JsonArray("-y", "mcp-remote", url);
        var env = new JsonObject();
        foreach (var (name, value) in headers)
        {
            // The header name becomes the env variable name, e.g. "X-Conductor-Role" ->
            // "X_CONDUCTOR_ROLE", "Authorization" -> "AUTHORIZATION".
            var variable = name.ToUpperInvariant().Replace('-', '_');
            args.Add("--header");
            // The args carry only the placeholder, e.g. "Authorization:${AUTHORIZATION}"; the real
            // value goes into the env block on the next line.
            args.Add($"{name}:${{{variable}}}");
            env[variable] = value;
        }
        var entry = new JsonObject { ["command"] = "npx", ["args"] = args };
        // With no headers the env key is left out entirely rather than written as an empty object.
        if (env.Count > 0) entry["env"] = env;
        return entry;
    }

    /// <summary>
    /// Windows uses %APPDATA%/Claude, macOS $HOME/Library/Application Support/Claude, Linux
    /// $HOME/.config/Claude. A path is returned even when the file does not exist yet, so Write can
    /// create it.
    /// </summary>
    public static Location Locate()
    {
        const string file = "claude_desktop_config.json";
        var (platform, variable, parts) =
            OperatingSystem.IsWindows() ? ("windows", "APPDATA", new[] { "Claude" })
            : OperatingSystem.IsMacOS() ? ("macos", "HOME", new[] { "Library", "Application Support", "Claude" })
            : OperatingSystem.IsLinux() ? ("linux", "HOME", new[] { ".config", "Claude" })
            : ((string?)null, (string?)null, Array.Empty<string>());
        // On any other OS every field is null except the reason.
        if (platform is null || variable is null)
            return new Location(null, null, false, "desteklenmeyen isletim sistemi");
        var root = Environment.GetEnvironmentVariable(variable);
        // An unset or whitespace-only variable gives a known platform but no path.
        if (string.IsNullOrWhiteSpace(root))
            return new Location(platform, null, false, $"ortam degiskeni {variable} tanimli degil");
        // The collection expression spreads the sub-folders between the root and the file name.
        var path = System.IO.Path.Combine([root, .. parts, file]);
        return new Location(platform, path, File.Exists(path), null);
    }

    /// <summary>
    /// Null fields are written as JSON null; relaxed escaping leaves non-ASCII text in the reason
    /// unescaped.
    /// </summary>
    public static string ToJson(Location location) => new JsonObject
    {
        ["platform"] = location.Platform,
        ["path"] = location.Path,
        ["exists"] = location.Exists,
        ["reason"] = location.Reason,
    }.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>
    /// Merges the servers into <c>mcpServers</c>; the old file is kept as .bak.1 (.bak.1 -> .bak.2 ->
    /// .bak.3) before a real write. False when no config path is known.
    /// </summary>
    public static bool Write(JsonObject servers, bool dryRun, IAnsiConsole console, string? configPath = null)
    {
        // An explicit configPath skips Locate. Otherwise a failed Locate prints its reason and
        // returns false, the only false result.
        if (configPath is null)
        {
            var location = Locate();
            if (location.Path is null)
            {
                console.MarkupLine("[red]HATA:[/] Claude Desktop config yolu bulunamadi: " + (location.Reason ?? "").EscapeMarkup());
                return false;
            }
            configPath = location.Path;
        }

        // A missing file is passed to Merge as null.
        var existing = File.Exists(configPath) ? File.ReadAllText(configPath, Encoding.UTF8) : null;
        string merged;
        try
        {
            merged = McpServersMerge.Merge(existing, servers);
        }
        catch (McpConfigException ex)
        {
            // The merge error is rethrown with the config path prefixed so the message names the
            // file.
            throw new McpConfigException($"{configPath}: {ex.Message}");
        }

        // Identical text means no write and no backup rotation, and the call still counts as
        // success.
        if (merged == existing)
        {
            console.MarkupLine("[dim]degismedi[/] " + configPath.EscapeMarkup());
            return true;
        }
        if (dryRun)
        {
            console.MarkupLine("[yellow]DRY-RUN[/] yazilacakti: " + configPath.EscapeMarkup());
            return true;
        }

        if (existing is not null)
        {
            // Rotation runs from the highest number down: .bak.2 -> .bak.3, then .bak.1 -> .bak.2,
            // then the current file -> .bak.1. No backup is overwritten before it moves, and at
            // most three are kept.
            for (var i = 2; i >= 1; i--)
                if (File.Exists($"{configPath}.bak.{i}")) File.Move($"{configPath}.bak.{i}", $"{configPath}.bak.{i + 1}", overwrite: true);
            File.Copy(configPath, configPath + ".bak.1", overwrite: true);
        }
        // Creates the Claude folder on a first write.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(configPath)!);
        // Writes UTF-8 without a BOM directly to the target, with no temp file.
        File.WriteAllText(configPath, merged, new UTF8Encoding(false));
        console.MarkupLine("[green]yazildi[/] " + configPath.EscapeMarkup() + (existing is not null ? " (yedek: .bak.1)" : ""));
        return true;
    }
}
