namespace PriroTec.ProfileSync.Publishing;

/// <summary>
/// titleTr is accepted but not stored; only the message, status code and write count are kept.
/// </summary>
public sealed class PublishScopeException(string titleTr, string message, int statusCode, int writesBefore)
    : Exception(message)
{
    /// <summary>HTTP yaniti veya redden ONCE durdurulma nedeni.</summary>
    public int StatusCode { get; } = statusCode;

    /// <summary>Redden ONCE tamamlanan yazim sayisi.</summary>
    public int WritesBefore { get; } = writesBefore;
}
