/*
 * Records carrying a paged, filtered series browse query and the page of cards it returns, with
 * pagination figures derived from the total count, page and page size.
 */
using KavitaDiscordWeb.Pages;

namespace KavitaDiscordWeb.Services;

public sealed record LibraryBrowseRequest(
    int UserId,
    LibraryAccessScope Scope,
    string Query,
    int? LibraryId,
    string Status,
    string Sort,
    int Page,
    int PageSize,
    IReadOnlyCollection<int>? RestrictToSeriesIds = null,
    bool IncludeMatchingIds = false);

public sealed record LibraryBrowseResult(
    IReadOnlyList<BrowseCard> Cards,
    int TotalCount,
    int Page,
    int PageSize,
    IReadOnlyList<int>? MatchingSeriesIds = null)
{
    /// <summary>
    /// Reports page 1 with a zero total, so TotalPages is 0 and neither navigation flag is set.
    /// </summary>
    public static LibraryBrowseResult Empty(int pageSize) =>
        new([], 0, 1, pageSize, []);

    public int TotalPages => TotalCount == 0 ? 0 : (int)Math.Ceiling(TotalCount / (double)PageSize);
    /// <summary>
    /// With 45 results and PageSize 20, page 2 shows 21–40, and page 3 shows 41–45 because
    /// LastResultNumber is capped at TotalCount.
    /// </summary>
    public int FirstResultNumber => TotalCount == 0 ? 0 : ((Page - 1) * PageSize) + 1;
    public int LastResultNumber => Math.Min(Page * PageSize, TotalCount);
    public bool HasPreviousPage => Page > 1;
    public bool HasNextPage => Page < TotalPages;
}
