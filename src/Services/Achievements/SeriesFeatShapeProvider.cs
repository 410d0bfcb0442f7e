/*
 * Returns the series feat shapes from the in-memory cache, building them with
 * SeriesFeatIndex.BuildAsync on a miss and keeping the result for six hours from that build.
 */
using KavitaDiscordWeb.Data;
using Microsoft.Extensions.Caching.Memory;

namespace KavitaDiscordWeb.Services.Achievements;

// Cache shell around SeriesFeatIndex, mirroring SeriesFactsProvider. The
// index is built once per six-hour cache window.
public sealed class SeriesFeatShapeProvider
{
    private const string CacheKey = "achievements.series_feat.shapes";
    private static readonly TimeSpan CacheDuration = TimeSpan.FromHours(6);

    private readonly KavitaDbContext _kavitaContext;
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<SeriesFeatShapeProvider> _logger;

    public SeriesFeatShapeProvider(
        KavitaDbContext kavitaContext,
        IMemoryCache memoryCache,
        ILogger<SeriesFeatShapeProvider> logger)
    {
        _kavitaContext = kavitaContext;
        _memoryCache = memoryCache;
        _logger = logger;
    }

    public async Task<IReadOnlyDictionary<int, SeriesFeatShape>> GetAsync(CancellationToken cancellationToken)
    {
        // A cached null counts as a miss and triggers a rebuild.
        if (_memoryCache.TryGetValue(CacheKey, out IReadOnlyDictionary<int, SeriesFeatShape>? cached) && cached != null)
        {
            return cached;
        }

        var index = await SeriesFeatIndex.BuildAsync(_kavitaContext, _logger, cancellationToken);
        // The shared Empty dictionary is cached too, so an install without curated series is not
        // queried again until the entry expires.
        _memoryCache.Set(CacheKey, index, CacheDuration);
        return index;
    }
}
