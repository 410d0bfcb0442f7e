/*
 * Represents the outcome of a discovery search as an immutable record, built through one factory
 * per outcome. Only Success carries entries and a caller-supplied cache flag; RateLimited and
 * Error return an empty array with WasCached false.
 */
using System;
using System.Collections.Generic;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Result of a discovery search, including whether it was served from cache.
/// </summary>
public sealed record DiscoverySearchResult(
    DiscoverySearchOutcome Outcome,
    IReadOnlyList<DiscoverySeriesEntry> Entries,
    bool WasCached,
    TimeSpan? RetryAfter)
{
    public bool IsSuccess => Outcome == DiscoverySearchOutcome.Success;

    public static DiscoverySearchResult Success(IReadOnlyList<DiscoverySeriesEntry> entries, bool wasCached) =>
        new(DiscoverySearchOutcome.Success, entries, wasCached, null);

    /// <summary>
    /// RetryAfter is set only here, and it may still be null.
    /// </summary>
    public static DiscoverySearchResult RateLimited(TimeSpan? retryAfter) =>
        new(DiscoverySearchOutcome.RateLimited, Array.Empty<DiscoverySeriesEntry>(), false, retryAfter);

    public static DiscoverySearchResult Error() =>
        new(DiscoverySearchOutcome.Error, Array.Empty<DiscoverySeriesEntry>(), false, null);
}
