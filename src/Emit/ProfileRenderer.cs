using System.Text;
using PriroTec.ProfileSync.Catalog;
using PriroTec.ProfileSync.Resolve;

namespace PriroTec.ProfileSync.Emit;

/// <summary>
/// Renders <see cref="ResolvedProfile"/> content into the workspace layout.
/// </summary>
public static class ProfileRenderer
{
    /// <summary>
    /// <c>.cursor/rules/*.mdc</c> content per core shard (key = file name).
    /// <see cref="PlaceholderContext"/> switches the shards to their placeholder-substituted
    /// form; <see langword="null"/> (the default) keeps the shard bodies unchanged.
    /// </summary>
    public static Dictionary<string, string> BuildMdcShards(
        ResolvedProfile profile,
        PlaceholderContext? placeholders = null)
    {
        // Keys are compared ignoring case, so two shards whose base names differ only by case
        // overwrite each other; the later shard wins.
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var group in profile.Instructions)
        {
            foreach (var shard in group.Shards)
            {
                var baseName = ShardBaseName(group.GroupName, shard);
                var fallback = InstructionMdcMetadata.DefaultCoreShardFallback(baseName);

                var raw = placeholders is null
                    ? shard.Body
                    : Placeholders.Resolve(shard.Body, placeholders, baseName);

                // Frontmatter comes from the shard's own Tier and Description, with an unknown tier
                // becoming TopicBased; globs come from the body's metadata block.
                var (parsed, bodyOnly) = InstructionMdcMetadata.ParseDocument(raw, fallback);
                var fromShard = new InstructionMdcMetadata(
                    InstructionMdcMetadata.ParseTier(shard.Tier) ?? InstructionTier.TopicBased,
                    InstructionMdcMetadata.TrimDescription(shard.Description ?? string.Empty),
                    parsed.GlobsCsv);

                files[baseName + ".mdc"] = MdcFrontmatterBuilder.Wrap(fromShard, bodyOnly);
            }
        }

        return files;
    }

    /// <summary>Monolithic <c>.cursorrules</c>, optionally followed by a Role Skills list.</summary>
    public static string BuildMonolithic(
        ResolvedProfile profile,
        PlaceholderContext? placeholders = null,
        bool includeRoleSkills = true)
    {
        var sb = new StringBuilder();

        foreach (var group in profile.Instructions)
        {
            foreach (var shard in group.Shards)
            {
                var key = ShardBaseName(group.GroupName, shard);
                var raw = placeholders is null
                    ? shard.Body
                    : Placeholders.Resolve(shard.Body, placeholders, key);

                var (_, bodyOnly) = InstructionMdcMetadata.ParseDocument(
                    raw,
                    InstructionMdcMetadata.DefaultMonolithicCore());

                // Shards whose body is empty after the metadata block is removed are left out, so
                // no separator is written without content.
                if (string.IsNullOrWhiteSpace(bodyOnly))
                {
                    continue;
                }

                // Each shard is preceded by a horizontal-rule separator.
                sb.Append("\n---\n\n").Append(bodyOnly.Trim()).Append('\n');
            }
        }

        if (includeRoleSkills && profile.Skills.Count > 0)
        {
            sb.Append("\n---\n\n## Role Skills\n\n");
            foreach (var skill in profile.Skills)
            {
                sb.Append("- `").Append(skill.Name).Append('`')
                  .Append(string.IsNullOrWhiteSpace(skill.Description)
                        ? string.Empty
                        : ": " + skill.Description)
                  .Append('\n');
            }
        }

        // Removes the newline before the first separator so the file starts with "---".
        return sb.ToString().TrimStart('\n');
    }

    /// <summary>
    /// Both monolithic outputs: <c>.cursorrules</c> with and without the Role Skills list.
    /// </summary>
    public static MonolithicVariants BuildMonolithicVariants(
        ResolvedProfile profile,
        PlaceholderContext? placeholders = null)
        => new MonolithicVariants(
            WithRoleSkills: BuildMonolithic(profile, placeholders),
            WithoutRoleSkills: BuildMonolithic(profile, placeholders, includeRoleSkills: false));

    /// <summary>
    /// A slug wins, minus its extension; otherwise group name and sort order, e.g. "core-3".
    /// </summary>
    private static string ShardBaseName(string groupName, ResolvedShard shard)
        => !string.IsNullOrWhiteSpace(shard.Slug)
            ? Path.GetFileNameWithoutExtension(shard.Slug)
            : $"{groupName}-{shard.SortOrder}";
}

/// <summary>
/// Outputs of <see cref="ProfileRenderer.BuildMonolithicVariants"/>.
/// <para>
/// <see cref="WithRoleSkills"/> — monolithic <c>.cursorrules</c> followed by the Role Skills list.
/// </para>
/// <para>
/// <see cref="WithoutRoleSkills"/> — monolithic <c>.cursorrules</c> without the Role Skills list.
/// </para>
/// </summary>
public sealed record MonolithicVariants(string WithRoleSkills, string WithoutRoleSkills);
