/*
 * Builds two discovery views for a reader, limited to the libraries they can reach and filtered by
 * Safe Mode. The "because you read" path takes recently read series as seeds, maps them to
 * MangaBaka ids, warms and reads cached recommendations, and maps the suggested ids back to owned,
 * unstarted Kavita series. It then groups them into one row per seed. The highest-rated path
 * filters projected ratings into bands, orders them by the chosen sort and pages the result. Both
 * paths use the same name, library and colour fallbacks when building cards, and tunable sizes
 * come from application settings.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace KavitaDiscordWeb.Services;

public class RecommendationService
{
    // Maximum number of recommended titles kept in one seed row.
    private const int DefaultPerSeedCap = 24;
    // Smallest number of seeds resolved per pass of the seed walk.
    private const int MinBackfillBatch = 4;
    // Upper bound on how long a live request waits for on-demand seed warming
    // (see RecommendationCacheService.WarmSeedsAsync(sharedDeadlineUtc:)).
    private static readonly TimeSpan OnDemandWarmAllowance = TimeSpan.FromSeconds(8);

    private readonly KavitaDbContext _kavitaContext;
    private readonly LibraryAccessService _libraryAccessService;
    private readonly SeriesMangaBakaResolver _resolver;
    private readonly RecommendationCacheService _cacheService;
    private readonly DiscoverProjectionService _projectionService;
    private readonly AppDbContext _appContext;
    private readonly ILogger<RecommendationService> _logger;

    public RecommendationService(
        KavitaDbContext kavitaContext,
        LibraryAccessService libraryAccessService,
        SeriesMangaBakaResolver resolver,
        RecommendationCacheService cacheService,
        DiscoverProjectionService projectionService,
        AppDbContext appContext,
        ILogger<RecommendationService> logger)
    {
        _kavitaContext = kavitaContext;
        _libraryAccessService = libraryAccessService;
        _resolver = resolver;
        _cacheService = cacheService;
        _projectionService = projectionService;
        _appContext = appContext;
        _logger = logger;
    }

    /// <summary>
    /// Returns NoLibraryAccess, NoReadingHistory or NoRecommendations when a stage yields nothing,
    /// otherwise Ok with at most targetRows seed rows. Each row holds up to DefaultPerSeedCap
    /// cards.
    /// </summary>
    public async Task<RecommendationResult> GetBecauseYouReadAsync(
        int userId,
        CancellationToken cancellationToken = default)
    {
        var scope = await _libraryAccessService.ResolveScopeAsync(userId, cancellationToken);
        if (scope.LibraryIds.Count == 0)
        {
            return RecommendationResult.NoLibraryAccess;
        }

        // Each setting falls back to its default when it is missing, unparsable or not positive,
        // so none of these can be zero or negative.
        var minRows = await GetIntSettingAsync("discover_seed_count", 8, cancellationToken);
        var maxRows = await GetIntSettingAsync("discover_seed_max_count", 16, cancellationToken);
        var poolSize = await GetIntSettingAsync("discover_seed_pool_size", 80, cancellationToken);
        var recentCount = await GetIntSettingAsync("discover_seed_recent_count", 3, cancellationToken);
        // Keeps the clamp below valid, because Math.Clamp throws when the maximum is below the
        // minimum.
        if (maxRows < minRows)
        {
            maxRows = minRows;
        }

        // Asks for at least minRows ids, so a small pool-size setting cannot starve the row
        // target.
        var poolIds = await _libraryAccessService.GetRecentlyReadSeriesIdsAsync(
            userId,
            scope.LibraryIds,
            Math.Max(minRows, poolSize),
            cancellationToken);
        // Filtering happens before the empty check, so a history made only of blocked series
        // reports NoReadingHistory.
        poolIds = scope.SafeMode.FilterSeries(poolIds, id => id);
        if (poolIds.Count == 0)
        {
            return RecommendationResult.NoReadingHistory;
        }

        // The row target is half the recent pool, floored at the minimum and bounded by the
        // configured ceiling.
        var targetRows = Math.Clamp(poolIds.Count / 2, minRows, maxRows);

        // The row target above works like this: a pool of 30 with defaults 8 and 16 gives 30 / 2 =
        // 15 rows, and a pool of 6 is floored to 8.
        var orderedSeedIds = OrderRotatingSeeds(poolIds, recentCount, userId);
        // Series the reader has begun are later excluded as candidates, so only unstarted titles
        // are suggested.
        var startedIds = await _libraryAccessService.GetStartedSeriesIdsAsync(userId, scope.LibraryIds, cancellationToken);
        // Safe mode is a read boundary: blocked rows are never recommended as sources or suggestions.
        var accessibleSet = scope.SafeMode.FilterSeries(
            await _libraryAccessService.GetAccessibleSeriesIdsAsync(scope.LibraryIds, cancellationToken),
            id => id).ToHashSet();

        // One absolute deadline for all on-demand seed warming done by this request.
        var warmDeadlineUtc = DateTime.UtcNow + OnDemandWarmAllowance;

        // Holds every MangaBaka id already used as a seed. It drops a second Kavita series that
        // resolves to the same id, and stops a seed from being suggested in another seed's row.
        var seedMangaBakaIdSet = new HashSet<int>();
        // The first Kavita series seen for a MangaBaka id wins, because of TryAdd.
        var seedKavitaByMangaBaka = new Dictionary<int, int>();
        var recommendationsBySeed = new Dictionary<int, IReadOnlyList<ReadersAlsoLikeRecommendation>>();
        var candidateKavitaByMangaBaka = new Dictionary<int, int>();
        // Each suggested MangaBaka id is projected at most once per request, even when no owned
        // match was found, so later batches skip the repeat lookup.
        var reverseAttempted = new HashSet<int>();
        var rowsFilled = 0;
        var nextSeedIndex = 0;

        // Walk the seed pool in batches until enough seeds have produced at least one
        // owned, unstarted candidate, or the pool runs out.
        while (rowsFilled < targetRows && nextSeedIndex < orderedSeedIds.Count)
        {
            // Batches shrink as rows fill but never drop below MinBackfillBatch. For example, a
            // target of 15 with 13 filled still takes 4 seeds. The last batch may be shorter when
            // the pool runs out, and nextSeedIndex advances by the real count.
            var batch = orderedSeedIds
                .Skip(nextSeedIndex)
                .Take(Math.Max(targetRows - rowsFilled, MinBackfillBatch))
                .ToList();
            nextSeedIndex += batch.Count;

            var resolutions = await _resolver.ResolveAsync(batch, cancellationToken, true);
            var batchMangaBakaIds = new List<int>();
            foreach (var seriesId in batch)
            {
                // HashSet.Add returns false for a MangaBaka id already seeded, so duplicates
                // neither warm twice nor get a second row.
                if (resolutions.TryGetValue(seriesId, out var resolution)
                    && resolution.HasMatch
                    && seedMangaBakaIdSet.Add(resolution.MangaBakaSeriesId!.Value))
                {
                    batchMangaBakaIds.Add(resolution.MangaBakaSeriesId.Value);
                    seedKavitaByMangaBaka.TryAdd(resolution.MangaBakaSeriesId.Value, seriesId);
                }
            }

            if (batchMangaBakaIds.Count != 0)
            {
                // Every batch passes the same absolute deadline, so later batches get only what
                // time earlier warming left.
                await _cacheService.WarmSeedsAsync(batchMangaBakaIds, cancellationToken, sharedDeadlineUtc: warmDeadlineUtc);
                var batchRecommendations = await _cacheService.GetCachedRecommendationsAsync(batchMangaBakaIds, cancellationToken);

                var lookupIds = new List<int>();
                foreach (var recommendation in batchRecommendations.Values.SelectMany(list => list))
                {
                    // Ids that are already seeds are not looked up. An id projected here may still
                    // become a seed in a later batch; the seed checks below exclude it from rows
                    // at that point.
                    if (!seedMangaBakaIdSet.Contains(recommendation.MangaBakaSeriesId)
                        && reverseAttempted.Add(recommendation.MangaBakaSeriesId))
                    {
                        lookupIds.Add(recommendation.MangaBakaSeriesId);
                    }
                }

                if (lookupIds.Count > 0)
                {
                    var projected = await _projectionService.GetByMangaBakaIdsAsync(lookupIds, cancellationToken);
                    foreach (var (mangaBakaId, entries) in projected)
                    {
                        foreach (var kavitaSeriesId in entries.Select(entry => entry.KavitaSeriesId))
                        {
                            // Only the first projected entry that is accessible after Safe Mode
                            // and not started is kept per MangaBaka id. The break stops scanning
                            // other Kavita copies of the same title.
                            if (accessibleSet.Contains(kavitaSeriesId) && !startedIds.Contains(kavitaSeriesId))
                            {
                                candidateKavitaByMangaBaka.TryAdd(mangaBakaId, kavitaSeriesId);
                                break;
                            }
                        }
                    }
                }

                // A seed counts as a filled row when at least one of its suggestions has a
                // candidate from any batch so far. The count drives the loop, not the final row
                // list.
                foreach (var (seedMangaBakaId, recommendations) in batchRecommendations)
                {
                    recommendationsBySeed[seedMangaBakaId] = recommendations;
                    if (recommendations.Any(recommendation =>
                            !seedMangaBakaIdSet.Contains(recommendation.MangaBakaSeriesId)
                            && candidateKavitaByMangaBaka.ContainsKey(recommendation.MangaBakaSeriesId)))
                    {
                        rowsFilled++;
                    }
                }
            }
        }

        // Without any seed lists or any owned, unstarted candidate, no row could hold a card.
        if (recommendationsBySeed.Count == 0 || candidateKavitaByMangaBaka.Count == 0)
        {
            return RecommendationResult.NoRecommendations;
        }

        // How many times each candidate appears across all seed recommendation lists.
        var seedHitCountByMangaBaka = new Dictionary<int, int>();
        // A candidate listed by three seeds gets a count of 3. The count is shown on every card
        // for that candidate, whichever row it sits in.
        foreach (var recommendations in recommendationsBySeed.Values)
        {
            foreach (var recommendation in recommendations)
            {
                if (candidateKavitaByMangaBaka.ContainsKey(recommendation.MangaBakaSeriesId))
                {
                    seedHitCountByMangaBaka[recommendation.MangaBakaSeriesId] =
                        seedHitCountByMangaBaka.GetValueOrDefault(recommendation.MangaBakaSeriesId) + 1;
                }
            }
        }

        // Distinct is needed because two MangaBaka ids can map to the same Kavita series.
        var candidateSeriesIds = candidateKavitaByMangaBaka.Values.Distinct().ToList();
        var seriesById = await _kavitaContext.Series.AsNoTracking()
            .Where(series => candidateSeriesIds.Contains(series.Id))
            .ToDictionaryAsync(series => series.Id, cancellationToken);

        // Only seeds that produced recommendation lists are loaded, through the Kavita id recorded
        // when they were resolved.
        var seedKavitaIds = recommendationsBySeed.Keys
            .Select(seedMangaBakaId => seedKavitaByMangaBaka.TryGetValue(seedMangaBakaId, out var seedId) ? seedId : (int?)null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();
        var seedSeriesById = await _kavitaContext.Series.AsNoTracking()
            .Where(series => seedKavitaIds.Contains(series.Id))
            .ToDictionaryAsync(series => series.Id, cancellationToken);

        var seedGroups = new List<SeedGroup>();
        foreach (var (seedMangaBakaId, recommendations) in recommendationsBySeed)
        {
            // A seed whose Kavita row is no longer in the database is skipped, along with its
            // suggestions.
            if (!seedKavitaByMangaBaka.TryGetValue(seedMangaBakaId, out var seedSeriesId)
                || !seedSeriesById.TryGetValue(seedSeriesId, out var seedSeries))
            {
                continue;
            }

            var cards = new List<RecommendedSeries>();
            var addedSeriesIds = new HashSet<int>();
            // Higher score goes first, and shared users break ties, so the per-seed cap keeps the
            // strongest suggestions.
            foreach (var recommendation in recommendations
                         .OrderByDescending(recommendation => recommendation.Score)
                         .ThenByDescending(recommendation => recommendation.SharedUsers))
            {
                // A suggestion is skipped when it is itself a seed, has no owned candidate, has no
                // loaded series row, or maps to a Kavita series already shown in this row.
                if (seedMangaBakaIdSet.Contains(recommendation.MangaBakaSeriesId)
                    || !candidateKavitaByMangaBaka.TryGetValue(recommendation.MangaBakaSeriesId, out var candidateSeriesId)
                    || !seriesById.TryGetValue(candidateSeriesId, out var series)
                    || !addedSeriesIds.Add(candidateSeriesId))
                {
                    continue;
                }

                var library = scope.LibrariesById.GetValueOrDefault(series.LibraryId);
                // A missing name falls back to the localized name, then to "Series {id}". A
                // missing library falls back to "Library {id}". An invalid colour becomes null.
                cards.Add(new RecommendedSeries(
                    series.Id,
                    series.Name ?? series.LocalizedName ?? $"Series {series.Id}",
                    series.CoverImage,
                    library?.Name ?? $"Library {series.LibraryId}",
                    SanitizeCssColor(library?.PrimaryColor),
                    recommendation.Score,
                    seedHitCountByMangaBaka.GetValueOrDefault(recommendation.MangaBakaSeriesId, 1)));
                // Stops at DefaultPerSeedCap cards per row.
                if (cards.Count >= DefaultPerSeedCap)
                {
                    break;
                }
            }

            // A seed whose suggestions were all filtered out produces no row.
            if (cards.Count == 0)
            {
                continue;
            }

            var seedLibrary = scope.LibrariesById.GetValueOrDefault(seedSeries.LibraryId);
            seedGroups.Add(new SeedGroup(
                seedSeries.Id,
                seedSeries.Name ?? seedSeries.LocalizedName ?? $"Series {seedSeries.Id}",
                seedSeries.CoverImage,
                SanitizeCssColor(seedLibrary?.PrimaryColor),
                cards));
        }

        // Rows are ranked by their best card score. Take trims back to targetRows, because the
        // last batch can fill more rows than needed.
        var rows = seedGroups
            .OrderByDescending(group => group.Recommendations.Count > 0
                ? group.Recommendations.Max(card => card.Score)
                : 0d)
            .Take(targetRows)
            .ToList();

        // nextSeedIndex equals the number of seeds pulled from the pool, whether or not they
        // resolved.
        _logger.LogDebug(
            "Discover assembly for user {UserId}: target {Target} row(s), {Attempted}/{Pool} seed(s) attempted, {Candidates} owned-unstarted candidate(s), {Groups} seed group(s).",
            userId,
            targetRows,
            nextSeedIndex,
            orderedSeedIds.Count,
            candidateKavitaByMangaBaka.Count,
            rows.Count);

        return rows.Count > 0 ? RecommendationResult.Ok(rows) : RecommendationResult.NoRecommendations;
    }

    /// <summary>
    /// One page of the reader's highest-rated series in the given band, with the count of every
    /// band, after library scope and Safe Mode.
    /// </summary>
    public async Task<HighestRatedPage> GetHighestRatedAsync(
        int userId,
        RatingBand band,
        HighestRatedSort sort,
        int page,
        int pageSize,
        IReadOnlyList<RatingBand> allBands,
        CancellationToken cancellationToken = default)
    {
        var scope = await _libraryAccessService.ResolveScopeAsync(userId, cancellationToken);
        if (scope.LibraryIds.Count == 0)
        {
            return HighestRatedPage.Empty;
        }

        // Filters by both series id and library id before any counting, so totals and band counts
        // already leave out blocked series.
        var rated = scope.SafeMode.FilterSeries(
            await _projectionService.GetRatedSeriesAsync(scope.LibraryIds, cancellationToken),
            candidate => candidate.KavitaSeriesId,
            candidate => candidate.LibraryId);
        var countsByBand = allBands.ToDictionary(
            candidateBand => candidateBand.Key,
            candidateBand => rated.Count(candidate => candidateBand.Contains(candidate.DisplayedRating)));
        var matches = OrderHighestRated(rated.Where(candidate => band.Contains(candidate.DisplayedRating)).ToList(), sort, userId);
        var (resolvedPage, pageCount, skip) = ResolveHighestRatedPaging(matches.Count, page, pageSize);
        // Uses the same minimum page size of 1 as the paging helper, so skip and take agree.
        var pageItems = matches.Skip(skip).Take(Math.Max(1, pageSize)).ToList();

        var pageIds = pageItems.Select(candidate => candidate.KavitaSeriesId).ToList();
        var seriesById = await _kavitaContext.Series.AsNoTracking()
            .Where(series => pageIds.Contains(series.Id))
            .ToDictionaryAsync(series => series.Id, cancellationToken);
        // Candidates whose series row is missing are dropped, so a page can hold fewer cards than
        // pageItems while the reported range still counts pageItems.
        var cards = pageItems
            .Where(candidate => seriesById.ContainsKey(candidate.KavitaSeriesId))
            .Select(candidate =>
            {
                var series = seriesById[candidate.KavitaSeriesId];
                var library = scope.LibrariesById.GetValueOrDefault(series.LibraryId);
                return new DiscoveryCard(
                    series.Id,
                    series.Name ?? series.LocalizedName ?? $"Series {series.Id}",
                    series.CoverImage,
                    library?.Name ?? $"Library {series.LibraryId}",
                    SanitizeCssColor(library?.PrimaryColor),
                    candidate.Rating,
                    candidate.Year);
            })
            .ToList();

        // For 45 matches, page size 20 and page 3, skip is 40 and the range is 41 to 45. With no
        // matches, both range ends are 0.
        return new HighestRatedPage(
            cards,
            countsByBand,
            rated.Count,
            matches.Count,
            resolvedPage,
            pageCount,
            matches.Count == 0 ? 0 : skip + 1,
            skip + pageItems.Count);
    }

    private sealed record HighestRatedCandidate(int KavitaSeriesId, double Rating, int? Year, int LiveRank);

    // Final ordering of the highest-rated list. KavitaSeriesId is the last tie-break in every
    // static branch, so no two distinct entries compare equal.
    internal static IReadOnlyList<ProjectedRatedSeries> OrderHighestRated(IReadOnlyList<ProjectedRatedSeries> candidates, HighestRatedSort sort, int userId)
    {
        // Any sort value other than Shuffle or Newest uses rating descending. Newest treats a
        // missing year as int.MinValue, so undated series go last.
        return sort switch
        {
            HighestRatedSort.Shuffle => ShuffleForToday(candidates, userId),
            HighestRatedSort.Newest => candidates
                .OrderByDescending(candidate => candidate.Year ?? int.MinValue)
                .ThenByDescending(candidate => candidate.Rating)
                .ThenBy(candidate => candidate.KavitaSeriesId)
                .ToArray(),
            _ => candidates.OrderByDescending(candidate => candidate.Rating).ThenBy(candidate => candidate.KavitaSeriesId).ToArray(),
        };
    }

    // Deterministic per user and UTC day: the same user sees the same shuffled order all day.
    internal static IReadOnlyList<ProjectedRatedSeries> ShuffleForToday(IReadOnlyList<ProjectedRatedSeries> candidates, int userId)
    {
        // Works on a copy, so the caller's list keeps its order. The loop is a Fisher-Yates
        // shuffle.
        var shuffled = candidates.ToArray();
        // Multiplication binds tighter than XOR, so the seed is (userId * 397) ^ day number. It
        // changes once per UTC day and matches the seed used by OrderRotatingSeeds.
        var seed = userId * 397 ^ DateOnly.FromDateTime(DateTime.UtcNow).DayNumber;
        var random = new Random(seed);
        for (var i = shuffled.Length - 1; i > 0; i--)
        {
            // Next(i + 1) returns 0 to i inclusive, which keeps every permutation reachable.
            var j = random.Next(i + 1);
            (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
        }
        return shuffled;
    }

    // Clamps the requested page into range and returns it with the total page count and the
    // number of items to skip.
    internal static (int Page, int TotalPages, int Skip) ResolveHighestRatedPaging(int matchCount, int requestedPage, int pageSize)
    {
        pageSize = Math.Max(1, pageSize);
        // Ceiling division: 45 matches at size 20 gives (45 + 19) / 20 = 3 pages. No matches gives
        // 0 pages.
        var totalPages = matchCount <= 0 ? 0 : (matchCount + pageSize - 1) / pageSize;
        // A requested page of 7 with 3 pages becomes 3, and 0 becomes 1. With 0 pages the page is
        // 1 and skip is 0.
        var page = Math.Clamp(requestedPage, 1, Math.Max(1, totalPages));
        return (page, totalPages, (page - 1) * pageSize);
    }

    // Keeps the most recent reads first, then rotates the rest of the pool in a per-user,
    // per-UTC-day order.
    internal static List<int> OrderRotatingSeeds(IReadOnlyList<int> pool, int recentCount, int userId)
    {
        // A pool of 2 with recentCount 3 keeps both entries fixed and shuffles nothing. A negative
        // count keeps none fixed.
        recentCount = Math.Clamp(recentCount, 0, pool.Count);
        var ordered = pool.Take(recentCount).ToList();
        var rest = pool.Skip(recentCount).ToList();
        // Uses the same per-user, per-UTC-day seed and Fisher-Yates loop as ShuffleForToday, so
        // the rotation is stable within a day.
        var seed = userId * 397 ^ DateOnly.FromDateTime(DateTime.UtcNow).DayNumber;
        var random = new Random(seed);
        for (var i = rest.Count - 1; i > 0; i--)
        {
            var j = random.Next(i + 1);
            (rest[i], rest[j]) = (rest[j], rest[i]);
        }
        ordered.AddRange(rest);
        return ordered;
    }

    /// <summary>
    /// A missing key reads as null, which fails TryParse. Values like "0" or "-3" also return the
    /// fallback.
    /// </summary>
    private async Task<int> GetIntSettingAsync(string key, int fallback, CancellationToken cancellationToken)
    {
        var value = await _appContext.ApplicationSettings.AsNoTracking()
            .Where(setting => setting.Key == key)
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);
        return int.TryParse(value, out var parsed) && parsed > 0 ? parsed : fallback;
    }

    /// <summary>
    /// Accepts only #rgb, #rrggbb or #rrggbbaa hex after trimming. " #1a2B3c " returns "#1a2B3c",
    /// while "red" or "#12345" returns null.
    /// </summary>
    private static string? SanitizeCssColor(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        var value = rawValue.Trim();
        if (!Regex.IsMatch(value, "^#(?:[0-9a-fA-F]{3}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$"))
        {
            return null;
        }

        return value;
    }
}
