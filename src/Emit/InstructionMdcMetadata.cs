/*
 * Reads and normalises an instruction document's routing metadata (tier, description, glob list)
 * from a leading run of one-line HTML comments. ParseDocument splits that header from the body and
 * merges it with a caller-supplied fallback. When a topic-based document still has no description,
 * ParseDocument takes the body's first heading. The Default factories build those fallbacks.
 * TrimDescription, ParseTier and NormalizeGlobsCsv give comment, fallback and heading values one
 * shape.
 */
using System;

namespace PriroTec.ProfileSync.Emit;

/// <summary>Per-document routing hints (surfaced as <c>.mdc</c> YAML).</summary>
public readonly record struct InstructionMdcMetadata(
    InstructionTier Tier,
    string Description,
    string GlobsCsv)
{
    /// <summary>Default routing for a monolithic instruction document.</summary>
    public static InstructionMdcMetadata DefaultMonolithicCore()
        => new(InstructionTier.AlwaysOn, string.Empty, string.Empty);

    public static InstructionMdcMetadata DefaultRoleShard(string roleDisplayName)
    {
        var d = ("Rol ozel talimat: " + roleDisplayName).Trim();
        return new InstructionMdcMetadata(InstructionTier.TopicBased, TrimDescription(d), string.Empty);
    }

    public static InstructionMdcMetadata DefaultCoreShardFallback(string sourceFileNameWithoutExt)
    {
        var d = (sourceFileNameWithoutExt + " kurallari").Trim();
        return new InstructionMdcMetadata(InstructionTier.TopicBased, TrimDescription(d), string.Empty);
    }

    /// <summary>
    /// Strips a leading HTML-comment metadata block when present:
    /// <c>&lt;!-- @tier: topic-based --&gt;</c>, <c>&lt;!-- @description: ... --&gt;</c>, <c>&lt;!-- @globs: a,b --&gt;</c>.
    /// </summary>
    public static (InstructionMdcMetadata Metadata, string Body) ParseDocument(
        string markdown,
        InstructionMdcMetadata fallback)
    {
        // Null or empty input returns the fallback as is, with an empty body, and skips the
        // heading lookup below.
        if (string.IsNullOrEmpty(markdown))
        {
            return (fallback, string.Empty);
        }

        // Converting CRLF first and then lone CR makes every break style split once, so "a\r\nb"
        // gives two lines, not three.
        var lines = markdown
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n');

        var index = 0;
        while (index < lines.Length && string.IsNullOrWhiteSpace(lines[index]))
        {
            index++;
        }

        InstructionTier? tier = null;
        string? descriptionOverride = null;
        string? globsOverride = null;

        // Only an unbroken run of whole-line comments counts as the header. The first other line,
        // including a blank one, ends it.
        while (index < lines.Length)
        {
            var trimmed = lines[index].Trim();
            if (!trimmed.StartsWith("<!--", StringComparison.Ordinal) ||
                !trimmed.EndsWith("-->", StringComparison.Ordinal))
            {
                break;
            }

            // "<!-->" and "<!--->" overlap their markers: an empty comment.
            var inner = trimmed.Length >= 7 ? trimmed[4..^3].Trim() : string.Empty;
            if (!inner.StartsWith('@'))
            {
                index++;
                continue;
            }

            var colon = inner.IndexOf(':');
            // Inner always starts with @, so a colon at 1 means an empty key and -1 means no
            // colon; either way the line is consumed unparsed.
            if (colon <= 1)
            {
                index++;
                continue;
            }

            var key = inner[1..colon].Trim();
            var value = inner[(colon + 1)..].Trim();
            // Keys compare case-insensitively and a later line overrides an earlier one. Unknown
            // keys are dropped, and an unparseable tier keeps the previous value.
            switch (key.ToLowerInvariant())
            {
                case "tier":
                    tier = ParseTier(value) ?? tier;
                    break;
                case "description":
                    descriptionOverride = TrimDescription(value);
                    break;
                case "globs":
                    globsOverride = NormalizeGlobsCsv(value);
                    break;
            }

            index++;
        }

        while (index < lines.Length && string.IsNullOrWhiteSpace(lines[index]))
        {
            index++;
        }

        var body = string.Join("\n", lines.Skip(index));
        InstructionMdcMetadata resolved;
        // An explicit tier discards the fallback's description and globs. For example, "@tier:
        // path-scoped" without "@globs" yields empty globs even when the fallback had some.
        if (tier is not null)
        {
            resolved = new InstructionMdcMetadata(
                tier.Value,
                Description: descriptionOverride ?? string.Empty,
                GlobsCsv: globsOverride ?? string.Empty);
        }
        else
        {
            var descOut = !string.IsNullOrEmpty(descriptionOverride)
                ? TrimDescription(descriptionOverride)
                : fallback.Description;
            var globsOut = !string.IsNullOrEmpty(globsOverride)
                ? NormalizeGlobsCsv(globsOverride)
                : fallback.GlobsCsv;
            resolved = new InstructionMdcMetadata(fallback.Tier, descOut, globsOut);
        }

        // An empty topic-based description is filled from the first heading, so a body line "##
        // Testing" gives "Testing". The fallback description is used only when there is no
        // heading.
        if (resolved.Tier == InstructionTier.TopicBased && string.IsNullOrWhiteSpace(resolved.Description))
        {
            var firstHeading = TryFirstHeading(body);
            if (!string.IsNullOrWhiteSpace(firstHeading))
            {
                resolved = resolved with { Description = TrimDescription(firstHeading) };
            }
            else if (!string.IsNullOrWhiteSpace(fallback.Description))
            {
                resolved = resolved with { Description = fallback.Description };
            }
        }

        // Path-scoped documents fall back to the fallback description but never to a heading.
        if (resolved.Tier == InstructionTier.PathScoped &&
            string.IsNullOrWhiteSpace(resolved.Description) &&
            !string.IsNullOrWhiteSpace(fallback.Description))
        {
            resolved = resolved with { Description = fallback.Description };
        }

        return (resolved, body);
    }

    /// <summary>
    /// Accepts each tier name with or without its hyphen, in any case and with outer whitespace.
    /// Anything else gives null, so callers can apply their own default.
    /// </summary>
    public static InstructionTier? ParseTier(string value)
    {
        value = value.Trim().ToLowerInvariant();
        return value switch
        {
            "always-on" or "alwayson" => InstructionTier.AlwaysOn,
            "topic-based" or "topicbased" => InstructionTier.TopicBased,
            "path-scoped" or "pathscoped" => InstructionTier.PathScoped,
            _ => null
        };
    }

    /// <summary>
    /// Line breaks become spaces so the value fits one YAML line. Longer than 220 characters, it is
    /// cut to 220, end-trimmed and given "...", so it has at most 223.
    /// </summary>
    public static string TrimDescription(string value)
    {
        value = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return value.Length > 220 ? value[..220].TrimEnd() + "..." : value;
    }

    /// <summary>
    /// Trims each entry and drops empty ones, so " a , ,b " becomes "a,b".
    /// </summary>
    private static string NormalizeGlobsCsv(string value)
    {
        var parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return string.Join(',', parts);
    }

    /// <summary>
    /// Uses the first line whose trimmed text starts with '#', at any level and also for "#tag". It
    /// strips every leading '#' and passes the rest through TrimDescription; it returns empty when
    /// no such line exists.
    /// </summary>
    public static string TryFirstHeading(string markdown)
    {
        var normalized = markdown.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n');
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith('#'))
            {
                return TrimDescription(trimmed.TrimStart('#').Trim());
            }
        }

        return string.Empty;
    }
}
