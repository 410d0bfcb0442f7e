/*
 * Reads the highest series and manga file ids from the Kavita database and records them as
 * last-seen markers: globally on notification settings, per library in the app's baseline rows,
 * and per series on watchlists. Per-library maxima come from one grouped query and are written
 * onto one baseline row per Kavita library. No method here saves, so the caller must persist the
 * changes through the app context.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Notifications;

public sealed class NotificationBaselineService
{
    private readonly KavitaDbContext _kavitaContext;
    private readonly AppDbContext _appContext;

    public NotificationBaselineService(KavitaDbContext kavitaContext, AppDbContext appContext)
    {
        _kavitaContext = kavitaContext;
        _appContext = appContext;
    }

    /// <summary>
    /// True only on a change from inactive to active: (false, true) gives true, but (true, true)
    /// gives false.
    /// </summary>
    internal static bool BecameActive(bool wasActive, bool isActive)
        => isActive && !wasActive;

    /// <summary>
    /// True only when the scope has just become the target; if it already was the target, this
    /// gives false.
    /// </summary>
    internal static bool ChangedToScope(NewChapterScope previous, NewChapterScope current, NewChapterScope target)
        => current == target && previous != target;

    public async Task<CatalogBaseline> CaptureCatalogAsync(CancellationToken cancellationToken = default)
    {
        // Casting to int? makes MaxAsync return null on an empty table instead of throwing, which
        // then becomes 0.
        var seriesId = await _kavitaContext.Series.AsNoTracking()
            .MaxAsync(series => (int?)series.Id, cancellationToken) ?? 0;
        var mangaFileId = await _kavitaContext.MangaFiles.AsNoTracking()
            .MaxAsync(file => (int?)file.Id, cancellationToken) ?? 0;

        return new CatalogBaseline(seriesId, mangaFileId);
    }

    public async Task InitializeNewSeriesAsync(
        NotificationSettings settings,
        CancellationToken cancellationToken = default)
    {
        settings.LastSeenSeriesId = await _kavitaContext.Series.AsNoTracking()
            .MaxAsync(series => (int?)series.Id, cancellationToken) ?? 0;

        // Libraries without series are missing from this dictionary; the stamping step treats them
        // as 0.
        var maximaByLibraryId = await _kavitaContext.Series.AsNoTracking()
            .GroupBy(series => series.LibraryId)
            .Select(group => new { LibraryId = group.Key, MaxId = group.Max(series => series.Id) })
            .ToDictionaryAsync(row => row.LibraryId, row => row.MaxId, cancellationToken);

        await StampLibraryBaselinesAsync(settings.UserId, maximaByLibraryId, (baseline, value) =>
            baseline.LastSeenSeriesId = value, cancellationToken);
    }

    public async Task InitializeAllChaptersAsync(
        NotificationSettings settings,
        CancellationToken cancellationToken = default)
    {
        settings.LastSeenMangaFileId = await _kavitaContext.MangaFiles.AsNoTracking()
            .MaxAsync(file => (int?)file.Id, cancellationToken) ?? 0;

        // Files are linked to a library through chapter, volume and series.
        var maximaByLibraryId = await _kavitaContext.MangaFiles.AsNoTracking()
            .GroupBy(file => file.Chapter.Volume.Series.LibraryId)
            .Select(group => new { LibraryId = group.Key, MaxId = group.Max(file => file.Id) })
            .ToDictionaryAsync(row => row.LibraryId, row => row.MaxId, cancellationToken);

        await StampLibraryBaselinesAsync(settings.UserId, maximaByLibraryId, (baseline, value) =>
            baseline.LastSeenMangaFileId = value, cancellationToken);
    }

    private async Task StampLibraryBaselinesAsync(
        int userId,
        IReadOnlyDictionary<int, int> maximaByLibraryId,
        Action<UserLibraryNotificationBaseline, int> apply,
        CancellationToken cancellationToken)
    {
        // Every Kavita library is walked, not just the keys of the maxima, so a library that is
        // empty still gets a row.
        var libraryIds = await _kavitaContext.Libraries.AsNoTracking()
            .Select(library => library.Id)
            .ToListAsync(cancellationToken);

        // Rows are tracked so that changes from apply are saved. A user with two rows for one
        // library would make ToDictionaryAsync throw.
        var existing = await _appContext.UserLibraryNotificationBaselines
            .Where(baseline => baseline.UserId == userId)
            .ToDictionaryAsync(baseline => baseline.LibraryId, cancellationToken);
        // One timestamp is shared by every row written in this pass.
        var now = DateTime.UtcNow;

        foreach (var libraryId in libraryIds)
        {
            if (!existing.TryGetValue(libraryId, out var baseline))
            {
                baseline = new UserLibraryNotificationBaseline
                {
                    UserId = userId,
                    LibraryId = libraryId,
                    CreatedAtUtc = now
                };
                _appContext.UserLibraryNotificationBaselines.Add(baseline);
            }

            // A library with no items gets 0, for example library 3 with no series.
            apply(baseline, maximaByLibraryId.GetValueOrDefault(libraryId));
            baseline.UpdatedAtUtc = now;
        }
    }

    public async Task InitializeWatchlistsAsync(
        IReadOnlyCollection<SeriesWatchlist> watchlists,
        CancellationToken cancellationToken = default)
    {
        // Duplicate series ids are removed before they go into the Contains filter.
        var seriesIds = watchlists.Select(watchlist => watchlist.SeriesId).Distinct().ToArray();
        var maxima = await _kavitaContext.MangaFiles.AsNoTracking()
            .Where(file => seriesIds.Contains(file.Chapter.Volume.SeriesId))
            .GroupBy(file => file.Chapter.Volume.SeriesId)
            .Select(group => new { SeriesId = group.Key, MangaFileId = group.Max(file => file.Id) })
            .ToDictionaryAsync(item => item.SeriesId, item => item.MangaFileId, cancellationToken);

        foreach (var watchlist in watchlists)
        {
            // Only unset markers are filled, so existing progress is kept. A watched series with
            // no files gets 0.
            if (!watchlist.LastSeenMangaFileId.HasValue)
                watchlist.LastSeenMangaFileId = maxima.GetValueOrDefault(watchlist.SeriesId);
        }
    }

    /// <summary>
    /// The global series and manga file maxima, each 0 when its table is empty.
    /// </summary>
    public sealed record CatalogBaseline(int SeriesId, int MangaFileId);
}
