/*
 * Turns routing metadata plus a Markdown body into a Cursor-style .mdc document with YAML
 * frontmatter, and strips such frontmatter back off. BuildYaml picks the fields by tier,
 * YamlScalar quotes each value, and Wrap appends the trimmed body.
 */
using System.Text;

namespace PriroTec.ProfileSync.Emit;

/// <summary>
/// Cursor-style <c>.mdc</c> rules use YAML frontmatter: <c>description</c>, optional
/// <c>globs</c>, and <c>alwaysApply</c>. We derive those from
/// <c>tier</c> + <c>description</c> + <c>globs</c>.
/// </summary>
public static class MdcFrontmatterBuilder
{
    public static string Wrap(InstructionMdcMetadata meta, string markdownBody)
    {
        var front = BuildYaml(meta);
        var body = markdownBody.Trim();
        return front + (body.Length > 0 ? "\n" + body + "\n" : "\n");
    }

    public static string BuildYaml(InstructionMdcMetadata meta)
    {
        // AlwaysOn writes an empty description and empty globs with alwaysApply true. TopicBased
        // keeps only the description, and PathScoped keeps both description and globs.
        var always = meta.Tier == InstructionTier.AlwaysOn;
        var desc = meta.Tier == InstructionTier.AlwaysOn ? string.Empty : meta.Description;
        var globs = meta.Tier == InstructionTier.PathScoped ? meta.GlobsCsv : string.Empty;
        if (meta.Tier == InstructionTier.TopicBased)
        {
            globs = string.Empty;
        }

        var sb = new StringBuilder();
        sb.AppendLine("---");
        sb.Append("description: ");
        sb.AppendLine(YamlScalar(desc));
        sb.Append("globs: ");
        sb.AppendLine(YamlScalar(globs));
        sb.Append("alwaysApply: ");
        sb.AppendLine(always ? "true" : "false");
        sb.AppendLine("---");
        return sb.ToString();
    }

    private static string YamlScalar(string value)
    {
        value ??= string.Empty;
        // Backslashes are doubled before quotes are escaped; in the reverse order, the backslash
        // added before each quote would be doubled too. For example, a"b\ becomes "a\"b\\".
        var escaped = value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
        return "\"" + escaped + "\"";
    }

    public static string StripYamlFrontmatter(string fullDocument)
    {
        var normalized = fullDocument.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n');
        // Without an opening --- line, or without a closing one below, the input comes back
        // unchanged. Otherwise the text after the closing line is end-trimmed and given one final
        // newline.
        if (lines.Length == 0 || !lines[0].Trim().Equals("---", StringComparison.Ordinal))
        {
            return fullDocument;
        }

        for (var i = 1; i < lines.Length; i++)
        {
            if (lines[i].Trim().Equals("---", StringComparison.Ordinal))
            {
                return string.Join("\n", lines.Skip(i + 1)).TrimEnd() + "\n";
            }
        }

        return fullDocument;
    }
}
