using System.Text.Json;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Owns the persisted MangaBaka "readers also like" cache.
///
/// The Discover page only ever reads this cache via GetCachedRecommendationsAsync — it
/// never reaches MangaBaka. Fetching happens in the refresh run, on a bounded schedule from
/// <see cref="RecommendationCacheRefreshService"/>, and in bounded on-demand warms.
/// </summary>
public class RecommendationCacheService
{
    /// <summary>
    /// How many "also liked" entries to fetch per seed.
    /// </summary>
    private const int RequestLimit = 12;

    /// <summary>
    /// Pause after a cache-miss fetch, so the run's cadence is predictable regardless of API speed.
    /// A cache hit needs none.
    /// </summary>
    private static readonly TimeSpan UncachedRequestDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Hard ceiling for on-demand warming.
    /// </summary>
    private static readonly TimeSpan OnDemandWarmBudget = TimeSpan.FromSeconds(6);

    /// <summary>
    /// How long an on-demand warm waits for the live-call gate before standing down.
    /// </summary>
    private static readonly TimeSpan OnDemandWarmLockWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Single-threads every warm/refresh that can call MangaBaka. The background job and an
    /// on-demand warm must never race: that would pay for the same seed twice.
    /// </summary>
    private static readonly SemaphoreSlim LiveCallGate = new(1, 1);

    /// <summary>
    /// The same options are used to write and to read ResultsJson. Changing them can leave older
    /// rows unreadable, and Deserialize would then return empty lists for them.
    /// </summary>
    private static readonly JsonSerializerOptions CacheJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly AppDbContext _appContext;
    private readonly KavitaDbContext _kavitaContext;
    private readonly SeriesMangaBakaResolver _resolver;
    private readonly MangaBakaApiClient _apiClient;
    private readonly ILogger<RecommendationCacheService> _logger;

    public RecommendationCacheService(
        AppDbContext appContext,
        KavitaDbContext kavitaContext,
        SeriesMangaBakaResolver resolver,
        MangaBakaApiClient apiClient,
        ILogger<RecommendationCacheService> logger)
    {
        _appContext = appContext;
        _kavitaContext = kavitaContext;
        _resolver = resolver;
        _apiClient = apiClient;
        _logger = logger;
    }

    /// <summary>
    /// Refreshes the cache for every series the users have actually read that resolves to a
    /// MangaBaka id. This is the entire body of the background job.
    /// </summary>
    public async Task<RecommendationCacheRefreshResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // When disabled, the run makes no Kavita query, no API call and no save.
        if (!await IsDiscoverEnabledAsync(cancellationToken))
        {
            _logger.LogDebug("Discover is disabled; skipping recommendation cache refresh.");
            return RecommendationCacheRefreshResult.Skipped();
        }

        // Read-history seeds only: series with no pages read are not fetched.
        var seriesIds = await _kavitaContext.AppUserProgresses
            .AsNoTracking()
            .Where(progress => progress.PagesRead > 0)
            .Select(progress => progress.SeriesId)
            .Distinct()
            .ToListAsync(cancellationToken);

        if (seriesIds.Count == 0)
        {
            return RecommendationCacheRefreshResult.Empty();
        }

        var resolutions = await _resolver.ResolveAsync(seriesIds, cancellationToken, true);
        // Several Kavita series can resolve to one MangaBaka id. Distinct makes each id cost at
        // most one call per run.
        var seedMangaBakaIds = resolutions.Values
            .Where(resolution => resolution.HasMatch)
            .Select(resolution => resolution.MangaBakaSeriesId!.Value)
            .Distinct()
            .ToList();

        if (seedMangaBakaIds.Count == 0)
        {
            return RecommendationCacheRefreshResult.Empty();
        }

        var ttl = await GetTtlAsync(cancellationToken);
        // With the default 168-hour TTL, a row fetched 8 days ago is older than the cutoff and is
        // refetched, while a row fetched 6 days ago is left alone.
        var freshCutoffUtc = DateTime.UtcNow - ttl;
        var runBudget = await GetRunBudgetAsync(cancellationToken);

        var fetched = 0;
        var failed = 0;
        var rateLimited = false;
        var budgetReached = false;
        List<int> staleSeedIds;

