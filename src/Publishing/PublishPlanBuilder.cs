/*
 * Build loads the manifest through the source, logs which files it came from, and throws
 * PublishSourceException when a required key is missing. It then checks profileTree skill
 * references and turns agentRoles into RolePlans. It reads each group's shard bodies into
 * ShardPlans, each carrying a ready instruction object. Skill variants are collected unless
 * SkipSkills is set, and the profile tree is flattened unless SkipProfiles is set. The reference
 * check and shard reading run regardless of these options.
 */
using System.Text.Json.Nodes;

namespace PriroTec.ProfileSync.Publishing;

/// <summary>Manifest + shard'lar + skill varyantlari + <c>profileTree</c> → bir yayin plani. Yan etkisiz okuma — dry-run da burayi kullanir.</summary>
internal sealed class PublishPlanBuilder(AgentConfigSource source, PublishOptions opt, TextWriter log)
{
    public PublishPlan Build()
    {
        (JsonObject manifest, IReadOnlyList<string> files) = source.LoadManifest();
        log.WriteLine($"Manifest: {source.ManifestDir} [{string.Join(", ", files)}]");

        // A missing key or any non-array value both fail here, since the pattern does not match
        // null.
        if (manifest["instructionGroups"] is not JsonArray groups)
        {
            throw new PublishSourceException("manifest: instructionGroups eksik (instruction-groups.json)");
        }

        // Drift-guard: profil agacindaki skill-N seciciler skills/ dizininde karsiligi olan adlara cozulmeli.
        // Profil modunda skill plani kapali olsa da dogrulama yapilir — dry-run'da gorunsun.
        int resolved = source.ValidateProfileSkillRefs(manifest["profileTree"]);
        log.WriteLine($"Drift-guard: profileTree {resolved} skill adi skills/ dizinine cozundu.");

        // --- rol meta ---
        JsonArray roleArr = manifest["agentRoles"] as JsonArray ?? new JsonArray();
        // An absent agentRoles gives an empty role list; non-object entries are skipped by OfType,
        // but an object without a slug aborts the whole build.
        List<RolePlan> roles = [.. roleArr.OfType<JsonObject>().Select(r => new RolePlan(PublishJson.Str(r["slug"])
            ?? throw new PublishSourceException("manifest: rol 'slug' eksik"), r))];

        // --- shard'lar ---
        List<ShardPlan> shards = [];
        // Non-object entries in instructionGroups are skipped, as are non-object shards below.
        foreach (JsonObject g in groups.OfType<JsonObject>())
        {
            string gname = PublishJson.Str(g["name"]) ?? throw new PublishSourceException("manifest: grup 'name' eksik");
            var gshards = g["shards"] as JsonArray ?? new JsonArray();
            foreach (JsonObject s in gshards.OfType<JsonObject>())
            {
                string slug = PublishJson.Str(s["slug"]) ?? throw new PublishSourceException($"manifest: {gname} shard 'slug' eksik");
                string path = PublishJson.Str(s["path"]) ?? throw new PublishSourceException($"manifest: {gname}/{slug} 'path' eksik");
                string aud = PublishJson.Str(s["audience"]) ?? "shared";
                // The raw audience, possibly null, is checked rather than the "shared" default, so
                // the check can tell an omitted audience from an explicit one.
                AgentConfigSource.AssertPathAudience(gname, slug, path, PublishJson.Str(s["audience"]));

                string bodyText = source.ReadShardBody(path);
                // Description is null when the body has no leading description meta.
                string description = AgentConfigSource.ExtractLeadingCommentMeta(bodyText).GetValueOrDefault("description");
                var instruction = new JsonObject();
                // sortOrder and tier are carried over from the manifest entry only if present
                // there.
                PublishJson.Copy(s, "sortOrder", instruction);
                PublishJson.Copy(s, "tier", instruction);
                instruction["description"] = description;
                instruction["body"] = bodyText;
                instruction["slug"] = slug;
                instruction["audience"] = aud;
                shards.Add(new ShardPlan(gname, slug, aud, description, bodyText, instruction));
            }
        }

        // --- skill varyantlari ---
        List<SkillPlan> skills = [];
        if (!opt.SkipSkills)
        {
            foreach (SkillVariant v in source.ListSkills())
            {
                List<string> notes = [];
                // Warnings from reading a skill are gathered into that variant's own notes list.
                SkillPayload def = source.ReadSkill(v, notes.Add);
                skills.Add(new SkillPlan(v, def, notes));
            }
        }

        // --- profil agaci ---
        IReadOnlyList<FlatProfileRow> flat = opt.SkipProfiles
            ? [] : ProfileFlattener.Flatten(manifest["profileTree"] ?? new JsonArray());

        return new PublishPlan(manifest, roles, groups, shards, skills, flat);
    }
}
