using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.ProfileSync.Capabilities;
using PriroTec.ProfileSync.Resolve;

namespace PriroTec.ProfileSync.Emit;

/// <summary>What the tool rendered into a target: profile, editors, files and the runtime kit.</summary>
public sealed record RenderStateManifest
{
    public ProfileSelector? Profile { get; init; }
    public IReadOnlyList<string> Editors { get; init; } = [];
    public IReadOnlyList<ManifestFile> Files { get; init; } = [];
    public RuntimeKitState? RuntimeKit { get; init; }

    [JsonIgnore] public bool HasProfile => Profile is not null;

    [JsonIgnore] public bool IsEmpty => Profile is null && Editors.Count == 0 && Files.Count == 0 && RuntimeKit is null;
}

/// <summary>
/// <c>.profile-sync/render-state.json</c>: prepare records its part, runtime-kit its own; each keeps
/// the other's. A manifest left empty is deleted.
/// </summary>
public static class RenderState
{
    public const string RelativePath = ".profile-sync/render-state.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string PathIn(string targetDir) => Path.Combine(targetDir, RelativePath);

    /// <summary>The manifest, or null when it is missing (error null) or unreadable (error set).</summary>
    public static RenderStateManifest? TryLoad(string targetDir, out string? error)
    {
        error = null;
        var path = PathIn(targetDir);
        if (!File.Exists(path)) return null;
        try
        {
            var manifest = JsonSerializer.Deserialize<RenderStateManifest>(File.ReadAllText(path), Json);
            if (manifest is null) error = $"{path}: manifest bos (null).";
            return manifest;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            error = $"{path}: {ex.Message}";
            return null;
        }
    }

    /// <summary>Throws <see cref="InvalidDataException"/> when the manifest exists but cannot be read.</summary>
    public static void EnsureWritable(string targetDir)
    {
        var manifest = TryLoad(targetDir, out var error);
        if (manifest is null && error is not null) throw new InvalidDataException(error);
    }

    public static void WriteRuntimeKit(string targetDir, RuntimeKitState state, FileOutputService fileOutput) =>
        Save(targetDir, Load(targetDir) with { RuntimeKit = state }, fileOutput);

    public static void ClearRuntimeKit(string targetDir, FileOutputService fileOutput) =>
        Save(targetDir, Load(targetDir) with { RuntimeKit = null }, fileOutput);

    /// <summary>prepare's record: profile, editors and rendered files; the runtime kit is kept.</summary>
    public static void WriteProfile(string targetDir, ProfileSelector profile, IReadOnlyList<string> editors,
        IReadOnlyList<ManifestFile> files, FileOutputService fileOutput) =>
        Save(targetDir, Load(targetDir) with { Profile = profile, Editors = editors, Files = files }, fileOutput);

    private static RenderStateManifest Load(string targetDir)
    {
        EnsureWritable(targetDir);
        return TryLoad(targetDir, out _) ?? new RenderStateManifest();
    }

    private static void Save(string targetDir, RenderStateManifest manifest, FileOutputService fileOutput)
    {
        if (manifest.IsEmpty) fileOutput.Clean(PathIn(targetDir), targetDir);
        else fileOutput.WriteIfChanged(PathIn(targetDir), JsonSerializer.Serialize(manifest, Json) + "\n", targetDir);
    }
}

/// <summary>One verify finding: missing, modified, orphan, unmanaged-editor-dir or content-stale.</summary>
public sealed record VerifyFinding(string Kind, string Path);

/// <summary>A file the current render would write, by its content hash.</summary>
public sealed record RenderedFile(string Sha256);
