/*
 * Reads an agent-config source tree and turns it into publish inputs. Manifest JSON files are
 * merged into one object, and a top-level key that appears in two files is rejected. Instruction
 * paths are checked against their group and audience. Skill variants are listed from
 * skills/<name>/<audience>/ and read into payloads with their reference files, and skill names
 * referenced in a profile tree are checked for a matching directory. Problems in the source are
 * reported by throwing PublishSourceException, and every file read goes through ReadText so
 * unreadable files fail the same way.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace PriroTec.ProfileSync.Publishing;

/// <summary>
/// agent-config kaynagi: kaynak okuma + skill payload. <c>manifest/*.json</c>
/// dosyalari birlestirilir (ayni anahtar iki dosyada olamaz; sabit top-level <c>_meta</c> haric),
/// <c>instructions/</c> agaci yol/manifest audience uyumu, <c>skills/&lt;name&gt;/&lt;audience&gt;/SKILL.md</c>
/// (frontmatter name/description) + references/ altindaki .md dosyalari.
/// </summary>
public sealed class AgentConfigSource
{
    public AgentConfigSource(string root)
    {
        // Root is made absolute here, so ManifestDir, SkillsDir and the relative paths in ReadText
        // messages do not depend on the current directory at the time of later calls.
        Root = Path.GetFullPath(root);
        ManifestDir = Path.Combine(Root, "manifest");
        SkillsDir = Path.Combine(Root, "skills");
    }

    public string Root { get; }
    public string ManifestDir { get; }
    public string SkillsDir { get; }

    /// <summary>Baslangic noktasindan yukari yururup <c>agent-config/manifest</c> iceren ilk klasoru bulur; yoksa null.</summary>
    public static string? Locate(string start)
    {
        // Each ancestor of the absolute start path is tested in turn. From /a/b it checks
        // /a/b/agent-config/manifest, then /a/agent-config/manifest, then the filesystem root. The
        // result is the agent-config folder itself, not the ancestor that holds it.
        DirectoryInfo? dir = new DirectoryInfo(Path.GetFullPath(start));
        while (dir != null)
        {
            string candidate = Path.Combine(dir.FullName, "agent-config");
            if (Directory.Exists(Path.Combine(candidate, "manifest"))) return candidate;
            dir = dir.Parent;
        }
        return null;
    }

    /// <summary>
    /// ListSkills uses these names twice: they are rejected as skill names and required as variant
    /// names.
    /// </summary>
    private static readonly HashSet<string> AudienceDirs = new HashSet<string>(new[] { "shared", "frontier", "local" }, StringComparer.Ordinal);
    /// <summary>
    /// Skill and reference lists are sorted with invariant culture, while manifest file names are
    /// sorted ordinally.
    /// </summary>
    private static readonly StringComparer LocaleOrder = StringComparer.InvariantCulture;
    /// <summary>
    /// Needs a forward-slash relative path; group 1 is the instruction group and group 2 the
    /// audience, so instructions/core/local/x.md gives core and local.
    /// </summary>
    private static readonly Regex PathAudience = new Regex(@"^instructions/([^/]+)/(shared|frontier|local)/", RegexOptions.CultureInvariant);
    private static readonly Regex LeadingMeta = new Regex(@"^<!--\s*@([a-z]+):\s*(.*?)\s*-->$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary><c>(yukleme govdesi objesi, kaynak dosyalari)</c>. Manifest sozlesme ihlalleri exit-4.</summary>
    public (JsonObject Manifest, IReadOnlyList<string> Files) LoadManifest()
    {
        // Only top-level *.json files are read, and they are sorted ordinally by file name, so
        // merge order and the returned file list do not depend on enumeration order.
        List<string> files = Directory.Exists(ManifestDir)
            ? Directory.EnumerateFiles(ManifestDir, "*.json", SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileName).Select(f => f!).OrderBy(f => f, StringComparer.Ordinal).ToList()
            : new List<string>();
        // A missing manifest directory and an empty one both throw.
        if (files.Count == 0) throw new PublishSourceException("manifest dosyasi yok: " + ManifestDir);
        JsonObject result = new JsonObject();
        foreach (string file in files)
        {
            JsonObject doc;
            try
            {
                // Valid JSON whose root is not an object, such as an array, is rejected here;
                // parse errors are rethrown with the file name.
                doc = JsonNode.Parse(ReadText(Path.Combine(ManifestDir, file))) as JsonObject
                    ?? throw new PublishSourceException("manifest nesne degil: " + file);
            }
            catch (System.Text.Json.JsonException e) { throw new PublishSourceException($"manifest JSON hatasi ({file}): {e.Message}"); }
            // ToList snapshots the pairs because the loop removes keys from doc; each node must be
            // detached from doc before it can be given a new parent in result.
            foreach (KeyValuePair<string, JsonNode?> kv in doc.ToList())
            {
                if (kv.Key == "_meta") continue; // sabit top-level — aggregate'e girmez
                // With a.json {"x":1} and b.json {"x":2}, a.json is merged first and b.json then
                // throws, naming b.json.
                if (result.ContainsKey(kv.Key)) throw new PublishSourceException($"manifest key cakismasi: '{kv.Key}' ({file})");
                doc.Remove(kv.Key);
                result[kv.Key] = kv.Value;
            }
        }
        return (result, files);
    }

    /// <summary>Yol ile manifest arasindaki audience/grup uyumsuzlugu exit-4.</summary>
    public static void AssertPathAudience(string groupName, string slug, string path, string? audience)
    {
        Match m = PathAudience.Match(path);
        if (!m.Success)
            throw new PublishSourceException($"path agac disi: {groupName}/{slug} '{path}' (beklenen instructions/{{grup}}/{{audience}}/...)");
        string pathAudience = m.Groups[2].Value;
        // A manifest entry without an audience is expected under shared.
        string expected = audience ?? "shared";
        if (pathAudience != expected)
            throw new PublishSourceException($"audience drift: {groupName}/{slug} path dizini '{pathAudience}' != manifest '{expected}'");
        // Audience is checked before group, so a path wrong in both reports the audience drift.
        if (m.Groups[1].Value != groupName)
            throw new PublishSourceException($"grup drift: {groupName}/{slug} path grubu '{m.Groups[1].Value}' != manifest grubu '{groupName}'");
    }

    public string ReadShardBody(string relativePath) => ReadText(Path.Combine(Root, relativePath));

    /// <summary>Govdenin basindaki <c>&lt;!-- @key: deger --&gt;</c> HTML yorum satirlarini anahtar/deger olarak okur.</summary>
    public static IReadOnlyDictionary<string, string> ExtractLeadingCommentMeta(string body)
    {
        string[] lines = body.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // Blank lines are skipped first, then consecutive meta lines are read until the first line
        // that does not match. For example, "\n<!-- @a: 1 -->\n<!-- @B: 2 -->\ntext" gives a=1 and
        // b=2.
        int i = 0; while (i < lines.Length && lines[i].Trim().Length == 0) i++;
        Dictionary<string, string> meta = new Dictionary<string, string>(StringComparer.Ordinal);
        while (i < lines.Length)
        {
            Match m = LeadingMeta.Match(lines[i].Trim());
            if (!m.Success) break;
            // Keys are lowered, so @Owner and @owner land on the same entry, and the later line
            // wins.
            meta[m.Groups[1].Value.ToLowerInvariant()] = m.Groups[2].Value.Trim();
            i++;
        }
        return meta;
    }

    /// <summary>Tum skill varyantlari (ad + audience), siralanmis. Yapisal hatalar exit-4.</summary>
    public IReadOnlyList<SkillVariant> ListSkills()
    {
        // A missing skills directory throws here.
        if (!Directory.Exists(SkillsDir)) throw new PublishSourceException("skills/ dizini yok: " + SkillsDir);
        List<SkillVariant> found = new List<SkillVariant>();
        foreach (string nameDir in Directory.EnumerateDirectories(SkillsDir))
        {
            string name = Path.GetFileName(nameDir);
            // A top-level audience name means the old audience-first layout
            // (skills/shared/<name>/), which is rejected rather than read as a skill called
            // shared.
            if (AudienceDirs.Contains(name))
                throw new PublishSourceException("skills/ altinda audience-oncelikli eski yerlesim: '" + name + "/' (beklenen skills/<name>/<variant>/)");
            // Only subdirectories are counted; whether a variant holds SKILL.md is not checked
            // here and surfaces later when ReadSkill reads it.
            List<string> variants = Directory.EnumerateDirectories(nameDir).ToList();
            if (variants.Count == 0)
                throw new PublishSourceException("skills/" + name + "/ variant dizini yok (beklenen frontier|local|shared)");
            foreach (string vdir in variants)
            {
                string variant = Path.GetFileName(vdir);
                if (!AudienceDirs.Contains(variant))
                    throw new PublishSourceException($"skills/{name}/{variant}: gecersiz variant dizini (beklenen frontier|local|shared)");
                found.Add(new SkillVariant(name, variant, vdir));
            }
        }
        // Sorted by name, then by audience, so the order is independent of filesystem enumeration
        // order.
        return found.OrderBy(s => s.Name, LocaleOrder).ThenBy(s => s.Audience, LocaleOrder).ToList();
    }

    /// <summary>Skill okuma: tam govde + references -> skills[] payload nesnesi.</summary>
    public SkillPayload ReadSkill(SkillVariant skill, Action<string> warn)
    {
        string location = $"skills/{skill.Name}/{skill.Audience}/SKILL.md";
        // The location label is used in parse errors; the body is the text after the closing fence
        // with leading whitespace removed.
        var (fm, body) = Frontmatter.Parse(location, ReadText(Path.Combine(skill.Dir, "SKILL.md")));
        string? fmName = Frontmatter.Value(fm, "name");
        string? fmDescription = Frontmatter.Value(fm, "description");
        // Missing and empty values are rejected alike for both name and description.
        if (String.IsNullOrEmpty(fmName)) throw new PublishSourceException(location + ": frontmatter 'name' eksik");
        if (String.IsNullOrEmpty(fmDescription)) throw new PublishSourceException(location + ": frontmatter 'description' eksik");
        // A name that differs from the directory only warns, and the payload carries the
        // frontmatter name.
        if (fmName != skill.Name) warn($"  ! uyari: {location} frontmatter name='{fmName}' (dizin adiyla farkli)");
        return new SkillPayload(Name: fmName!, Description: fmDescription!, Body: body, References: CollectReferences(skill.Dir));
    }

    /// <summary>
    /// Collects .md files under references/, recursing into subfolders, keyed by forward-slash
    /// paths such as references/api/intro.md; a missing references folder gives an empty list.
    /// </summary>
    private IReadOnlyList<(string Path, string Content)> CollectReferences(string skillDir)
    {
        List<(string, string)> output = new List<(string, string)>();
        void Walk(string relPrefix, string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (FileSystemInfo entry in new DirectoryInfo(dir).EnumerateFileSystemInfos().OrderBy(e => e.Name, LocaleOrder))
            {
                string entryRel = relPrefix + entry.Name;
                if (entry is DirectoryInfo sub) Walk(entryRel + "/", sub.FullName); // alt dizinler de taranir
                else if (entry.Name.EndsWith(".md", StringComparison.Ordinal)) output.Add((entryRel, ReadText(entry.FullName)));
            }
        }
        Walk("references/", Path.Combine(skillDir, "references"));
        // The walk visits depth-first, so the list is re-sorted by full relative path, which can
        // differ from visit order.
        return output.OrderBy(r => r.Item1, LocaleOrder).ToList();
    }

    /// <summary>
    /// Profil agacindaki (children dahil) her <c>skills</c>/<c>local.skills</c>/<c>addSkills</c> referansi skills/ altinda dogrulanir;
    /// cozunmeyen referans exit-4. Dondurur: benzersiz skill referansi sayisi.
    /// </summary>
    public int ValidateProfileSkillRefs(JsonNode? profileTree)
    {
        // Names keep first-seen order without duplicates, and the method returns their count.
        List<string> names = new List<string>();
        // Only string elements of arrays are taken; non-arrays and non-string elements are
        // ignored.
        void AddList(JsonNode? list) { if (list is JsonArray arr) foreach (JsonNode? e in arr) if (e is JsonValue v && v.TryGetValue<string>(out string? s) && !names.Contains(s, StringComparer.Ordinal)) names.Add(s); }
        void Walk(JsonNode? node)
        {
            if (node is not JsonObject o) return;
            AddList(o["skills"]); AddList(o["addSkills"]);
            AddList((o["local"] as JsonObject)?["skills"]);
            if (o["children"] is JsonArray children) foreach (JsonNode? child in children) Walk(child);
        }
        // Only an array root is walked; any other value gives no names and a result of 0.
        if (profileTree is JsonArray roots) foreach (JsonNode? root in roots) Walk(root);
        List<string> unresolved = names.Where(name =>
        {
            string dir = Path.Combine(SkillsDir, name);
            // A name resolves if its directory exists and holds either a subdirectory or a
            // SKILL.md directly inside it.
            return !Directory.Exists(dir) || !(Directory.EnumerateDirectories(dir).Any() || File.Exists(Path.Combine(dir, "SKILL.md")));
        }).ToList();
        // All unresolved names are reported together in one exception.
        if (unresolved.Count > 0)
            throw new PublishSourceException("profileTree skill referansi cozunmedi: " + string.Join(", ", unresolved) + " (agent-config/skills/ altinda karsilik yok)");
        return names.Count;
    }

    private string ReadText(string path)
    {
        // Only IO and access errors are converted; the message shows the path relative to Root
        // with forward slashes.
        try { return Encoding.UTF8.GetString(File.ReadAllBytes(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new PublishSourceException($"kaynak dosya okunamadi: {Path.GetRelativePath(Root, path).Replace('\\', '/')} ({e.GetType().Name})");
        }
    }
}

/// <summary>Skill yukleme govdesi: frontmatter name/description, SKILL.md govdesi ve references dosyalari.</summary>
public sealed record SkillPayload(string Name, string Description, string Body, IReadOnlyList<(string Path, string Content)> References);
