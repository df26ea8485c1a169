/*
 * Publishes a planned agent configuration to a catalog API in nine ordered steps: roles,
 * instruction groups, shards, skills, shard and group pruning, skill pruning, profiles, phase
 * templates and the tag registry. RunAsync first builds a PublishPlan from the source, then runs
 * each step against that one plan. Every step adds to a single shared PublishStats and sends its
 * mutations through WriteAsync, which counts successful writes. With no client only a dry run is
 * allowed, and the steps that need server state are skipped. With a client, a dry run still issues
 * GET requests, so the archive and prune lists reflect the real server, but nothing is written.
 * Groups are upserted before their ids are read, because shards refer to groups by id.
 */
using System.Text.Json.Nodes;
using PriroTec.ProfileSync.Catalog;

namespace PriroTec.ProfileSync.Publishing;

/// <summary>PUBLISH mutasyon runner. Offline dry-run YALNIZ plan kurar (network
/// yok); canli kosumda API base zorunlu. Prune: manifest kapsami disi kalan
/// roller/profiller ARSIVLENIR, shard/group/skill'ler silinir.</summary>
public sealed class PublishRunner(
    AgentConfigSource source, CatalogWriteClient? client, PublishOptions opt, TextWriter log)
{
    /// <summary>
    /// Single counter object shared by every step and exposed through Stats, so a caller can read
    /// the totals after RunAsync returns or throws.
    /// </summary>
    readonly PublishStats stats = new();
    /// <summary>
    /// Number of writes that succeeded so far. WriteAsync puts it into PublishScopeException, so an
    /// auth failure reports how many mutations had already been applied.
    /// </summary>
    int writes;
    bool Dry => opt.DryRun;
    /// <summary>
    /// RunAsync rejects Offline together with non-dry, so every path that writes or dereferences
    /// client with ! is reached only when a client exists.
    /// </summary>
    bool Offline => client == null;
    public PublishStats Stats => stats;

    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        // OFFLINE modda YALNIZ dry-run kosusu legaldir; canli PUBLISH icin
        // API base zorunlu.
        if (Offline && !Dry)
            throw new InvalidOperationException(
                "Offline kosum yalniz dry-run olabilir.");
        // The plan is built before any network call, so source and manifest errors surface before
        // the auth probe or any write.
        var plan = new PublishPlanBuilder(source, opt, log).Build();
        if (Offline)
        {
            log.WriteLine("Mod: OFFLINE dry-run (PROFILE_SYNC_API_BASE yok) — " +
                          "manifest + dosya okuma + plan, network YOK.\n");
        }
        else
        {
            log.WriteLine("Auth: PAT (PROFILE_SYNC_PUBLISH_PAT) — *:catalog:write scope.");
            log.WriteLine("API base: " + client!.ApiBase + "  " + (Dry ? "(DRY-RUN)" : ""));
            // PAT ile auth dogrulama: server hata dondurse devam edilmez.
            await client.GetAsync("/agent-config/instruction-groups", cancellationToken);
        }

        await SyncRolesAsync(plan, cancellationToken);
        await LoadGroupsAsync(plan, cancellationToken);
        // Dry modda id gerektirmez (assignment/mutasyon yok).
        var nameToId = Dry ? new() : await GroupNameToIdAsync(cancellationToken);
        await LoadShardsAsync(plan, nameToId, cancellationToken);
        await LoadSkillsAsync(plan, cancellationToken);
        // Pruning runs after shards and skills are loaded, so it compares server rows against the
        // full manifest rather than against a partly loaded one.
        await PruneOrphansAsync(plan, cancellationToken);
        await PruneOrphanSkillsAsync(plan, cancellationToken);
        await SyncProfilesAsync(plan, cancellationToken);
        await LoadPhaseTemplatesAsync(plan, cancellationToken);
        await LoadTagRegistryAsync(plan, cancellationToken);
        // archivedRoles and prunedGroups are printed only online, because in offline mode the
        // steps that count them return before reaching that code.
        log.WriteLine(
            $"\nBITTI {(Dry ? "(dry-run)" : "")} — roles={stats.Roles} groups={stats.Groups} shards={stats.Shards} " +
            $"skills={stats.Skills} pruned={stats.Pruned} prunedSkills={stats.PrunedSkills} " +
            $"profiles={stats.Profiles} archivedProfiles={stats.ArchivedProfiles} " +
            $"templates={stats.Templates} tags={stats.Tags}{(Offline ? "" : $" archivedRoles={stats.ArchivedRoles} prunedGroups={stats.PrunedGroups}")}");
    }

    /// <summary>
    /// Offline, this only logs the plan. Online, it reads existing roles into a map by slug and
    /// upserts each manifest role, activating it if the returned row is not active. It then hands
    /// the same map to ArchiveOrphanRolesAsync, so the archive diff reuses one server read.
    /// </summary>
    async Task SyncRolesAsync(PublishPlan plan, CancellationToken ct)
    {
        log.WriteLine("\n[1/9] Roller (upsert by slug + activate)...");
        if (Offline)
        {
            foreach (var (slug, role) in plan.Roles)
                log.WriteLine($"  (dry) role {slug} toolReport=" +
                              PublishJson.Display(role, "toolReport"));
            stats.Roles += plan.Roles.Count;
            return;
        }
        // Arsiv diff icin mevcut role satirlari.
        var existingBySlug = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var r in PublishJson.Items(await client!.GetAsync("/agent-config/roles", ct)).OfType<JsonObject>())
        {
            var s = PublishJson.Str(PublishJson.Pick(r, "slug", "slug"));
            // If the server returns the same slug twice, the later row wins. Rows without a slug
            // are ignored.
            if (s != null) existingBySlug[s] = r;
        }
        foreach (var (slug, role) in plan.Roles)
        {
            existingBySlug.TryGetValue(slug, out var existing);
            var body = new JsonObject { ["slug"] = slug };
            PublishJson.Copy(role, "displayName", body);
            // TS store.ts upsertRole: baseType ve actorRole AYNI dogrulanmis
            // rol slug'indan turetilir.
            body["baseType"] = slug;
            body["actorRole"] = slug;
            PublishJson.Copy(role, "toolReport", body);
            // coreKbSources and skills are not taken from the manifest role. They are carried over
            // from the existing server row, and a brand-new role gets empty arrays, so a publish
            // does not wipe them.
            body["coreKbSources"] = PublishJson.Clone(existing == null ? null : PublishJson.Pick(existing, "core_kb_sources", "coreKbSources")) ?? new JsonArray();
            body["skills"] = PublishJson.Clone(existing == null ? null : PublishJson.Pick(existing, "skills", "skills")) ?? new JsonArray();
            // Manifest rolePipeline override'i; yoksa mevcut rol pipeline'i KORUNUR.
            body["instructionPipeline"] =
                PublishJson.Clone((plan.Manifest["rolePipeline"] as JsonObject)?[slug]) ??
                PublishJson.Clone(existing == null ? null : PublishJson.Pick(existing, "instruction_pipeline", "instructionPipeline")) ??
                new JsonArray();
            // The pipeline comes from manifest rolePipeline[slug] if present, else from the
            // existing row, else an empty array. For example, with no manifest entry and an
            // existing pipeline of 3 items, the log shows pipeline=3.
            if (Dry)
            {
                var cnt = (body["instructionPipeline"] as JsonArray)?.Count ?? 0;
                log.WriteLine($"  (dry) role {slug} toolReport=" +
                              $"{PublishJson.Display(role, "toolReport")} pipeline={cnt}");
                stats.Roles += 1;
            }
            else
            {
                var row = await WriteAsync(HttpMethod.Post, "/agent-config/roles", body, ct);
                // The status comes from the upsert response. A missing status also counts as not
                // active, so activate is called.
                var status = PublishJson.Str(PublishJson.Pick(row, "status", "status"));
                if (status != "active")
                    await WriteAsync(HttpMethod.Post,
                        "/agent-config/roles/" + Uri.EscapeDataString(slug) + "/activate", null, ct);
                log.WriteLine($"  ok role {slug} toolReport=" +
                              $"{PublishJson.Display(role, "toolReport")} ({(status == "active" ? "active" : "activated")})");
                stats.Roles += 1;
            }
        }
        await ArchiveOrphanRolesAsync(plan, existingBySlug, ct);
    }

    /// <summary>
    /// Archives roles that exist on the server but not in the manifest. Only rows whose status is
    /// "active" are archived, so a rerun does not archive the same role again.
    /// </summary>
    async Task ArchiveOrphanRolesAsync(PublishPlan plan, Dictionary<string, JsonObject> existingBySlug, CancellationToken ct)
    {
        if (opt.NoPrune) { log.WriteLine("  rol arsivi atlandi (--no-prune)."); return; }
        var manifestSlugs = plan.Roles.Select(r => r.Slug).ToHashSet(StringComparer.Ordinal);
        foreach (var (slug, row) in existingBySlug)
        {
            if (manifestSlugs.Contains(slug)) continue;
            if (PublishJson.Str(PublishJson.Pick(row, "status", "status")) != "active") continue;
            if (Dry) { log.WriteLine("  (dry) ARCHIVE rol disi " + slug); stats.ArchivedRoles += 1; continue; }
            await WriteAsync(HttpMethod.Post, "/agent-config/roles/" + Uri.EscapeDataString(slug) + "/archive", null, ct);
            log.WriteLine("  archived role " + slug); stats.ArchivedRoles += 1;
        }
    }

    /// <summary>
    /// Upserts each manifest group by name. Besides the name, only title is copied into the request
    /// body.
    /// </summary>
    async Task LoadGroupsAsync(PublishPlan plan, CancellationToken ct)
    {
        log.WriteLine("\n[2/9] Gruplar (upsert by name)...");
        foreach (var raw in plan.Groups.OfType<JsonObject>())
        {
            var name = PublishJson.Str(raw["name"])!;
            if (Dry) { log.WriteLine("  (dry) group " + name); stats.Groups += 1; continue; }
            var body = new JsonObject { ["name"] = name };
            PublishJson.Copy(raw, "title", body);
            await WriteAsync(HttpMethod.Post, "/agent-config/instruction-groups", body, ct);
            log.WriteLine("  ok group " + name); stats.Groups += 1;
        }
    }

    /// <summary>
    /// Builds a map from group name to id out of the current server list. Ids stay as JsonNode, so
    /// whatever JSON type the server uses is sent back unchanged. Rows without a name are skipped,
    /// and a repeated name keeps the last id.
    /// </summary>
    async Task<Dictionary<string, JsonNode?>> GroupNameToIdAsync(CancellationToken ct)
    {
        var map = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        foreach (var r in PublishJson.Items(await client!.GetAsync("/agent-config/instruction-groups", ct))
                     .OfType<JsonObject>())
        {
            var name = PublishJson.Str(PublishJson.Pick(r, "name", "name"));
            if (name != null) map[name] = PublishJson.Pick(r, "id", "id");
        }
        return map;
    }

    async Task LoadShardsAsync(PublishPlan plan, Dictionary<string, JsonNode?> nameToId, CancellationToken ct)
    {
        log.WriteLine("\n[3/9] Shard'lar (upsert by group+slug+audience)...");
        foreach (var s in plan.Shards)
        {
            // Uzunluk teyidi icin desc tag'i.
            var descTag = s.Description == null ? "desc=-" : $"desc={s.Description.Length}";
            // A dry run never reaches the id lookup below, which is why RunAsync can pass an empty
            // map in that mode.
            if (Dry)
            {
                log.WriteLine($"  (dry) shard {s.Group}/{s.Slug} aud={s.Audience} {descTag} body={s.Body.Length}");
                stats.Shards += 1;
                continue;
            }
            // A shard whose group has no id stops the whole run with PublishSourceException.
            // Writes already made in earlier steps and earlier shards remain.
            if (!nameToId.TryGetValue(s.Group, out var gid) || gid == null)
                throw new PublishSourceException("group id bulunamadi: " + s.Group);
            // The id node is deep-cloned because a System.Text.Json node can have only one parent,
            // and the same id node is reused for every shard in that group.
            var body = new JsonObject { ["groupId"] = gid.DeepClone() };
            foreach (var kvp in s.Payload) body[kvp.Key] = kvp.Value?.DeepClone();
            await WriteAsync(HttpMethod.Post, "/agent-config/instruction-shards", body, ct);
            log.WriteLine($"  ok shard {s.Group}/{s.Slug} aud={s.Audience} {descTag} body={s.Body.Length}");
            stats.Shards += 1;
        }
    }

    /// <summary>
    /// Upserts each planned skill variant by name and audience. It is skipped entirely with
    /// --skip-skills, which also makes PruneOrphanSkillsAsync skip.
    /// </summary>
    async Task LoadSkillsAsync(PublishPlan plan, CancellationToken ct)
    {
        if (opt.SkipSkills) { log.WriteLine("\n[4/9] Skill atlandi (--skip-skills)."); return; }
        log.WriteLine("\n[4/9] Skill'ler (variant agaci walk, upsert by name+audience)...");
        foreach (var (v, s, issues) in plan.Skills)
        {
            // Issues collected while building the plan are printed in dry runs too, before the
            // skill line.
            foreach (var i in issues) log.WriteLine(i);
            var line = $"skill {s.Name} aud={v.Audience} body={s.Body.Length} refs={s.References.Count}";
            if (Dry) { log.WriteLine("  (dry) " + line); stats.Skills += 1; continue; }
            var body = new JsonObject
            {
                ["name"] = s.Name,
                ["description"] = s.Description,
                ["body"] = s.Body,
                ["references"] = new JsonArray(s.References
                    .Select((r, i) => (JsonNode)new JsonObject { ["path"] = r.Path, ["sortOrder"] = i, ["body"] = r.Content })
                    .ToArray()),
                ["audience"] = v.Audience,
            };
            await WriteAsync(HttpMethod.Post, "/agent-config/skills", body, ct);
            log.WriteLine("  ok " + line); stats.Skills += 1;
        }
    }

    /// <summary>
    /// Deletes server shards whose group::slug::audience key is not in the plan. It then prunes
    /// groups in the same step, so --no-prune or offline mode skips both.
    /// </summary>
    async Task PruneOrphansAsync(PublishPlan plan, CancellationToken ct)
    {
        if (opt.NoPrune) { log.WriteLine("\n[5/9] Prune atlandi (--no-prune)."); return; }
        if (Offline) { log.WriteLine("\n[5/9] Prune: offline modda atlandi (server gerek)."); return; }
        log.WriteLine("\n[5/9] Prune: manifest disi shard'lar (anahtar group::slug::audience)...");
        var manifestKeys = plan.Shards
            .Select(s => $"{s.Group}::{s.Slug}::{s.Audience}")
            .ToHashSet(StringComparer.Ordinal);
        var list = await client!.GetAsync("/agent-config/instruction-shards", ct);
        foreach (var raw in PublishJson.Items(list).OfType<JsonObject>())
        {
            // A server row without an audience is keyed as "shared". For example, group_name
            // "core", slug "intro" and no audience give "core::intro::shared", which matches a
            // planned shard with that audience.
            var key = $"{PublishJson.Raw(PublishJson.Pick(raw, "group_name", "groupName"))}::{PublishJson.Raw(PublishJson.Pick(raw, "slug", "slug"))}::{PublishJson.Raw(PublishJson.Pick(raw, "audience", "audience")) ?? "shared"}";
            if (manifestKeys.Contains(key)) continue;
            var id = PublishJson.Raw(PublishJson.Pick(raw, "id", "id"));
            if (Dry) { log.WriteLine($"  (dry) PRUNE {key} (id={id})"); stats.Pruned += 1; continue; }
            await WriteAsync(HttpMethod.Delete, "/agent-config/instruction-shards/" + id, null, ct);
            log.WriteLine($"  pruned {key} (id={id})"); stats.Pruned += 1;
        }
        await PruneOrphanGroupsAsync(plan, ct);
    }

    /// <summary>
    /// Deletes server groups whose name is not in the manifest groups. A row with no name is always
    /// deleted, because the null check falls through to the prune path.
    /// </summary>
    async Task PruneOrphanGroupsAsync(PublishPlan plan, CancellationToken ct)
    {
        log.WriteLine("  Prune: manifest disi instruction group'lar (anahtar name)...");
        var manifestGroups = plan.Groups.OfType<JsonObject>()
            .Select(g => PublishJson.Str(g["name"])).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var list = await client!.GetAsync("/agent-config/instruction-groups", ct);
        foreach (var raw in PublishJson.Items(list).OfType<JsonObject>())
        {
            var name = PublishJson.Raw(PublishJson.Pick(raw, "name", "name"));
            if (name != null && manifestGroups.Contains(name)) continue;
            var id = PublishJson.Raw(PublishJson.Pick(raw, "id", "id"));
            if (Dry) { log.WriteLine($"  (dry) PRUNE group {name} (id={id})"); stats.PrunedGroups += 1; continue; }
            await WriteAsync(HttpMethod.Delete, "/agent-config/instruction-groups/" + id, null, ct);
            log.WriteLine($"  pruned group {name} (id={id})"); stats.PrunedGroups += 1;
        }
    }

    async Task PruneOrphanSkillsAsync(PublishPlan plan, CancellationToken ct)
    {
        if (opt.NoPrune) { log.WriteLine("\n[6/9] Skill prune atlandi (--no-prune)."); return; }
        if (opt.SkipSkills) { log.WriteLine("\n[6/9] Skill prune atlandi (--skip-skills)."); return; }
        if (Offline) { log.WriteLine("\n[6/9] Skill prune: offline modda atlandi (server gerek)."); return; }
        log.WriteLine("\n[6/9] Skill prune: dizin disi skill variantlari (anahtar name::audience)...");
        // Keys use the variant name and audience. As with shards, a server skill without an
        // audience is compared as "shared".
        var dirKeys = plan.Skills
            .Select(s => s.Variant.Name + "::" + s.Variant.Audience)
            .ToHashSet(StringComparer.Ordinal);
        var list = await client!.GetAsync("/agent-config/skills", ct);
        foreach (var raw in PublishJson.Items(list).OfType<JsonObject>())
        {
            var name = PublishJson.Raw(PublishJson.Pick(raw, "name", "name"));
            var audience = PublishJson.Raw(PublishJson.Pick(raw, "audience", "audience")) ?? "shared";
            if (dirKeys.Contains(name + "::" + audience)) continue;
            if (Dry) { log.WriteLine("  (dry) PRUNE skill " + name + " aud=" + audience); stats.PrunedSkills += 1; continue; }
            await WriteAsync(HttpMethod.Delete,
                "/agent-config/skills/" + Uri.EscapeDataString(name ?? "") + "?audience=" + Uri.EscapeDataString(audience), null, ct);
            log.WriteLine("  pruned skill " + name + " aud=" + audience); stats.PrunedSkills += 1;
        }
    }

    /// <summary>
    /// Upserts each flattened profile and activates any that come back not active. Online, it then
    /// archives active server profiles whose key is not in the plan. Offline, it returns after
    /// logging the profiles.
    /// </summary>
    async Task SyncProfilesAsync(PublishPlan plan, CancellationToken ct)
    {
        if (opt.SkipProfiles) { log.WriteLine("\n[7/9] Profil senkronu atlandi (--skip-profiles)."); return; }
        var flat = plan.Profiles;
        log.WriteLine($"\n[7/9] Profil senkronu (profileTree flatten -> {flat.Count} satir)...");
        // These keys must use the same role|workType|scope|stack|modelTier form built below, or
        // every server profile would look orphaned and be archived.
        var flatKeys = flat.Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        foreach (var r in flat)
        {
            var label = $"{r.Role}/{r.WorkType ?? "-"}/{r.Scope ?? "-"}/{r.Stack ?? "-"}/{r.ModelTier}";
            if (Dry)
            {
                log.WriteLine($"  (dry) profile {label} " +
                              $"groups=[{string.Join(", ", r.InstructionGroups)}] skills={r.Skills.Count}");
                stats.Profiles += 1; continue;
            }
            var row = await WriteAsync(HttpMethod.Post, "/agent-config/profiles", r.ToPayload(), ct);
            var status = PublishJson.Str(PublishJson.Pick(row, "status", "status"));
            // Activation uses the id from the upsert response, not one from the plan.
            if (status != "active")
                await WriteAsync(HttpMethod.Post,
                    "/agent-config/profiles/" + PublishJson.Raw(PublishJson.Pick(row, "id", "id")) + "/activate", null, ct);
            log.WriteLine($"  ok profile {label} groups={r.InstructionGroups.Count} " +
                          $"skills={r.Skills.Count} ({(status == "active" ? "active" : "activated")})");
            stats.Profiles += 1;
        }
        if (Offline) { log.WriteLine("  archive kontrolu: offline modda atlandi (server gerek)."); return; }
        var existing = await client!.GetAsync("/agent-config/profiles", ct);
        foreach (var raw in PublishJson.Items(existing).OfType<JsonObject>())
        {
            // A missing model tier is compared as "frontier". When Raw yields null for a field,
            // that segment is empty, so role "dev", scope "api" and nothing else give
            // "dev||api||frontier".
            var key =
                $"{PublishJson.Raw(PublishJson.Pick(raw, "role", "role"))}|" +
                $"{PublishJson.Raw(PublishJson.Pick(raw, "work_type", "workType"))}|" +
                $"{PublishJson.Raw(PublishJson.Pick(raw, "scope", "scope"))}|" +
                $"{PublishJson.Raw(PublishJson.Pick(raw, "stack", "stack"))}|" +
                $"{PublishJson.Raw(PublishJson.Pick(raw, "model_tier", "modelTier")) ?? "frontier"}";
            if (flatKeys.Contains(key)) continue;
            // Profiles that are already inactive are left alone, so only active rows are archived
            // and counted.
            if (PublishJson.Str(PublishJson.Pick(raw, "status", "status")) != "active") continue;
            var id = PublishJson.Raw(PublishJson.Pick(raw, "id", "id"));
            if (Dry) { log.WriteLine($"  (dry) ARCHIVE profil disi {key} (id={id})"); stats.ArchivedProfiles += 1; continue; }
            await WriteAsync(HttpMethod.Post, "/agent-config/profiles/" + id + "/archive", null, ct);
            log.WriteLine($"  archived {key} (id={id})"); stats.ArchivedProfiles += 1;
        }
    }

    /// <summary>
    /// Posts each manifest phaseTemplates entry. A missing array means zero templates, not an
    /// error.
    /// </summary>
    async Task LoadPhaseTemplatesAsync(PublishPlan plan, CancellationToken ct)
    {
        if (opt.SkipTemplates) { log.WriteLine("\n[8/9] Template yukleme atlandi (--skip-templates)."); return; }
        log.WriteLine("\n[8/9] Phase template'ler (tuple upsert)...");
        var templates = plan.Manifest["phaseTemplates"] as JsonArray ?? new JsonArray();
        foreach (var raw in templates.OfType<JsonObject>())
        {
            var body = new JsonObject
            {
                ["stack"] = PublishJson.Clone(raw["stack"]),
                ["scope"] = PublishJson.Clone(raw["scope"]),
            };
            PublishJson.Copy(raw, "workType", body);
            body["description"] = PublishJson.Clone(raw["description"]);
            // Missing checklist items become an empty array, so the request always carries a list
            // and items counts 0.
            body["checklistItems"] = PublishJson.Clone(raw["checklistItems"]) ?? new JsonArray();
            // Only a JSON boolean is honored. A missing value, or any non-boolean such as the
            // string "false", makes the template active.
            body["active"] = (raw["active"] as JsonValue)?.TryGetValue<bool>(out var b) == true ? b : true;
            var items = (body["checklistItems"] as JsonArray)?.Count ?? 0;
            // Missing stack or scope are shown as "-" in the log label.
            var label = $"{PublishJson.Raw(body["stack"]) ?? "-"}/{PublishJson.Raw(body["scope"]) ?? "-"}/{PublishJson.Display(raw, "workType")}";
            if (Dry) { log.WriteLine($"  (dry) template {label} items={items}"); stats.Templates += 1; continue; }
            await WriteAsync(HttpMethod.Post, "/phase-templates", body, ct);
            log.WriteLine($"  ok template {label} items={items}"); stats.Templates += 1;
        }
    }

    /// <summary>
    /// Posts each manifest tagRegistry entry. arity, audience, grammar and status get defaults when
    /// the manifest omits them.
    /// </summary>
    async Task LoadTagRegistryAsync(PublishPlan plan, CancellationToken ct)
    {
        if (opt.SkipTags) { log.WriteLine("\n[9/9] Tag registry atlandi (--skip-tags)."); return; }
        log.WriteLine("\n[9/9] Tag registry (upsert by name)...");
        var tags = plan.Manifest["tagRegistry"] as JsonArray ?? new JsonArray();
        foreach (var raw in tags.OfType<JsonObject>())
        {
            var body = new JsonObject();
            PublishJson.Copy(raw, "name", body);
            PublishJson.Copy(raw, "family", body);
            PublishJson.Copy(raw, "tier", body);
            body["arity"] = PublishJson.Clone(raw["arity"]) ?? "with-reason";
            body["audience"] = PublishJson.Clone(raw["audience"]) ?? "shared";
            body["grammar"] = PublishJson.Clone(raw["grammar"]) ?? "line-start";
            body["status"] = PublishJson.Clone(raw["status"]) ?? "active";
            // typedSurface and description are assigned even when the manifest lacks them, so the
            // request body always has these keys.
            body["typedSurface"] = PublishJson.Clone(raw["typedSurface"]);
            body["description"] = PublishJson.Clone(raw["description"]);
            // The label shows the status after its default is applied, so a tag with no status is
            // logged as active.
            var line = $"tag {PublishJson.Display(raw, "name")} [{PublishJson.Display(raw, "family")}/{PublishJson.Display(raw, "tier")}/{PublishJson.Raw(body["status"])}]";
            if (Dry) { log.WriteLine("  (dry) " + line); stats.Tags += 1; continue; }
            await WriteAsync(HttpMethod.Post, "/tag-registry", body, ct);
            log.WriteLine("  ok " + line); stats.Tags += 1;
        }
    }

    /// <summary>
    /// Single path for every mutation. writes is incremented only after SendAsync returns. A 401 or
    /// 403 becomes PublishScopeException with the count of earlier successful writes, and other
    /// failures propagate unchanged.
    /// </summary>
    async Task<JsonNode?> WriteAsync(HttpMethod method, string path, JsonNode? body, CancellationToken ct)
    {
        try
        {
            var result = await client!.SendAsync(method, path, body, ct);
            writes++;
            return result;
        }
        catch (CatalogApiException e) when (e.StatusCode is 401 or 403)
        {
            throw new PublishScopeException("yazma yetkisi yok", e.Message, e.StatusCode, writes);
        }
    }
}
