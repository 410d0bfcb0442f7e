using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Immutable view of MangaBaka's metadata for one Kavita series, taken from the discover
/// series projections.
/// </summary>
public sealed record MangaBakaFacts(
    double? Rating,
    int? PopularityRank,
    bool HasAnime,
    string Status,
    int? PublishedStartYear,
    int? PublicationSpanYears,
    int? PopularityMomentum)
{
    /// <summary>Whether the popularity rank exists and is within the given leaderboard tier.</summary>
    public bool IsRankedWithin(int rank) => PopularityRank is > 0 && PopularityRank.Value <= rank;

    /// <summary>Whether a known popularity rank falls outside the given leaderboard tier.</summary>
    public bool IsRankedBeyond(int rank) => PopularityRank is > 0 && PopularityRank.Value > rank;

    /// <summary>True when the MangaBaka status string matches, case-insensitively.</summary>
    public bool HasStatus(string status) => Status is not null && Status.Equals(status, StringComparison.OrdinalIgnoreCase);
}

/// <summary>The status strings MangaBaka publishes for a series.</summary>
public static class SeriesStatus
{
    public const string Completed = "completed";
    public const string Releasing = "releasing";
    public const string Hiatus = "hiatus";
    public const string Cancelled = "cancelled";
    public const string Upcoming = "upcoming";

    /// <summary>
    /// These are lowercase, so compare them through HasStatus to ignore the stored casing.
    /// </summary>
    public static readonly string[] StillPublishing = [Releasing, Upcoming];
    public static readonly string[] StoppedShort = [Cancelled, Hiatus];
}

/// <summary>
/// Builds a fresh index of MangaBaka metadata keyed by Kavita series id. A static, stateless
/// query; callers may cache the result with their own TTL.
/// </summary>
public static class MangaBakaFactsIndex
{
    /// <summary>Empty index for the degraded path (evaluation proceeds but nothing is gated).</summary>
    public static readonly IReadOnlyDictionary<int, MangaBakaFacts> Empty = new Dictionary<int, MangaBakaFacts>();

    /// <summary>
    /// Always queries and never caches. An empty table yields a new empty dictionary, not the
    /// shared Empty instance.
    /// </summary>
    public static async Task<IReadOnlyDictionary<int, MangaBakaFacts>> BuildAsync(
        AppDbContext app,
        ILogger? logger = null,
        CancellationToken ct = default)
    {
        // Projects only the fact columns and skips change tracking, but still loads every
        // projection row into memory.
        var rows = await app.DiscoverSeriesProjections.AsNoTracking()
            .Select(p => new
            {
                p.KavitaSeriesId, p.Rating, p.PopularityRank, p.HasAnime, p.Status,
                p.PublishedStartYear, p.PublicationSpanYears, p.PopularityMomentum
            })
            .ToListAsync(ct);

        var index = new Dictionary<int, MangaBakaFacts>(rows.Count);
        foreach (var row in rows)
        {
            // The indexer overwrites rather than throws, so a duplicate KavitaSeriesId keeps the
            // last row read instead of failing the build.
            index[row.KavitaSeriesId] = new MangaBakaFacts(
                row.Rating, row.PopularityRank, row.HasAnime, row.Status,
                row.PublishedStartYear, row.PublicationSpanYears, row.PopularityMomentum);
        }

        logger?.LogInformation(
            "Built achievement MangaBaka index: {SeriesCount} owned series, {RatedCount} rated.",
            index.Count, index.Values.Count(f => f.Rating is > 0));
        return index;
    }
}

/// <summary>
/// Process-wide cache for the MangaBaka index used by achievement evaluation. Building it once
/// and sharing it avoids re-reading DiscoverSeriesProjections on every evaluation; entries live
/// for six hours.
/// </summary>
public sealed class MangaBakaFactsProvider
{
    private const string CacheKey = "achievements.mangabaka_facts.index";
    private static readonly TimeSpan CacheDuration = TimeSpan.FromHours(6);

    private readonly AppDbContext _appContext;
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<MangaBakaFactsProvider> _logger;

    public MangaBakaFactsProvider(AppDbContext appContext, IMemoryCache memoryCache, ILogger<MangaBakaFactsProvider> logger)
    {
        _appContext = appContext;
        _memoryCache = memoryCache;
        _logger = logger;
    }

    /// <summary>Returns the cached index, building and caching it on a miss.</summary>
    public async Task<IReadOnlyDictionary<int, MangaBakaFacts>> GetAsync(CancellationToken cancellationToken)
    {
        // A null stored under the key counts as a miss and triggers a rebuild, so callers never
        // receive null.
        if (_memoryCache.TryGetValue(CacheKey, out IReadOnlyDictionary<int, MangaBakaFacts>? cached) && cached is not null)
        {
            return cached;
        }

        // Concurrent misses can each run the query; whichever Set runs last is the one kept.
        var fresh = await MangaBakaFactsIndex.BuildAsync(_appContext, _logger, cancellationToken);
        // The expiry is absolute, six hours from this call, so projection changes stay unseen
        // until then.
        _memoryCache.Set(CacheKey, fresh, CacheDuration);
        return fresh;
    }
}
