using System.Security.Cryptography;

namespace PriroTec.ProfileSync.Emit;

/// <summary>
/// apply -verify: diski (yerel mod) ya da remote snapshot'ini (remote mod) render state'e
/// karsi denetler. Hicbir sey degistirmez — bulgular sadece raporlanir, iyilestirme apply'in
/// isi.
/// </summary>
public static class RenderStateVerifier
{
    /// <summary>%targetDir% yerel denetimi. Manifest'teki her dosya eksik ("missing") ya da
    /// degismis ("modified") mi diye bakilir. "orphan" yalnizca manifest'teki editorlerin
    /// yonetilen klasorlerinde ve runtime-kit klasorunde aranir. Aktif profil varsa
    /// manifest'te olmayan bilinen editorlerin bos olmayan yonetilen klasorleri
    /// "unmanaged-editor-dir" olarak raporlanir.</summary>
    public static IReadOnlyList<VerifyFinding> VerifyLocal(RenderStateManifest manifest, string targetDir)
    {
        // Findings are only collected here; nothing on disk is changed, so callers decide what to
        // do with them.
        var findings = new List<VerifyFinding>();
        // Full paths are compared without case, so a manifest entry that differs only in case from
        // the file on disk still counts as known and is never reported as an orphan.
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Runtime-kit files count as known too; without them every file in the runtime-kit folder
        // would be reported as an orphan.
        foreach (var f in manifest.Files.Concat(manifest.RuntimeKit?.Files ?? []))
        {
            var local = Path.GetFullPath(Path.Combine(
                targetDir, f.Path.Replace('/', Path.DirectorySeparatorChar)));
            // The path is added before the existence check, so a missing file is reported once as
            // missing and never again as an orphan.
            known.Add(local);
            if (!File.Exists(local)) { findings.Add(new VerifyFinding("missing", f.Path)); continue; }

            // Binary files are hashed from raw bytes and text files from their decoded text, so
            // the manifest's IsBinary flag must match how the hash was recorded.
            var hash = f.IsBinary
                ? FileOutputService.HashBytes(File.ReadAllBytes(local))
                : FileOutputService.HashText(File.ReadAllText(local));
            if (!string.Equals(hash, f.Sha256, StringComparison.OrdinalIgnoreCase))
                findings.Add(new VerifyFinding("modified", f.Path));
        }

        var editorByName = EditorConfig.Defaults()
            .ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);
        // Editor names with no default config are silently dropped, so their folders are never
        // scanned for orphans.
        var candidates = StalePruner.CollectManagedDirs(
            manifest.Editors.Where(editorByName.ContainsKey).Select(n => editorByName[n]).ToList(),
            targetDir).ToList();
        if (manifest.RuntimeKit is { } rt)
            candidates.Add(Path.Combine(targetDir, rt.Dir.Replace('/', Path.DirectorySeparatorChar)));

        // Every file under a managed folder, at any depth, that is not in the manifest is reported
        // as an orphan, including files a user added by hand.
        foreach (var dir in candidates)
            if (Directory.Exists(dir))
                foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    if (!known.Contains(Path.GetFullPath(file)))
                        findings.Add(new VerifyFinding("orphan", Display(file, targetDir)));

        // Aktif profilde manifest'te olmayan editorlerin bos olmayan yonetilen klasorleri
        // bu profil tarafindan yonetilmiyor demektir — uyari olarak raporlanir.
        if (manifest.HasProfile)
            foreach (var editor in EditorConfig.Defaults())
                if (!manifest.Editors.Contains(editor.Name, StringComparer.OrdinalIgnoreCase))
                    foreach (var dir in StalePruner.CollectManagedDirs(new[] { editor }, targetDir))
                        if (Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any())
                            findings.Add(new VerifyFinding("unmanaged-editor-dir", Display(dir, targetDir)));

        return findings;
    }

    /// <summary>Remote denetim: guncel render ciktisi (desired) manifest'teki dosyalarla
    /// karsilastirilir. Manifest'te olmayan, hash'i farkli olan ve guncel render'in artik
    /// uretmedigi dosyalar "content-stale" olarak raporlanir.</summary>
    public static IReadOnlyList<VerifyFinding> VerifyRemote(
        RenderStateManifest manifest, IReadOnlyDictionary<string, RenderedFile> desired)
    {
        var findings = new List<VerifyFinding>();
        // ToDictionary throws if the manifest holds two paths that differ only in case.
        var installed = manifest.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        foreach (var (path, rendered) in desired)
        {
            if (!installed.TryGetValue(path, out var file))
                findings.Add(new VerifyFinding("content-stale", path + " (yeni — manifest'te yok)"));
            else if (!string.Equals(file.Sha256, rendered.Sha256, StringComparison.OrdinalIgnoreCase))
                findings.Add(new VerifyFinding("content-stale", path));
        }

        // This second pass reports files that are installed but no longer rendered; the loop above
        // only covers files that are rendered.
        foreach (var installedFile in manifest.Files)
            if (!desired.ContainsKey(installedFile.Path))
                findings.Add(new VerifyFinding("content-stale", installedFile.Path + " (kaldirilmis — guncel render uretmiyor)"));
        return findings;
    }

    private static string Display(string path, string root) =>
        Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
}
