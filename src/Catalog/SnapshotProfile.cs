/*
 * Immutable value record for one profile: a numeric id, several text fields, and read-only lists
 * of instruction groups and skills.
 */
namespace PriroTec.ProfileSync.Catalog;

public sealed record SnapshotProfile(
    long Id,
    string Role,
    string WorkType,
    string Scope,
    string Stack,
    IReadOnlyList<string> InstructionGroups,
    IReadOnlyList<string> Skills,
    string Status,
    string ModelTier);
