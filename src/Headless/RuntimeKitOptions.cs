namespace PriroTec.ProfileSync.Headless;

/// <summary>
/// Typed options for the headless runtime kit.
/// </summary>
public sealed record RuntimeKitOptions(string TargetDir, string Image, bool DryRun);
