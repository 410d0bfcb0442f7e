/*
 * At host startup, finds notification groups, per-user settings and enabled watchlists that lack a
 * last-seen series or manga file marker, and stamps them with the catalog's current position so
 * that only content added afterwards triggers notifications. StartAsync resolves the database
 * context and NotificationBaselineService from a fresh scope, then hands them to BackfillAsync.
 * BackfillAsync loads every candidate first, captures the catalog once only if any exist, applies
 * the markers and saves in one SaveChangesAsync call. Any exception is logged and swallowed, so
 * startup continues.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace KavitaDiscordWeb.Services.Notifications;

/// <summary>
/// One-shot startup backfill for existing installs with no notification baselines.
/// </summary>
public sealed class NotificationBaselineStartupService : IHostedService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<NotificationBaselineStartupService> _logger;

    public NotificationBaselineStartupService(
        IServiceProvider services,
        ILogger<NotificationBaselineStartupService> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The scope owns the resolved context and service and disposes them when StartAsync
            // returns.
            using var scope = _services.CreateScope();
            var appContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var baselineService = scope.ServiceProvider.GetRequiredService<NotificationBaselineService>();
            var recorded = await BackfillAsync(appContext, baselineService, cancellationToken);
            if (recorded > 0)
                _logger.LogInformation(
                    "Recorded {Count} notification baseline(s) for already-active routes that had none. "
                    + "Content added from now on is detected; anything added before this point is treated as history.",
                    recorded);
        }
        catch (Exception ex)
        {
            // An error before SaveChangesAsync leaves the group and settings markers unwritten, so
            // those rows still match the queries on the next start.
            _logger.LogError(ex, "Could not backfill notification baselines at startup.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    internal static async Task<int> BackfillAsync(
        AppDbContext appContext,
        NotificationBaselineService baselineService,
        CancellationToken cancellationToken)
    {
        var recorded = 0;
        // Groups with no libraries are skipped. A group qualifies if either marker is missing, and
        // only the missing one is filled below.
        var unscoped = await appContext.NotificationGroups
            .Where(group => group.Libraries.Count > 0 && (group.LastSeenSeriesId == null || group.LastSeenMangaFileId == null))
            .ToListAsync(cancellationToken);
        // Only users with an enabled NewSeries subscription get a series baseline. The id list
        // feeds the Contains filter in the next query.
        var newSeriesUserIds = await appContext.EventSubscriptions
            .Where(subscription => subscription.EventType == "NewSeries" && subscription.IsEnabled)
            .Select(subscription => subscription.UserId)
            .ToListAsync(cancellationToken);
        var newLibrarySettings = await appContext.NotificationSettings
            .Where(settings => settings.LastSeenSeriesId == null && newSeriesUserIds.Contains(settings.UserId))
            .ToListAsync(cancellationToken);
        // Chapter baselines apply only to settings scoped to Everything, whether or not the user
        // subscribes to NewSeries.
        var newChapterSettings = await appContext.NotificationSettings
            .Where(settings => settings.LastSeenMangaFileId == null
                && settings.NewChapterScope == NewChapterScope.Everything)
            .ToListAsync(cancellationToken);
        var watchlists = await appContext.SeriesWatchlists
            .Where(watchlist => watchlist.IsEnabled && watchlist.LastSeenMangaFileId == null)
            .ToListAsync(cancellationToken);

        // Skips the catalog capture when nothing needs a baseline.
        if (unscoped.Count == 0 && newLibrarySettings.Count == 0 && newChapterSettings.Count == 0 && watchlists.Count == 0)
            return 0;

        // One snapshot serves every row, so all new baselines share the same series and manga file
        // ids.
        var catalog = await baselineService.CaptureCatalogAsync(cancellationToken);
        var now = DateTime.UtcNow;

        foreach (var group in unscoped)
        {
            if (group.LastSeenSeriesId == null)
                group.LastSeenSeriesId = catalog.SeriesId;
            if (group.LastSeenMangaFileId == null)
                group.LastSeenMangaFileId = catalog.MangaFileId;
            group.UpdatedAtUtc = now;
            // A group missing both markers still counts once. One missing only LastSeenMangaFileId
            // keeps its existing series id.
            recorded++;
        }

        foreach (var settings in newLibrarySettings)
        {
            settings.LastSeenSeriesId = catalog.SeriesId;
            settings.UpdatedAt = now;
            recorded++;
        }

        foreach (var settings in newChapterSettings)
        {
            settings.LastSeenMangaFileId = catalog.MangaFileId;
            settings.UpdatedAt = now;
            recorded++;
        }

        if (watchlists.Count > 0)
        {
            // Watchlist markers come from the baseline service rather than from the catalog
            // snapshot, and each watchlist adds one to the count.
            await baselineService.InitializeWatchlistsAsync(watchlists, cancellationToken);
            recorded += watchlists.Count;
        }

        await appContext.SaveChangesAsync(cancellationToken);
        return recorded;
    }
}
