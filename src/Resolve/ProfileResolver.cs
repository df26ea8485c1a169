using PriroTec.ProfileSync.Catalog;

namespace PriroTec.ProfileSync.Resolve;

/// <summary>
/// TR: Secim siniflandirmasi (<c>ProfileSelector</c>). Bos = yalniz o alani bos profillerle eslesir, puan etkisi yok;
/// cakisma durumunda en spesifik sinif kazanir. Deger alanlari LIKE wildcard olmadan tam/esit metinle karsilastirilir.
/// EN: Selection classification (<c>ProfileSelector</c>). Null = matches only profiles with that field empty, no scoring
/// impact; most specific class wins on conflict. Value fields compare exact/equality text without LIKE wildcard semantics.
/// </summary>
public sealed record ProfileSelector(
    string Role,
    string? WorkType = null,
    string? Scope = null,
    string? Stack = null,
    string? ModelTier = null);

/// <summary>
/// TR: Profil cozme basarisiz oldugunda firlatilan okunabilir hata.
/// EN: Readable error thrown when profile resolution fails.
/// </summary>
public sealed class ProfileResolveException : Exception
{
    public ProfileResolveException(string code, string message) : base(message) => Code = code;

    /// <summary>TR: Makine tarafindan okunabilir gerekce kodu. EN: Machine-readable reason code.</summary>
    public string Code { get; }
}

/// <summary>
/// TR: Dondurulmus fotografin (<see cref="AgentConfigSnapshot"/>) yalniz OKUMA yolu. Secimi profillerin
/// ozgulluk puanina gore siralar. Proje config'ine veya canli katalog tablolarina HICBIR sekilde dokunmaz.
/// EN: Read-only path over a frozen photograph (<see cref="AgentConfigSnapshot"/>). Ordering is by specificity
/// score among profiles. Never touches project config nor live catalog tables.
/// </summary>
public static class ProfileResolver
{
    private const string AudienceShared = "shared";
    private const string StatusActive = "active";

    public const string Frontier = "frontier";
    public const string Local = "local";

    public static ResolvedProfile Resolve(AgentConfigSnapshot snapshot, ProfileSelector selector)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(selector);

        // The role is trimmed, and an empty or whitespace role throws with the code
        // profile.role.required.
        var role = Required(selector.Role, "profile.role.required");
        // Whitespace-only optional values become null, so they act as an omitted field when
        // matching.
        var wt = Optional(selector.WorkType);
        var sc = Optional(selector.Scope);
        var st = Optional(selector.Stack);
        var tier = NormalizeModelTier(selector.ModelTier);

        // Only active profiles of the exact role, compared case-sensitively, are candidates for
        // both the requested tier and the fallback.
        var profiles = snapshot.Profiles
            .Where(p => string.Equals(p.Role, role, StringComparison.Ordinal)
                        && string.Equals(p.Status, StatusActive, StringComparison.Ordinal))
            .ToArray();

        var chosen = PickBySpecificity(profiles, tier, wt, sc, st);

        // Fallback ladder: a local request that finds nothing retries with frontier. A frontier
        // request gets no second try, since it would search the same set again.
        if (chosen is null && !string.Equals(tier, Frontier, StringComparison.Ordinal))
        {
            chosen = PickBySpecificity(profiles, Frontier, wt, sc, st);
        }

        if (chosen is null)
        {
            throw new ProfileResolveException("profile.resolve.not_found",
                $"'{role}' icin eslesen profil yok (ladder: status=active aday, model_tier={tier} veya frontier).");
        }

