/*
 * Pages through the Kavita series that fall inside a caller's library scope and returns browse
 * cards, the total count, the clamped page and, if asked, every matching series id in display
 * order. BrowseAsync first builds one filtered EF query covering libraries, restricted ids, a
 * single library, a name search and read status. It then takes one of three paths. Discovery sorts
 * load lightweight candidates, apply safe mode and order them in memory using facts from
 * DiscoverProjectionService, then load full rows only for the page. An active safe mode with a
 * plain sort loads every sorted row and filters it in memory. Otherwise sorting, counting and
 * paging all run in the database.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Pages;

namespace KavitaDiscordWeb.Services;

public class LibraryBrowseService
{
    private readonly KavitaDbContext _kavitaContext;
    private readonly DiscoverProjectionService _projectionService;

    public LibraryBrowseService(KavitaDbContext kavitaContext, DiscoverProjectionService projectionService)
    {
        _kavitaContext = kavitaContext;
        _projectionService = projectionService;
    }

    public async Task<LibraryBrowseResult> BrowseAsync(
        LibraryBrowseRequest request,
        CancellationToken cancellationToken = default)
    {
        var scope = request.Scope;
        var safeMode = scope.SafeMode;
        var sort = NormalizeSort(request.Sort);
        var status = NormalizeStatus(request.Status);
        // Both values are forced to at least 1, so a page of 0 or a negative page size becomes 1,
        // and the paging arithmetic below never sees zero.
        var pageSize = Math.Max(1, request.PageSize);
        var page = Math.Max(1, request.Page);

        var libraryIds = scope.LibraryIds.ToHashSet();
        // A null RestrictToSeriesIds means no restriction, while an empty list means nothing may
        // match, so the method returns an empty result without querying.
        if (libraryIds.Count == 0 || request.RestrictToSeriesIds?.Count == 0)
            return LibraryBrowseResult.Empty(pageSize);

        var query = _kavitaContext.Series
            .AsNoTracking()
            .Where(series => libraryIds.Contains(series.LibraryId));

        var restrictedIds = request.RestrictToSeriesIds;
        if (restrictedIds is { Count: > 0 })
            query = query.Where(series => restrictedIds.Contains(series.Id));

        if (request.LibraryId.HasValue)
            query = query.Where(series => series.LibraryId == request.LibraryId.Value);

        // The search text is reduced to lowercase letters and digits and matched as a substring of
        // NormalizedName; a null result applies no name filter.
        var normalizedQuery = NormalizeForSearch(request.Query);
        if (normalizedQuery is not null)
            query = query.Where(series =>
                series.NormalizedName != null && series.NormalizedName.Contains(normalizedQuery));

        // A series counts as started when this user has any progress row for it with PagesRead
        // above zero. "not-started" is the exact negation, so a series whose progress rows all
        // read zero pages counts as not started.
        if (status == "started")
            query = query.Where(series => _kavitaContext.AppUserProgresses.Any(progress =>
                progress.AppUserId == request.UserId &&
                progress.SeriesId == series.Id &&
                progress.PagesRead > 0));
        else if (status == "not-started")
            query = query.Where(series => !_kavitaContext.AppUserProgresses.Any(progress =>
                progress.AppUserId == request.UserId &&
                progress.SeriesId == series.Id &&
                progress.PagesRead > 0));

        if (IsDiscoverySort(sort))
        {
            // Only ids and title fields are projected, so loading the whole candidate set for
            // in-memory sorting stays cheap.
            var projectedCandidates = await query
                .Select(series => new LibraryBrowseCandidate(
                    series.Id,
                    series.LibraryId,
                    series.SortName,
                    series.Name,
                    series.LocalizedName))
                .ToListAsync(cancellationToken);

            var filteredProjectedCandidates = safeMode
                .FilterSeries(projectedCandidates, candidate => candidate.SeriesId, candidate => candidate.LibraryId)
                .ToList();

            // Sort facts are fetched for just the requested library when one is given, otherwise
            // for every library in scope.
            var sortFacts = await _projectionService.GetBrowseSortFactsAsync(
                request.LibraryId is null
                    ? libraryIds.ToList()
                    : [request.LibraryId.Value],
                cancellationToken);
            // Expects one facts row per series; ToDictionary throws if a KavitaSeriesId repeats.
            var sortFactsBySeriesId = sortFacts.ToDictionary(facts => facts.KavitaSeriesId);

            var orderedProjectedCandidates = OrderDiscoveryCandidates(
                filteredProjectedCandidates,
                sortFactsBySeriesId,
                sort,
                request.UserId,
                DateOnly.FromDateTime(DateTime.UtcNow));

            var totalProjectedCount = orderedProjectedCandidates.Count;
            page = ClampPage(page, totalProjectedCount, pageSize);

            var pageProjectedCandidates = orderedProjectedCandidates
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToList();
            var pageSeriesIds = pageProjectedCandidates.Select(candidate => candidate.SeriesId).ToList();

            // Full rows are loaded only for the ids on the current page, after ordering and paging
            // are done.
            var hydratedSeriesById = await _kavitaContext.Series
                .AsNoTracking()
                .Where(series => pageSeriesIds.Contains(series.Id))
                .ToDictionaryAsync(series => series.Id, cancellationToken);

            // A candidate whose row is no longer found is skipped, so the page can hold fewer
            // cards than pageSize while the total is unchanged.
            var discoveryCards = pageProjectedCandidates
                .Where(candidate => hydratedSeriesById.ContainsKey(candidate.SeriesId))
                .Select(candidate => BuildCard(hydratedSeriesById[candidate.SeriesId], scope))
                .ToList();

            return new LibraryBrowseResult(
                discoveryCards,
                totalProjectedCount,
                page,
                pageSize,
                request.IncludeMatchingIds
                    ? orderedProjectedCandidates.Select(candidate => candidate.SeriesId).ToList()
                    : null);
        }

        var orderedQuery = ApplyBrowseSort(query, sort);

        // Safe-mode filtering runs in memory through FilterSeries, so every sorted row is loaded
        // before counting and paging.
        if (safeMode.IsActive)
        {
            var candidates = await orderedQuery.ToListAsync(cancellationToken);
            var filtered = safeMode.FilterSeries(candidates, series => series.Id, series => series.LibraryId).ToList();

            var total = filtered.Count;
            page = ClampPage(page, total, pageSize);

            return new LibraryBrowseResult(
                filtered.Skip((page - 1) * pageSize).Take(pageSize).Select(series => BuildCard(series, scope)).ToList(),
                total,
                page,
                pageSize,
                request.IncludeMatchingIds ? filtered.Select(series => series.Id).ToList() : null);
        }

        List<int>? matchingIds = null;
        if (request.IncludeMatchingIds)
            matchingIds = await orderedQuery.Select(series => series.Id).ToListAsync(cancellationToken);

        // If the matching ids were already fetched, their count serves as the total and no
        // separate COUNT query is sent.
        var count = matchingIds?.Count ?? await query.CountAsync(cancellationToken);
        page = ClampPage(page, count, pageSize);
        var pageSeries = await orderedQuery.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken);

        return new LibraryBrowseResult(
            pageSeries.Select(series => BuildCard(series, scope)).ToList(),
            count,
            page,
            pageSize,
            matchingIds);
    }

    /// <summary>
    /// Trims and lowercases the input. Any unrecognised or null value falls back to "title".
    /// </summary>
    public static string NormalizeSort(string? rawValue) => rawValue?.Trim().ToLowerInvariant() switch
    {
        "newest" => "newest",
        "updated" => "updated",
        "rating" => "rating",
        "popular" => "popular",
        "publication-newest" => "publication-newest",
        "publication-oldest" => "publication-oldest",
        "shuffle" => "shuffle",
        _ => "title"
    };

    public static string NormalizeStatus(string? rawValue) => rawValue?.Trim().ToLowerInvariant() switch
    {
        "started" => "started",
        "not-started" => "not-started",
        _ => "all"
    };

    /// <summary>
    /// These sorts depend on projected facts or a computed key, so they are ordered in memory
    /// rather than in SQL.
    /// </summary>
    private static bool IsDiscoverySort(string sort) =>
        sort is "rating" or "popular" or "publication-newest" or "publication-oldest" or "shuffle";

    /// <summary>
    /// Keeps the page within range after filtering. Example: 45 items with pageSize 20 gives 3
    /// pages, so page 7 becomes 3. A total of 0 always yields page 1.
    /// </summary>
    private static int ClampPage(int page, int totalCount, int pageSize)
    {
        var pageCount = totalCount == 0 ? 0 : (int)Math.Ceiling(totalCount / (double)pageSize);
        return pageCount == 0 ? 1 : Math.Min(page, pageCount);
    }

    private static BrowseCard BuildCard(Series series, LibraryAccessScope scope)
    {
        // A library missing from the scope gives the fallback name "Library {id}" and a null
        // accent color.
        var library = scope.LibrariesById.GetValueOrDefault(series.LibraryId);
        return new BrowseCard
        {
            SeriesId = series.Id,
            Name = series.Name ?? series.LocalizedName ?? $"Series {series.Id}",
            CoverImage = series.CoverImage,
            LibraryName = library?.Name ?? $"Library {series.LibraryId}",
            LibraryAccentColor = SanitizeCssColor(library?.PrimaryColor)
        };
    }

    /// <summary>
    /// Each sort first puts candidates that lack the relevant fact last by ordering on 0 or 1. It
    /// then orders by the fact, then by TitleSortKey ignoring case, then by SeriesId, so equal keys
    /// still come out in a fixed order.
    /// </summary>
    internal static List<LibraryBrowseCandidate> OrderDiscoveryCandidates(
        IReadOnlyCollection<LibraryBrowseCandidate> candidates,
        IReadOnlyDictionary<int, ProjectedBrowseSortFacts> metadataBySeriesId,
        string sort,
        int userId,
        DateOnly utcDate)
    {
        ProjectedBrowseSortFacts? FactsFor(LibraryBrowseCandidate candidate) =>
            metadataBySeriesId.GetValueOrDefault(candidate.SeriesId);

        return sort switch
        {
            "rating" => candidates
                .OrderBy(candidate => FactsFor(candidate)?.Rating is null ? 1 : 0)
                .ThenByDescending(candidate => FactsFor(candidate)?.Rating)
                .ThenBy(candidate => candidate.TitleSortKey, StringComparer.OrdinalIgnoreCase)
                .ThenBy(candidate => candidate.SeriesId)
                .ToList(),
            "popular" => candidates
                .OrderBy(candidate => FactsFor(candidate)?.PopularityRank is null ? 1 : 0)
                .ThenBy(candidate => FactsFor(candidate)?.PopularityRank ?? int.MaxValue)
                .ThenByDescending(candidate => FactsFor(candidate)?.Rating)
                .ThenBy(candidate => candidate.TitleSortKey, StringComparer.OrdinalIgnoreCase)
                .ThenBy(candidate => candidate.SeriesId)
                .ToList(),
            "publication-newest" => candidates
                .OrderBy(candidate => FactsFor(candidate)?.Year is null ? 1 : 0)
                .ThenByDescending(candidate => FactsFor(candidate)?.Year)
                .ThenBy(candidate => candidate.TitleSortKey, StringComparer.OrdinalIgnoreCase)
                .ThenBy(candidate => candidate.SeriesId)
                .ToList(),
            "publication-oldest" => candidates
                .OrderBy(candidate => FactsFor(candidate)?.Year is null ? 1 : 0)
                .ThenBy(candidate => FactsFor(candidate)?.Year)
                .ThenBy(candidate => candidate.TitleSortKey, StringComparer.OrdinalIgnoreCase)
                .ThenBy(candidate => candidate.SeriesId)
                .ToList(),
            "shuffle" => candidates
                .OrderBy(candidate => DailyShuffleKey(candidate.SeriesId, userId, utcDate))
                .ThenBy(candidate => candidate.SeriesId)
                .ToList(),
            _ => candidates
                .OrderBy(candidate => candidate.TitleSortKey, StringComparer.OrdinalIgnoreCase)
                .ThenBy(candidate => candidate.SeriesId)
                .ToList()
        };
    }

    /// <summary>
    /// Derives a repeatable pseudo-random key from the series, user and day, so each user sees a
    /// different order that changes daily but stays stable across pages. The unchecked block lets
    /// casts of negative ints and the multiplications wrap instead of throwing.
    /// </summary>
    internal static uint DailyShuffleKey(int seriesId, int userId, DateOnly utcDate)
    {
        unchecked
        {
            var value = (uint)seriesId;
            value ^= (uint)userId * 0x9E3779B9u;
            value ^= (uint)utcDate.DayNumber * 0x85EBCA6Bu;
            // These xor-shift and multiply steps spread the bits of the combined value, so
            // consecutive series ids do not end up next to each other in the order.
            value ^= value >> 16;
            value *= 0x7FEB352Du;
            value ^= value >> 15;
            value *= 0x846CA68B;
            value ^= value >> 16;
            return value;
        }
    }

    /// <summary>
    /// These sorts run in the database. Titles use SortName with Name as a fallback, and the title
    /// sort adds Id as its final key.
    /// </summary>
    private static IOrderedQueryable<Series> ApplyBrowseSort(IQueryable<Series> query, string sort) => sort switch
    {
        "newest" => query.OrderByDescending(series => series.CreatedUtc).ThenBy(series => series.SortName ?? series.Name),
        "updated" => query.OrderByDescending(series => series.LastChapterAddedUtc)
            .ThenByDescending(series => series.LastModifiedUtc)
            .ThenBy(series => series.SortName ?? series.Name),
        _ => query.OrderBy(series => series.SortName ?? series.Name).ThenBy(series => series.Id)
    };

    /// <summary>
    /// Keeps only letters and digits, lowercased. Example: " Re:Zero 2 " becomes "rezero2". Input
    /// with no letters or digits, such as "!!!", returns null like blank input does.
    /// </summary>
    public static string? NormalizeForSearch(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
            return null;

        var buffer = new System.Text.StringBuilder(rawValue.Length);
        foreach (var ch in rawValue)
            if (char.IsLetterOrDigit(ch))
                buffer.Append(char.ToLowerInvariant(ch));

        return buffer.Length == 0 ? null : buffer.ToString();
    }

    /// <summary>
    /// Accepts only #rgb, #rrggbb or #rrggbbaa hex colors after trimming. Any other value returns
    /// null, so it never reaches the card's accent color.
    /// </summary>
    public static string? SanitizeCssColor(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
            return null;

        var trimmed = rawValue.Trim();
        return Regex.IsMatch(trimmed, "^#(?:[0-9a-fA-F]{3}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$") ? trimmed : null;
    }
}