        // Serialized against on-demand warms: two runs racing would double-pay the same seed.
        await LiveCallGate.WaitAsync(cancellationToken);
        // The deadline starts only once the gate is held, so time spent waiting behind an
        // on-demand warm does not use up the run budget.
        var deadlineUtc = DateTime.UtcNow + runBudget;
        try
        {
            // Tracked on purpose: UpsertCacheRow edits these entities in place, and the single
            // SaveChangesAsync below persists those edits. Read under the gate so rows saved by
            // an on-demand warm are seen.
            var existing = await _appContext.MangaBakaReadersAlsoLikeCaches
                .Where(row => seedMangaBakaIds.Contains(row.SeedMangaBakaSeriesId))
                .ToDictionaryAsync(row => row.SeedMangaBakaSeriesId, cancellationToken);

            // Only stale-or-missing seeds get a call; fresh ones cost nothing.
            // Oldest-first, so a budget-truncated run still converges across successive ticks.
            staleSeedIds = seedMangaBakaIds
                .Where(id => !existing.TryGetValue(id, out var row) || row.FetchedAtUtc < freshCutoffUtc)
                .OrderBy(id => existing.TryGetValue(id, out var row) ? row.FetchedAtUtc : DateTime.MinValue)
                .ToList();

            foreach (var seedId in staleSeedIds)
            {
                if (cancellationToken.IsCancellationRequested) break;

                // The budget is checked before each call, not during one, so a slow last request
                // can finish after the deadline.
                if (DateTime.UtcNow >= deadlineUtc)
                {
                    budgetReached = true;
                    break;
                }

                var result = await _apiClient.GetReadersAlsoLikeAsync(seedId, RequestLimit, cancellationToken);

                if (result.Outcome == ReadersAlsoLikeOutcome.RateLimited)
                {
                    rateLimited = true;
                    _logger.LogWarning(
                        "Stopping Discover cache refresh early — MangaBaka rate limit hit after {Fetched} fetch(es).",
                        fetched);
                    break;
                }

                if (result.Outcome == ReadersAlsoLikeOutcome.Error)
                {
                    // API failure is distinct from "no recommendations".
                    failed++;
                    // An errored seed's row is left untouched, so it stays stale and is picked up
                    // again next run.
                    continue;
                }

                UpsertCacheRow(existing, seedId, result.Recommendations);
                fetched++;

                // Only live requests get the pause; cache hits do not.
                if (!result.WasCached && DateTime.UtcNow + UncachedRequestDelay < deadlineUtc)
                {
                    await Task.Delay(UncachedRequestDelay, cancellationToken);
                }
            }

            // The save happens once, before the gate is released. Every upsert from the loop is written
            // here together.
            await _appContext.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            LiveCallGate.Release();
        }

        _logger.LogDebug(
            "Discover cache refresh: {Seeds} seed(s), {Stale} stale, {Fetched} fetched, {Failed} failed{Stopped}.",
            seedMangaBakaIds.Count, staleSeedIds.Count, fetched, failed,
            rateLimited ? ", rate-limited" : budgetReached ? ", budget reached" : string.Empty);

