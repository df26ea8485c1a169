using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using PriroTec.ProfileSync.Catalog;

namespace PriroTec.ProfileSync.Emit;

/// <summary>
/// Values a render-context token resolves to. Curated, literal tokens (<c>projectRoot</c>,
/// <c>projectName</c>) come from the target directory; derived tokens come from
/// <see cref="SkillMapRenderer.BuildTokens"/>.
/// </summary>
public sealed record PlaceholderContext(
    string ProjectRoot,
    string ProjectName,
    IReadOnlyDictionary<string, string>? Derived = null)
{
    public const string ProjectRootToken = "projectRoot";
    public const string ProjectNameToken = "projectName";

    public static PlaceholderContext For(
        string targetDir,
        AgentConfigSnapshot snapshot,
        Resolve.ResolvedProfile profile)
        => new(targetDir, new DirectoryInfo(targetDir).Name,
            Derived: SkillMapRenderer.BuildTokens(snapshot, profile.Role));

    public bool TryGet(string name, out string value)
    {
        // Curated names are checked before Derived, so a derived entry with the same name never
        // overrides them; matching is case-sensitive.
        if (string.Equals(name, ProjectRootToken, StringComparison.Ordinal)) { value = ProjectRoot; return true; }
        if (string.Equals(name, ProjectNameToken, StringComparison.Ordinal)) { value = ProjectName; return true; }
        if (Derived is not null && Derived.TryGetValue(name, out var v)) { value = v; return true; }
        value = string.Empty;
        return false;
    }
}

/// <summary>
/// <c>{{token}}</c> substitution for rendered instruction output.
/// <list type="bullet">
/// <item><description>Only <c>{{name}}</c> with a known curated token or a
/// <see cref="PlaceholderContext.Derived"/> value is replaced — everything else
/// is copied byte-for-byte (template/JSON braces don't collide).</description></item>
/// <item><description><c>\{{name}}</c> yields a literal <c>{{name}}</c> (on-disk escape).</description></item>
/// <item><description>An unresolved token in a known token's shape throws
/// <see cref="ProfileRenderException"/> <c>render.placeholder.unresolved</c>,
/// so raw tokens are never written.</description></item>
/// </list>
/// </summary>
public static partial class Placeholders
{
    public const string UnresolvedCode = "render.placeholder.unresolved";

    /// <summary>
    /// Names must start with a letter or underscore, so "{{ x }}" or "{{1a}}" are not tokens and
    /// pass through unchanged.
    /// </summary>
    [GeneratedRegex(@"(?<esc>\\)?\{\{(?<name>[A-Za-z_][A-Za-z0-9_]*)\}\}")]
    private static partial Regex TokenPattern();

    /// <param name="content">Rendered body (or any text field).</param>
    /// <param name="ctx">Curated token values.</param>
    /// <param name="origin">Shown in the diagnostic (e.g. the core shard name).</param>
    /// <exception cref="ProfileRenderException">An unresolved token in a known token's shape.</exception>
    public static string Resolve(string content, PlaceholderContext ctx, string? origin = null)
    {
        var unresolved = new List<string>();
        // All matches are processed before failing, so the error lists every unresolved name in
        // one pass.
        var resolved = TokenPattern().Replace(content, m =>
        {
            var name = m.Groups["name"].Value;
            if (m.Groups["esc"].Success)
            {
                // Escaped tokens are emitted literally and never looked up, even when a value
                // exists.
                return "{{" + name + "}}"; // single backslash consumed
            }

            if (ctx.TryGet(name, out var value))
            {
                return value;
            }

            unresolved.Add(name);
            // The original text is kept, but the throw below stops any output from being returned.
            return m.Value;
        });

        if (unresolved.Count > 0)
        {
            throw new ProfileRenderException(UnresolvedCode, BuildMessage(unresolved, origin));
        }

        return resolved;
    }

    private static string BuildMessage(IEnumerable<string> unresolved, string? origin)
    {
        // Names are deduplicated, so a token repeated in the text is reported once.
        var names = string.Join(", ", unresolved.Distinct(StringComparer.Ordinal).Select(n => "{{" + n + "}}"));
        var where = string.IsNullOrWhiteSpace(origin) ? "instruction shard" : origin;
        return $"Cozulmemis turev token: {names} (kaynak: {where}). " +
               $"Arac surumu icerigin gerisinde — bu surum (profile-sync {ToolVersion()}) bu token adini tanimiyor, " +
               "emit DURDURULDU (ham token diske yazilmadi). Cozum: dotnet tool update --global PriroTec.ProfileSyncTool. " +
               "Token gercekten literal metinse shard govdesinde \\{{ad}} olarak kacirin.";
    }

    private static string ToolVersion()
        => typeof(Placeholders).Assembly.GetName().Version?.ToString() ?? "surum bilinmiyor";
}

/// <summary>
/// Render-time fail-stop (typed, e.g. unresolved placeholder).
/// </summary>
public sealed class ProfileRenderException : Exception
{
    public ProfileRenderException(string code, string message) : base(message)
        => Code = code;

    public string Code { get; }
}
