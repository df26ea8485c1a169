/*
 * Parses the publish command line into PublishOptions. PrepareArgs.Tokenize splits args using the
 * two value flags and six boolean flags and collects errors, and any error returns a result with
 * null options. Otherwise both values pass through PrepareArgs.Norm, and each boolean is true only
 * when its flag appeared.
 */
using PriroTec.ProfileSync.Headless;

namespace PriroTec.ProfileSync.Publishing;

public sealed record PublishOptions(
    string? AgentConfigDir,
    string? ApiBase,
    bool DryRun,
    bool NoPrune,
    bool SkipProfiles,
    bool SkipSkills,
    bool SkipTemplates,
    bool SkipTags);

public sealed record PublishParseResult(PublishOptions? Options, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Parse returns null options exactly when errors exist, so either condition alone marks the
    /// result invalid.
    /// </summary>
    public bool IsValid => Options is not null && Errors.Count == 0;
}

/// <summary>
/// `publish` flag parser'i (saf).
/// Bilinmeyen flag/deger → hata + exit 3; serializer bagimliligi YOK.
/// </summary>
public static class PublishArgs
{
    private static readonly string[] ValueFlags = { "--agent-config", "--api-base" };

    private static readonly string[] BoolFlags =
    {
        "--dry-run", "--no-prune", "--skip-profiles", "--skip-skills", "--skip-templates", "--skip-tags"
    };

    public static PublishParseResult Parse(string[] args)
    {
        var errors = new List<string>();
        var (values, flags) = PrepareArgs.Tokenize(args, ValueFlags, BoolFlags, errors);

        if (errors.Count > 0)
        {
            return new PublishParseResult(null, errors);
        }

        var options = new PublishOptions(
            PrepareArgs.Norm(values.GetValueOrDefault("--agent-config")),
            PrepareArgs.Norm(values.GetValueOrDefault("--api-base")),
            flags.Contains("--dry-run"),
            flags.Contains("--no-prune"),
            flags.Contains("--skip-profiles"),
            flags.Contains("--skip-skills"),
            flags.Contains("--skip-templates"),
            flags.Contains("--skip-tags"));

        return new PublishParseResult(options, errors);
    }
}
