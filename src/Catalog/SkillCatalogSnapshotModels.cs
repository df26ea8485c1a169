/*
 * Immutable positional records describing a catalog snapshot: roles, instruction groups and their
 * shards, and skills with their reference documents, each compared by value.
 */
using System.Collections.Generic;

namespace PriroTec.ProfileSync.Catalog;

public sealed record SnapshotRole(
    string Slug,
    string DisplayName,
    string BaseType,
    string ActorRole,
    string ToolReport,
    IReadOnlyList<string> CoreKbSources,
    IReadOnlyList<string> Skills,
    IReadOnlyList<string> InstructionPipeline,
    string Status);

public sealed record SnapshotInstructionGroup(
    long Id,
    string Name,
    string Title,
    string Description,
    int ShardCount);

/// <summary>
/// Carries both the Id and the Name of a SnapshotInstructionGroup, so the group's identity is
/// repeated on every shard.
/// </summary>
public sealed record SnapshotInstructionShard(
    long Id,
    long GroupId,
    string GroupName,
    int SortOrder,
    string Tier,
    string Description,
    string Body,
    string Slug,
    string Audience);

/// <summary>
/// Audience defaults to null, so callers may omit it when constructing a skill.
/// </summary>
public sealed record SnapshotSkill(
    string Name,
    string Description,
    string Body,
    IReadOnlyList<SnapshotSkillReference> References,
    string? Audience = null);

public sealed record SnapshotSkillReference(
    string SkillName,
    string Path,
    int SortOrder,
    string Body);
