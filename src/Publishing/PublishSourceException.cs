namespace PriroTec.ProfileSync.Publishing;

/// <summary>Raised when the store cannot supply what a publish needs.</summary>
public sealed class PublishSourceException(string message) : Exception(message);
