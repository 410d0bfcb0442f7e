/*
 * Returns the series facts index from the in-memory cache. On a miss it builds the index with
 * SeriesFactsIndex.BuildAsync from both database contexts and stores it for six hours. Each call
 * either returns the cached index or does one full rebuild.
 */
using KavitaDiscordWeb.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace KavitaDiscordWeb.Services.Achievements;

// Cache shell around SeriesFactsIndex. Builds from the Kavita and app
// DbContexts and keeps the result for six hours.
public sealed class SeriesFactsProvider
{
    private const string CacheKey = "achievements.series_facts.index";
    private static readonly TimeSpan CacheDuration = TimeSpan.FromHours(6);

    private readonly KavitaDbContext _kavitaContext;
    private readonly AppDbContext _appContext;
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<SeriesFactsProvider> _logger;

    public SeriesFactsProvider(
        KavitaDbContext kavitaContext,
        AppDbContext appContext,
        IMemoryCache memoryCache,
        ILogger<SeriesFactsProvider> logger)
    {
        _kavitaContext = kavitaContext;
        _appContext = appContext;
        _memoryCache = memoryCache;
        _logger = logger;
    }

    public async Task<IReadOnlyDictionary<int, SeriesFacts>> GetAsync(CancellationToken cancellationToken)
    {
        // A cached null counts as a miss, so the index is rebuilt rather than null being returned.
        if (_memoryCache.TryGetValue(CacheKey, out IReadOnlyDictionary<int, SeriesFacts>? cached) && cached != null)
        {
            return cached;
        }

        var index = await SeriesFactsIndex.BuildAsync(_kavitaContext, _appContext, _logger, cancellationToken);
        // Set with a TimeSpan is an absolute expiry: the entry drops six hours after this build
        // however often it is read, and the next call rebuilds it.
        _memoryCache.Set(CacheKey, index, CacheDuration);
        return index;
    }
}
