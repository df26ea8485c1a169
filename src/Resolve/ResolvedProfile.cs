namespace PriroTec.ProfileSync.Resolve;

/// <summary>
/// A profile with its instruction groups and skills fully resolved.
/// </summary>
public sealed record ResolvedProfile(
    long Id,
    string Role,
    string WorkType,
    string Scope,
    string Stack,
    string Status,
    IReadOnlyList<ResolvedInstructionGroup> Instructions,
    IReadOnlyList<ResolvedSkill> Skills,
    string ModelTier);

/// <summary>One instruction group: its name, heading, and atoms.</summary>
public sealed record ResolvedInstructionGroup(
    string GroupName,
    string GroupTitle,
    IReadOnlyList<ResolvedShard> Shards);

/// <summary>One instruction atom as resolution hands it over.</summary>
public sealed record ResolvedShard(
    string Slug,
    string Tier,
    string Description,
    string Body,
    int SortOrder,
    string Audience);

/// <summary>A linked skill, name and body split apart.</summary>
public sealed record ResolvedSkill(
    string Name,
    string Description,
    string Body,
    IReadOnlyList<ResolvedSkillReference> References);

/// <summary>A skill reference file: its path inside the skill and its content.</summary>
public sealed record ResolvedSkillReference(string Path, string Body);
