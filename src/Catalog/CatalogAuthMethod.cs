namespace PriroTec.ProfileSync.Catalog;

/// <summary>
/// Pat is the default value of an unset CatalogAuthMethod.
/// </summary>
public enum CatalogAuthMethod
{
    Pat,
    SessionId,
}