        return new RecommendationCacheRefreshResult(
            seedMangaBakaIds.Count, staleSeedIds.Count, fetched, failed, rateLimited);
    }

    /// <summary>
    /// Warms the cache for the given MangaBaka seeds if they are stale or absent.
    ///
    /// This is the on-demand top-up: <see cref="GetCachedRecommendationsAsync"/> never calls the
    /// API. It is best-effort and self-bounded — a few seconds and the live-call gate — so it
    /// cannot hold a page load for long. When it cannot warm (gate busy, budget spent) it simply returns.
    /// </summary>
    /// <param name="sharedDeadlineUtc">
    /// An overall deadline this warm must respect. When null the warm is
    /// bounded by its own <see cref="OnDemandWarmBudget"/> alone.
    /// </param>
    public async Task WarmSeedsAsync(
        IReadOnlyCollection<int> seedMangaBakaIds,
        CancellationToken cancellationToken = default,
        DateTime? sharedDeadlineUtc = null)
    {
        // Non-positive and duplicate ids are dropped. Empty input, or Discover disabled, returns
        // before touching the gate.
        var ids = seedMangaBakaIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0 || !await IsDiscoverEnabledAsync(cancellationToken))
        {
            return;
        }

        // The shared deadline always wins over this warm's own budget — it must never extend it.
        var deadlineUtc = DateTime.UtcNow + OnDemandWarmBudget;
        // The deadline is the earlier of the two. With the 6 s budget, a shared deadline 3 s away
        // gives 3 s, and one 10 s away still gives 6 s.
        if (sharedDeadlineUtc is { } overall && overall < deadlineUtc)
        {
            deadlineUtc = overall;
        }
        if (DateTime.UtcNow >= deadlineUtc)
        {
            return;
        }

        // Waits at most 2 s. The deadline is already fixed, so time spent waiting here comes out
        // of the fetch window.
        if (!await LiveCallGate.WaitAsync(OnDemandWarmLockWait, cancellationToken))
        {
            _logger.LogDebug("On-demand Discover warm skipped — another warm/refresh holds the live-call gate.");
            return;
        }

        try
        {
            var ttl = await GetTtlAsync(cancellationToken);
            var freshCutoffUtc = DateTime.UtcNow - ttl;

            var existing = await _appContext.MangaBakaReadersAlsoLikeCaches
                .Where(row => ids.Contains(row.SeedMangaBakaSeriesId))
                .ToDictionaryAsync(row => row.SeedMangaBakaSeriesId, cancellationToken);

            // Unlike the scheduled refresh, there is no oldest-first ordering; seeds are tried in
            // the caller's order.
            var staleSeedIds = ids
                .Where(id => !existing.TryGetValue(id, out var row) || row.FetchedAtUtc < freshCutoffUtc)
                .ToList();
            if (staleSeedIds.Count == 0)
            {
                return;
            }

            var fetched = 0;
            foreach (var seedId in staleSeedIds)
            {
                if (cancellationToken.IsCancellationRequested || DateTime.UtcNow >= deadlineUtc)
                {
                    break;
                }

                var result = await _apiClient.GetReadersAlsoLikeAsync(seedId, RequestLimit, cancellationToken);
                if (result.Outcome == ReadersAlsoLikeOutcome.RateLimited)
                {
                    _logger.LogWarning(
                        "On-demand Discover warm stopped — MangaBaka rate limit hit after {Fetched} fetch(es).",
                        fetched);
                    break;
                }

                if (result.Outcome == ReadersAlsoLikeOutcome.Error)
                {
                    continue; // leave the seed stale; a later warm or refresh retries it
                }

                UpsertCacheRow(existing, seedId, result.Recommendations);
                fetched++;

                if (!result.WasCached && DateTime.UtcNow + UncachedRequestDelay < deadlineUtc)
                {
                    await Task.Delay(UncachedRequestDelay, cancellationToken);
                }
            }

            // Errors and rate limits change no rows, so nothing is saved unless at least one
            // upsert happened.
            if (fetched > 0)
            {
                await _appContext.SaveChangesAsync(cancellationToken);
            }

            _logger.LogDebug(
                "On-demand Discover warm: {Stale} stale seed(s), {Fetched} fetched.",
                staleSeedIds.Count, fetched);
        }
        finally
        {
            // The early return for no stale seeds also passes through here, so the gate is always
            // released once acquired.
            LiveCallGate.Release();
        }
    }

    /// <summary>
    /// Reads the cache for the given MangaBaka seeds. Pure read — never calls MangaBaka,
    /// so it is safe on every page render. Seeds with no cache row are simply absent from
    /// the result; stale rows are returned as-is.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, IReadOnlyList<ReadersAlsoLikeRecommendation>>> GetCachedRecommendationsAsync(
        IReadOnlyCollection<int> seedMangaBakaIds,
        CancellationToken cancellationToken = default)
    {
        // Same filtering as WarmSeedsAsync: non-positive ids never match a row.
        var ids = seedMangaBakaIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<int, IReadOnlyList<ReadersAlsoLikeRecommendation>>();
        }

        var rows = await _appContext.MangaBakaReadersAlsoLikeCaches
            .AsNoTracking()
            .Where(row => ids.Contains(row.SeedMangaBakaSeriesId))
            .Select(row => new { row.SeedMangaBakaSeriesId, row.ResultsJson })
            .ToListAsync(cancellationToken);

        var result = new Dictionary<int, IReadOnlyList<ReadersAlsoLikeRecommendation>>(rows.Count);
        foreach (var row in rows)
        {
            // A row that fails to parse comes back as an empty list, the same as a seed that
            // really had no recommendations.
            result[row.SeedMangaBakaSeriesId] = Deserialize(row.ResultsJson);
        }

        return result;
    }

    private async Task<TimeSpan> GetPopularityTtlAsync(CancellationToken cancellationToken)
    {
        var raw = await GetSettingValueAsync("discover_popularity_ttl_hours", cancellationToken);
        var hours = int.TryParse(raw, out var parsed) && parsed > 0 ? parsed : 24;
        return TimeSpan.FromHours(hours);
    }

    private async Task<int> GetFetchLimitAsync(CancellationToken cancellationToken)
    {
        var raw = await GetSettingValueAsync("discover_popularity_fetch_limit", cancellationToken);
        return int.TryParse(raw, out var parsed) && parsed > 0 ? Math.Clamp(parsed, 1, 100) : 100;
    }

    private async Task<int> GetHighestRatedFloorAsync(CancellationToken cancellationToken)
    {
        var raw = await GetSettingValueAsync("discover_highest_rated_floor", cancellationToken);
        return int.TryParse(raw, out var parsed) && parsed > 0 ? Math.Clamp(parsed, 0, 100) : 70;
    }

    private void UpsertCacheRow(
        Dictionary<int, MangaBakaReadersAlsoLikeCache> existing,
        int seedId,
        IReadOnlyList<ReadersAlsoLikeRecommendation> recommendations)
    {
        var json = JsonSerializer.Serialize(recommendations, CacheJsonOptions);
        // The timestamp is the upsert time even when the API client reports the result as cached.
        var fetchedAtUtc = DateTime.UtcNow;

        if (existing.TryGetValue(seedId, out var row))
        {
            row.ResultsJson = json;
            row.RecommendationCount = recommendations.Count;
            row.FetchedAtUtc = fetchedAtUtc;
            return;
        }

        // A miss still gets a row — a "no recommendations" seed must record its last-checked
        // timestamp, or every run would re-request it forever.
        var created = new MangaBakaReadersAlsoLikeCache
        {
            SeedMangaBakaSeriesId = seedId,
            ResultsJson = json,
            RecommendationCount = recommendations.Count,
            FetchedAtUtc = fetchedAtUtc,
        };
        _appContext.MangaBakaReadersAlsoLikeCaches.Add(created);
        // Keeping the dictionary in step with the context means a repeat upsert of this seed
        // modifies the added entity instead of adding a second row.
        existing[seedId] = created;
    }

    private static List<ReadersAlsoLikeRecommendation> Deserialize(string json)
    {
        try
        {
            // A stored JSON null also yields an empty list, so callers never receive null.
            return JsonSerializer.Deserialize<List<ReadersAlsoLikeRecommendation>>(json, CacheJsonOptions)
                   ?? new List<ReadersAlsoLikeRecommendation>();
        }
        catch (JsonException)
        {
            return new List<ReadersAlsoLikeRecommendation>();
        }
    }

    private async Task<bool> IsDiscoverEnabledAsync(CancellationToken cancellationToken)
    {
        var raw = await GetSettingValueAsync("discover_enabled", cancellationToken);
        // Only a value that parses as false disables Discover. A missing or unparseable setting
        // counts as enabled.
        return !bool.TryParse(raw, out var enabled) || enabled;
    }

    private async Task<TimeSpan> GetTtlAsync(CancellationToken cancellationToken)
    {
        var raw = await GetSettingValueAsync("discover_readers_also_like_ttl_hours", cancellationToken);
        // A missing, non-numeric, zero or negative value falls back to 168 hours (7 days).
        var hours = int.TryParse(raw, out var parsed) && parsed > 0 ? parsed : 168;
        return TimeSpan.FromHours(hours);
    }

    private async Task<TimeSpan> GetRunBudgetAsync(CancellationToken cancellationToken)
    {
        var raw = await GetSettingValueAsync("discover_cache_refresh_budget_minutes", cancellationToken);
        // A missing, non-numeric, zero or negative value falls back to 8 minutes per run.
        var minutes = int.TryParse(raw, out var parsed) && parsed > 0 ? parsed : 8;
        return TimeSpan.FromMinutes(minutes);
    }

    /// <summary>
    /// No matching setting row gives null, which every caller treats as "use the default".
    /// </summary>
    private Task<string?> GetSettingValueAsync(string key, CancellationToken cancellationToken) =>
        _appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == key)
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);
}
