/*
 * Keeps a cache of MangaBaka metadata matches for every Kavita series that some user has reading
 * progress on, and serves those matches to callers. GetCachedMatchesAsync returns only rows that
 * resolved against the configured dump version, and takes each match's publishing status from the
 * dump as it is now. RefreshCacheAsync runs one refresh at a time through a process-wide lock. It
 * compares each candidate series with its cache row by dump version and by a hash of its lookup
 * fields, and passes only new or changed series to the metadata service for lookup. Every refresh,
 * including one that cannot look anything up, records a last-refreshed setting and saves.
 */
using System.Security.Cryptography;
using System.Text;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services;

public class SeriesMetadataCacheService
{
    private readonly AppDbContext _appContext;
    private readonly KavitaDbContext _kavitaContext;
    private readonly MangaBakaMetadataService _mangaBakaMetadataService;
    private readonly ILogger<SeriesMetadataCacheService> _logger;
    /// <summary>
    /// Static, so every instance of the service shares it. With a count of one, only one refresh
    /// runs at a time in the process.
    /// </summary>
    private static readonly SemaphoreSlim RefreshLock = new(1, 1);

    public SeriesMetadataCacheService(
        AppDbContext appContext,
        KavitaDbContext kavitaContext,
        MangaBakaMetadataService mangaBakaMetadataService,
        ILogger<SeriesMetadataCacheService> logger)
    {
        _appContext = appContext;
        _kavitaContext = kavitaContext;
        _mangaBakaMetadataService = mangaBakaMetadataService;
        _logger = logger;
    }

    public async Task<IReadOnlyDictionary<int, CachedSeriesMetadataMatch>> GetCachedMatchesAsync(
        IEnumerable<int> seriesIds,
        CancellationToken cancellationToken = default)
    {
        // Drops non-positive ids and duplicates, so [3, 3, 0, -1, 7] becomes [3, 7]. Empty input
        // returns an empty dictionary without touching the database.
        var distinctSeriesIds = seriesIds.Where(seriesId => seriesId > 0).Distinct().ToArray();
        if (distinctSeriesIds.Length == 0)
        {
            return new Dictionary<int, CachedSeriesMetadataMatch>();
        }

        var configuredState = await _mangaBakaMetadataService.GetConfiguredDatabaseStateAsync(cancellationToken);
        // When the configured dump cannot be looked up, callers get no matches rather than rows
        // that might come from an older dump.
        if (!configuredState.CanLookup)
        {
            return new Dictionary<int, CachedSeriesMetadataMatch>();
        }

        // Rows from another DatabaseVersion are treated as absent, so a newly configured dump
        // hides old matches until a refresh rebuilds them.
        var cachedRows = await _appContext.SeriesMetadataCache
            .Where(cache => distinctSeriesIds.Contains(cache.SeriesId)
                && cache.Status == MangaBakaMetadataService.ResolvedStatus
                && cache.DatabaseVersion == configuredState.DatabaseVersion)
            .ToListAsync(cancellationToken);

        // The row's own Status only says the lookup resolved; callers read Status as the matched
        // series' publishing status, which comes from the dump as it is now.
        var matchedSeries = await _mangaBakaMetadataService.GetSeriesByIdsAsync(
            cachedRows.Where(cache => cache.MangaBakaSeriesId is > 0).Select(cache => cache.MangaBakaSeriesId!.Value),
            cancellationToken: cancellationToken);

        // A row with no MangaBakaSeriesId is looked up under key 0, which was never requested, so
        // its Status is an empty string. The same happens when the matched series is no longer in
        // the dump.
        return cachedRows.ToDictionary(
            cache => cache.SeriesId,
            cache => new CachedSeriesMetadataMatch(
                cache.SeriesId,
                cache.MangaBakaSeriesId,
                matchedSeries.GetValueOrDefault(cache.MangaBakaSeriesId ?? 0)?.Status ?? string.Empty,
                cache.MatchMethod,
                cache.RefreshedAtUtc));
    }

