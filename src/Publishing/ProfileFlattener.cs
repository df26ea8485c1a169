/*
 * Turns a nested profile tree into a flat list of FlatProfileRow records. The tree is a JSON array
 * of role roots whose child nodes each fix one or more of the stack, workType and scope axes.
 * Flatten checks the root shape and starts a depth-first Walk for each root. Walk passes an
 * immutable Chain of axis values and accumulated group and skill lists down the tree. It emits one
 * row per node, plus an optional local-tier row, and returns its skills so each parent row absorbs
 * its descendants' skills. Every shape or rule violation throws PublishSourceException, and one
 * shared seen set rejects duplicate row keys across all roots.
 */
using System.Text.Json.Nodes;

namespace PriroTec.ProfileSync.Publishing;

/// <summary>
/// profileTree → duz tuple satirlari.
/// Scope XOR Stack ASLA ikisi birden degil; sadece ikisi de null anlamli.
/// Düğüm anahtarlari: stack, workType, scope, addInstructionGroups, addSkills, children.
/// </summary>
public static class ProfileFlattener
{
    /// <summary>
    /// Axis names in checking order; a root may set none of them and a child must set at least one.
    /// </summary>
    private static readonly string[] Axes = { "stack", "workType", "scope" };

    /// <summary>
    /// Each child derives a new Chain with `with`, so siblings never see each other's axis values
    /// or added groups and skills.
    /// </summary>
    private sealed record Chain(string Role, string? WorkType, string? Scope, string? Stack,
        IReadOnlyList<string> Groups, IReadOnlyList<string> Skills)
    {
        /// <summary>
        /// Any name other than stack or workType falls through to Scope; callers only pass entries
        /// of Axes.
        /// </summary>
        public string? Axis(string axis) => axis switch
        {
            "stack" => Stack,
            "workType" => WorkType,
            _ => Scope
        };

        public Chain WithAxis(string axis, string value) => axis switch
        {
            "stack" => this with { Stack = value },
            "workType" => this with { WorkType = value },
            _ => this with { Scope = value }
        };
    }

    public static IReadOnlyList<FlatProfileRow> Flatten(JsonNode profileTree)
    {
        if (profileTree is not JsonArray roots)
        {
            throw new PublishSourceException("flatten: profileTree dizi olmali");
        }

        var rows = new List<FlatProfileRow>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Rows come out in pre-order: a node's frontier row, then its local row, then its
        // children's rows, root by root.
        for (var i = 0; i < roots.Count; i++)
        {
            Walk(roots[i] as JsonObject
                     ?? throw new PublishSourceException($"flatten: profileTree[{i}] nesne olmali"),
                null, $"profileTree[{i}]", rows, seen);
        }

        return rows;
    }