        return Denormalize(chosen, snapshot);
    }

    private static SnapshotProfile? PickBySpecificity(
        IReadOnlyList<SnapshotProfile> candidates,
        string tier,
        string? wt,
        string? sc,
        string? st)
    {
        // Ties on score break on the lowest profile id, so the pick is deterministic for the same
        // snapshot.
        return candidates
            .Where(x => string.Equals(x.ModelTier, tier, StringComparison.Ordinal))
            .Select(x => (Profile: x, Score: SpecificityScore(x, wt, sc, st)))
            .Where(x => x.Score is not null)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Profile.Id)
            .Select(x => x.Profile)
            .FirstOrDefault();
    }

    private static int? SpecificityScore(SnapshotProfile profile, string? wt, string? sc, string? st)
    {
        // The weights are powers of two, so a stack match outranks work type plus scope together
        // (4 > 2 + 1). Example: stack only scores 4, work type and scope score 3.
        const int stackWeight = 4;
        const int workTypeWeight = 2;
        const int scopeWeight = 1;
        var score = 0;

        if (!TryMatchField(profile.Stack, st, stackWeight, ref score))
        {
            return null;
        }

        if (!TryMatchField(profile.WorkType, wt, workTypeWeight, ref score))
        {
            return null;
        }

        if (!TryMatchField(profile.Scope, sc, scopeWeight, ref score))
        {
            return null;
        }

        return score;
    }

    /// <summary>
    /// TR: Profil alani bossa deger ne olursa olsun eslesir (bonus yok). Profil alani doluyken secici deger
    /// bos ya da farkliysa eslesme yoktur (<c>false</c>), deger esitse <paramref name="score"/> artar.
    /// </summary>
    private static bool TryMatchField(string? profileValue, string? queryValue, int weight, ref int score)
    {
        // A profile with an empty field is generic for that field: it matches any query value and
        // adds nothing, so it loses to a profile that names the value.
        if (profileValue is null)
        {
            return true;
        }

        // A profile that names a value is excluded when the query leaves that field out.
        if (queryValue is null)
        {
            return false;
        }

        // This is an ordinal equality check. The query values were trimmed but the profile values
        // were not, so a profile value with padding spaces never matches.
        if (profileValue == queryValue)
        {
            score += weight;
            return true;
        }

        return false;
    }

    /// <summary>
    /// TR: Skill gibi profil-disi kimliklerde (role/workType/scope/stack'a hic girmeyen) secim siniflandirmasi
    /// yoktur; yalniz model_tier preferansi uygulanir. Tam hedef bulunmazsa ilk <c>shared</c> varyant doner.
    /// </summary>
    private static T? SelectVariant<T>(IEnumerable<T> variants, string modelTier, Func<T, string?> audience)
        where T : class
    {
        T? shared = null;
        foreach (var variant in variants)
        {
            var value = audience(variant);
            // The first exact tier match wins at once. Otherwise the first shared variant seen is
            // kept, so input order decides among duplicates.
            if (string.Equals(value, modelTier, StringComparison.Ordinal))
            {
                return variant;
            }

            if (shared is null && string.Equals(value, AudienceShared, StringComparison.Ordinal))
            {
                shared = variant;
            }
        }

        return shared;
    }

    public static ResolvedProfile Denormalize(SnapshotProfile profile, AgentConfigSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(snapshot);

        var groupsByName = new Dictionary<string, SnapshotInstructionGroup>(StringComparer.Ordinal);
        foreach (var group in snapshot.InstructionGroups)
        {
            // With TryAdd, the first group with a given name wins and later duplicates are
            // ignored.
            groupsByName.TryAdd(group.Name, group);
        }

        var shardsByGroup = snapshot.InstructionShards.ToLookup(s => s.GroupId);
        var skillsByName = snapshot.Skills.ToLookup(s => s.Name, StringComparer.Ordinal);

        var resolvedGroups = new List<ResolvedInstructionGroup>();
        foreach (var groupName in profile.InstructionGroups ?? Array.Empty<string>())
        {
            if (!groupsByName.TryGetValue(groupName, out var group))
            {
                // TR: Profildeki eksik grup hata degildir, sessizce atlanir.
                // EN: A missing group in the profile is not an error, silently skipped.
                continue;
            }

            // Shards are grouped by slug so each slug yields one variant; a shard with no slug
            // gets a key built from its id, so it stays in a family of its own and is never merged
            // with a real slug.
            var shards = shardsByGroup[group.Id]
                .GroupBy(s => s.Slug ?? $" id:{s.Id}", StringComparer.Ordinal)
                .Select(family => SelectVariant(family, profile.ModelTier, s => s.Audience))
                .Where(s => s is not null)
                .Select(s => s!)
                .OrderBy(s => s.SortOrder)
                .ThenBy(s => s.Id)
                .Select(s => new ResolvedShard(s.Slug, s.Tier, s.Description, s.Body, s.SortOrder, s.Audience))
                .ToArray();

            resolvedGroups.Add(new ResolvedInstructionGroup(group.Name, group.Title, shards));
        }

        var resolvedSkills = new List<ResolvedSkill>();
        foreach (var skillName in profile.Skills ?? Array.Empty<string>())
        {
            // A skill with no audience counts as shared, so it is used when no tier-specific
            // variant exists. Instruction shards get no such default, and a null-audience shard is
            // never picked.
            var skill = SelectVariant(skillsByName[skillName], profile.ModelTier, s => s.Audience ?? AudienceShared);
            if (skill is null)
            {
                continue;
            }

            // A null reference list resolves to an empty array rather than null.
            var references = (skill.References ?? Array.Empty<SnapshotSkillReference>())
                .OrderBy(r => r.SortOrder)
                .Select(r => new ResolvedSkillReference(r.Path, r.Body))
                .ToArray();

            resolvedSkills.Add(new ResolvedSkill(skill.Name, skill.Description, skill.Body, references));
        }

        return new ResolvedProfile(
            profile.Id,
            profile.Role,
            profile.WorkType,
            profile.Scope,
            profile.Stack,
            profile.Status,
            resolvedGroups,
            resolvedSkills,
            profile.ModelTier);
    }

    private static string Required(string? value, string code) =>
        value?.Trim() is { Length: > 0 } trimmed
            ? trimmed
            : throw new ProfileResolveException(code, "Zorunlu alan bos olamaz.");

    private static string? Optional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string NormalizeModelTier(string? value)
    {
        // An empty tier defaults to frontier. Any value other than frontier or local is rejected,
        // case-sensitively, before any lookup.
        var tier = string.IsNullOrWhiteSpace(value) ? Frontier : value.Trim();
        if (tier is not (Frontier or Local))
        {
            throw new ProfileResolveException("profile.model_tier.invalid", "modelTier frontier|local olmali.");
        }

        return tier;
    }
}
