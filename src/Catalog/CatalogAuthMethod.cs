namespace PriroTec.ProfileSync.Catalog;

/// <summary>
/// Pat is the default value of an unset CatalogAuthMethod.
/// </summary>
public enum CatalogAuthMethod
{
    Pat,
    SessionId,
}

/// <summary>How the catalog is called: a PAT (Bearer) or a session id.</summary>
public sealed record CatalogAuth(CatalogAuthMethod Method, string Token);
