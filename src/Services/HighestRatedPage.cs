using System;
using System.Collections.Generic;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// One rendered page of the highest-rated listing: the cards shown, the
/// per-band counts and the paging window.
/// </summary>
public sealed record HighestRatedPage(
    IReadOnlyList<DiscoveryCard> Cards,
    IReadOnlyDictionary<string, int> CountsByBand,
    int CandidateCount,
    int MatchCount,
    int Page,
    int PageCount,
    int FirstItem,
    int LastItem)
{
    /// <summary>
    /// Page is 1 while PageCount is 0, so HasPreviousPage and HasNextPage both come out false.
    /// </summary>
    public static readonly HighestRatedPage Empty = new(
        Array.Empty<DiscoveryCard>(),
        new Dictionary<string, int>(),
        0,
        0,
        1,
        0,
        0,
        0);

    public bool HasCards => Cards.Count > 0;

    public bool HasPreviousPage => Page > 1;

    public bool HasNextPage => Page < PageCount;
}
