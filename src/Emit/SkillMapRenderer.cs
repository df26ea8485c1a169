using PriroTec.ProfileSync.Catalog;

namespace PriroTec.ProfileSync.Emit;

/// <summary>Derived placeholder tokens computed from the snapshot.</summary>
public static class SkillMapRenderer
{
    public const string SkillMapToken = "skillMap";

    /// <summary><c>skillMap</c>: one line per skill the role lists, in that order; unknown names left out.
    /// Of a skill's variants the <c>shared</c> one is described, else the first.</summary>
    public static IReadOnlyDictionary<string, string> BuildTokens(AgentConfigSnapshot snapshot, string roleSlug)
    {
        var role = snapshot.Roles.FirstOrDefault(r => string.Equals(r.Slug, roleSlug, StringComparison.Ordinal));
        var lines = (role?.Skills ?? [])
            .Select(name => snapshot.Skills.Where(s => string.Equals(s.Name, name, StringComparison.Ordinal))
                .OrderBy(s => s.Audience is null or "shared" ? 0 : 1).FirstOrDefault())
            .OfType<SnapshotSkill>()
            .Select(s => $"- `{s.Name}`: {s.Description}");
        return new Dictionary<string, string>(StringComparer.Ordinal) { [SkillMapToken] = string.Join("\n", lines) };
    }
}