    public async Task<RefreshSeriesMetadataCacheResult> RefreshCacheAsync(CancellationToken cancellationToken = default)
    {
        // The job, a download and the automatic worker may all refresh at once; each refresh
        // inserts the same cache rows and setting, so they run one after another.
        await RefreshLock.WaitAsync(cancellationToken);
        // WaitAsync sits outside the try, so a cancelled wait never releases a lock it did not
        // take. The finally releases the lock even when the refresh throws.
        try
        {
            return await RefreshCacheCoreAsync(cancellationToken);
        }
        finally
        {
            RefreshLock.Release();
        }
    }

    private async Task<RefreshSeriesMetadataCacheResult> RefreshCacheCoreAsync(CancellationToken cancellationToken)
    {
        var configuredState = await _mangaBakaMetadataService.GetConfiguredDatabaseStateAsync(cancellationToken);
        // Even when no lookup is possible, the refresh time is still stamped and saved. The result
        // then reports zero counts and UsedConfiguredDatabase false.
        if (!configuredState.CanLookup)
        {
            var refreshedAtUtc = DateTime.UtcNow;
            await UpsertLastRefreshedAtSettingAsync(refreshedAtUtc, cancellationToken);
            await _appContext.SaveChangesAsync(cancellationToken);

            return new RefreshSeriesMetadataCacheResult(
                CandidateSeriesCount: 0,
                RefreshedSeriesCount: 0,
                UsedConfiguredDatabase: false,
                ErrorMessage: null);
        }

        var candidateSeries = await LoadCandidateSeriesAsync(cancellationToken);

        // Each candidate is paired with the lookup input the metadata service needs and with a
        // signature of those same fields, which is used for change detection.
        var lookupItems = candidateSeries
            .Select(series => new SeriesLookupWorkItem(
                series.Id,
                series.LibraryId,
                new MangaBakaMetadataService.SeriesMetadataLookupItem
                {
                    SeriesId = series.Id,
                    LibraryId = series.LibraryId,
                    SeriesName = series.Name,
                    LocalizedName = series.LocalizedName,
                    OriginalName = series.OriginalName,
                    SortName = series.SortName,
                    AniListId = series.AniListId,
                    MalId = series.MalId,
                    MangaBakaId = series.MangaBakaId
                },
                BuildLookupSignature(series)))
            .ToList();

        var candidateSeriesIds = lookupItems.Select(item => item.SeriesId).ToArray();
        // Loads cache rows of any status for the candidates, keyed by SeriesId, so unresolved rows
        // also count as up to date.
        var existingCacheRows = await _appContext.SeriesMetadataCache
            .Where(cache => candidateSeriesIds.Contains(cache.SeriesId))
            .ToDictionaryAsync(cache => cache.SeriesId, cancellationToken);

        // A series is stale when it has no row, its row was built for another dump version, or its
        // lookup fields changed. For example, renaming a series alters its signature, so it is
        // looked up again.
        var staleItems = lookupItems.Where(item =>
                !existingCacheRows.TryGetValue(item.SeriesId, out var cachedRow)
                || !string.Equals(cachedRow.DatabaseVersion, configuredState.DatabaseVersion, StringComparison.Ordinal)
                || !string.Equals(cachedRow.LookupSignature, item.LookupSignature, StringComparison.Ordinal))
            .ToList();

        // Skips the service call when nothing is stale, so an unchanged library costs only the
        // comparisons above.
        if (staleItems.Count > 0)
        {
            await _mangaBakaMetadataService.GetMetadataMatchesUsingConfiguredDatabaseStateAsync(
                configuredState,
                staleItems.Select(item => item.LookupItem).ToArray(),
                cancellationToken);
        }

        var refreshedAt = DateTime.UtcNow;
        await UpsertLastRefreshedAtSettingAsync(refreshedAt, cancellationToken);
        // One save persists the setting along with any changes tracked on this context.
        await _appContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "MangaBaka cache refresh evaluated {CandidateCount} candidate series and refreshed {RefreshedCount} outdated or new cache rows.",
            candidateSeriesIds.Length,
            staleItems.Count);