    /// <summary>
    /// Returns the final skill list of this node's frontier row, which by then includes every
    /// descendant's skills, so the caller can merge it into its own row.
    /// </summary>
    private static IReadOnlyList<string> Walk(JsonObject node, Chain? ctx, string path,
        List<FlatProfileRow> rows, HashSet<string> seen)
    {
        Chain chain;
        if (ctx is null)
        {
            var role = Str(node["role"]);
            if (string.IsNullOrWhiteSpace(role))
            {
                throw new PublishSourceException($"flatten: kok dugum 'role' zorunlu ({path})");
            }

            foreach (var axis in Axes)
            {
                if (node[axis] is not null)
                {
                    throw new PublishSourceException($"flatten: kok dugum eksen atayamaz ({path}: {axis})");
                }
            }

            // Root base lists come from instructionGroups and skills; either may be absent,
            // leaving an empty list.
            chain = new Chain(role, null, null, null,
                AppendUnique(Array.Empty<string>(), node["instructionGroups"], "grup", path),
                AppendUnique(Array.Empty<string>(), node["skills"], "skill", path));
        }
        else
        {
            if (node["role"] is not null)
            {
                throw new PublishSourceException($"flatten: cocuk dugum 'role' atayamaz ({path})");
            }

            if (node["instructionGroups"] is not null || node["skills"] is not null)
            {
                throw new PublishSourceException(
                    $"flatten: cocuk dugum taban listesi tasiyamaz — addInstructionGroups/addSkills kullan ({path})");
            }

            var axes = Axes.Where(a => node[a] is not null).ToList();
            if (axes.Count == 0)
            {
                throw new PublishSourceException($"flatten: cocuk dugum en az bir eksen atamali ({path})");
            }

            chain = ctx;
            foreach (var axis in axes)
            {
                // An axis fixed by any ancestor cannot be set again, so a child setting stack
                // under a parent that already set stack throws.
                if (chain.Axis(axis) is not null)
                {
                    throw new PublishSourceException($"flatten: eksen zincirde tekrar atanamaz ({path}: {axis})");
                }

                // Non-string values such as numbers are rejected, because Str yields null for
                // them.
                var value = Str(node[axis])
                            ?? throw new PublishSourceException($"flatten: eksen degeri metin olmali ({path}: {axis})");
                chain = chain.WithAxis(axis, value);
            }

            // Checked after all of this node's axes are applied, so the conflict is caught whether
            // scope and stack come from this node, an ancestor, or both.
            if (chain.Scope is not null && chain.Stack is not null)
            {
                throw new PublishSourceException($"flatten: Scope XOR Stack ihlali ({path})");
            }

            chain = chain with
            {
                Groups = AppendUnique(chain.Groups, node["addInstructionGroups"], "grup", path),
                Skills = AppendUnique(chain.Skills, node["addSkills"], "skill", path)
            };
        }

        // Kept in a variable because its Skills are replaced after the children are walked; the
        // same object already sits in rows, so that list sees the merged skills.
        var row = new FlatProfileRow
        {
            Role = chain.Role,
            WorkType = chain.WorkType,
            Scope = chain.Scope,
            Stack = chain.Stack,
            ModelTier = "frontier",
            InstructionGroups = chain.Groups,
            Skills = chain.Skills
        };

        Emit(row, rows, seen);

        var local = node["local"];
        if (local is not null)
        {
            // Past this check localObject is definitely assigned, since any other shape throws.
            if (local is not JsonObject localObject || localObject["skills"] is not JsonArray)
            {
                throw new PublishSourceException($"flatten: local blok explicit skills[] zorunlu ({path})");
            }

            // The local row inherits the chain's groups but uses only its own explicit skills,
            // with no inherited or descendant skills.
            Emit(new FlatProfileRow
                {
                    Role = chain.Role,
                    WorkType = chain.WorkType,
                    Scope = chain.Scope,
                    Stack = chain.Stack,
                    ModelTier = "local",
                    InstructionGroups = chain.Groups,
                    Skills = AppendUnique(Array.Empty<string>(), localObject["skills"], "skill", path + ".local")
                },
                rows, seen);
        }

        // children once dolasilir (local'dan SONRA /children olarak tanimli); dönen dondurulmus
        // yaprak skill birlesim listeleri sonra ebeveyn row'una birlesir.
        var leafUnions = new List<IReadOnlyList<string>>();
        if (node["children"] is JsonArray children)
        {
            for (var i = 0; i < children.Count; i++)
            {
                leafUnions.Add(Walk(children[i] as JsonObject
                                        ?? throw new PublishSourceException($"flatten: {path}.children[{i}] nesne olmali"),
                    chain, $"{path}.children[{i}]", rows, seen));
            }
        }

        // Example: root skills [a], child with stack x and addSkills [b], grandchild with workType
        // y and addSkills [c]. The grandchild returns [a,b,c], the child's row becomes [a,b,c],
        // and the root row grows from [a] to [a,b,c], in first-appearance order.
        foreach (var union in leafUnions)
        {
            row.Skills = AppendUnique(row.Skills, union, "skill", path);
        }

        return row.Skills;
    }

    private static void Emit(FlatProfileRow row, List<FlatProfileRow> rows, HashSet<string> seen)
    {
        // The duplicate check runs at emit time, before children's skills are merged into the row.
        if (!seen.Add(row.Key))
        {
            throw new PublishSourceException("flatten: duplicate tuple " + row.Key);
        }

        rows.Add(row);
    }

    private static IReadOnlyList<string> AppendUnique(IReadOnlyList<string> baseList, JsonNode? additions,
        string kind, string label)
    {
        // An absent list returns the base unchanged, as the same instance.
        if (additions is null)
        {
            return baseList;
        }

        if (additions is not JsonArray array)
        {
            throw new PublishSourceException($"flatten: {label} icinde {kind} listesi dizi olmali");
        }

        // Non-string elements map to null here and are then rejected as empty entries by the
        // overload below.
        return AppendUnique(baseList, array.Select(Str).ToList()!, kind, label);
    }

    private static IReadOnlyList<string> AppendUnique(IReadOnlyList<string> baseList,
        IEnumerable<string> additions, string kind, string label)
    {
        // Copies the base so the parent's list is never changed; duplicates within the additions
        // or against the base are dropped by ordinal comparison, keeping first position.
        var merged = baseList.ToList();
        foreach (var addition in additions)
        {
            if (string.IsNullOrWhiteSpace(addition))
            {
                throw new PublishSourceException($"flatten: {label} icinde bos {kind} girdisi");
            }

            if (!merged.Contains(addition, StringComparer.Ordinal))
            {
                merged.Add(addition);
            }
        }

        return merged;
    }

    /// <summary>
    /// Gives the string only when the node is a JSON string value; null, numbers, booleans, arrays
    /// and objects give null.
    /// </summary>
    private static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
