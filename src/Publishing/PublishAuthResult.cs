/*
 * Carries ApiBase, Pat and Offline; valid exactly when Error is null.
 */
namespace PriroTec.ProfileSync.Publishing;

public sealed record PublishAuthResult(string ApiBase, string Pat, bool Offline, string? Error)
{
    public bool IsValid => Error is null;
}
