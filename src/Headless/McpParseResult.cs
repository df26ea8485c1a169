using System.Collections.Generic;

namespace PriroTec.ProfileSync.Headless;

/// <summary>
/// Result of parsing one headless mode. Success is exactly "no errors"
/// AND Options non-null.
/// </summary>
public sealed record McpParseResult<T>(T Options, IReadOnlyList<string> Errors)
    where T : class
{
    /// <summary>
    /// Options is declared non-nullable, yet the null check is still needed because a failed parse
    /// can pass null; any error also makes the result invalid even when Options is set.
    /// </summary>
    public bool IsValid => Options is not null && Errors.Count == 0;
}