        // RefreshedSeriesCount is the number of series handed to lookup, not the number that found
        // a match.
        return new RefreshSeriesMetadataCacheResult(
            CandidateSeriesCount: candidateSeriesIds.Length,
            RefreshedSeriesCount: staleItems.Count,
            UsedConfiguredDatabase: true,
            ErrorMessage: null);
    }

    private async Task<List<Series>> LoadCandidateSeriesAsync(CancellationToken cancellationToken)
    {
        // Any series with a progress row for any user is a candidate. Distinct runs in the
        // database.
        var seriesIds = await _kavitaContext.AppUserProgresses
            .Select(progress => progress.SeriesId)
            .Distinct()
            .ToListAsync(cancellationToken);

        var candidateSeriesIds = seriesIds.Where(seriesId => seriesId > 0).ToArray();

        // Keeps only series that have at least one name or external id to match on.
        return await _kavitaContext.Series
            .Where(series => candidateSeriesIds.Contains(series.Id)
                && (series.Name != null
                    || series.LocalizedName != null
                    || series.OriginalName != null
                    || series.SortName != null
                    || series.AniListId != null
                    || series.MalId != null
                    || series.MangaBakaId != null))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Adds or updates the setting without saving, so each caller must call SaveChangesAsync
    /// afterward. The value uses the round-trip "O" format.
    /// </summary>
    private async Task UpsertLastRefreshedAtSettingAsync(DateTime refreshedAtUtc, CancellationToken cancellationToken)
    {
        var existingSetting = await _appContext.ApplicationSettings
            .FirstOrDefaultAsync(setting => setting.Key == "mangabaka_series_metadata_cache_last_refreshed_at", cancellationToken);

        if (existingSetting == null)
        {
            _appContext.ApplicationSettings.Add(new ApplicationSetting
            {
                Key = "mangabaka_series_metadata_cache_last_refreshed_at",
                Value = refreshedAtUtc.ToString("O"),
                CreatedAt = refreshedAtUtc,
                UpdatedAt = refreshedAtUtc
            });
            return;
        }

        existingSetting.Value = refreshedAtUtc.ToString("O");
        existingSetting.UpdatedAt = refreshedAtUtc;
    }

    /// <summary>
    /// Fields are joined with "|", and null ids join as empty text. Library 2, MangaBakaId null,
    /// AniList 5, Mal null and Name "X" give "2||5||X|||". The SHA-256 hash of that text is
    /// returned as 64 uppercase hex characters.
    /// </summary>
    private static string BuildLookupSignature(Series series)
    {
        var signatureSource = string.Join("|",
        [
            series.LibraryId,
            series.MangaBakaId,
            series.AniListId,
            series.MalId,
            series.Name ?? string.Empty,
            series.LocalizedName ?? string.Empty,
            series.OriginalName ?? string.Empty,
            series.SortName ?? string.Empty
        ]);

        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(signatureSource));
        return Convert.ToHexString(hashBytes);
    }

    /// <summary>
    /// Status here is the matched series' publishing status, not the cache row's own status.
    /// </summary>
    public sealed record CachedSeriesMetadataMatch(
        int SeriesId,
        int? MangaBakaSeriesId,
        string Status,
        string? MatchMethod,
        DateTime RefreshedAtUtc);

    /// <summary>
    /// ErrorMessage is null on every path in this service.
    /// </summary>
    public sealed record RefreshSeriesMetadataCacheResult(
        int CandidateSeriesCount,
        int RefreshedSeriesCount,
        bool UsedConfiguredDatabase,
        string? ErrorMessage);

    /// <summary>
    /// SeriesId and LibraryId repeat the lookup item's values, so callers can read them without
    /// reaching into it.
    /// </summary>
    private sealed record SeriesLookupWorkItem(
        int SeriesId,
        int LibraryId,
        MangaBakaMetadataService.SeriesMetadataLookupItem LookupItem,
        string LookupSignature);
}
