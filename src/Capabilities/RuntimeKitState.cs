namespace PriroTec.ProfileSync.Capabilities;

/// <summary>A file recorded in the render state; Path is relative to the target with '/'.</summary>
public sealed record ManifestFile(string Path, string Sha256, bool CanTouchExecBit = false, bool IsBinary = false);

/// <summary>The installed agent-runtime kit: its folder, source image and files.</summary>
public sealed record RuntimeKitState(
    string Dir,
    string Image,
    string ImageId,
    string OverriddenAt,
    IReadOnlyList<ManifestFile> Files);
