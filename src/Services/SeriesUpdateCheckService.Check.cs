/*
 * Runs one update-check cycle for the background service. It opens a DI scope and works out which
 * libraries have settled. It then runs, one after another, grouped new-series and new-chapter
 * broadcasts, per-user new-series and new-chapter checks, and finally the per-watchlist checks,
 * all sharing the scoped DbContexts and the settle state. Watchlists are grouped by user and
 * filtered by library access and settle state. They are checked one at a time, and their pending
 * updates are gathered into one digest per user, delivered after that user's watchlists. A helper
 * maps series ids to library ids.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Services.BackgroundJobs;
using KavitaDiscordWeb.Services.Notifications;
// ReSharper disable AccessToDisposedClosure - Service scope disposal is safe as methods are awaited

namespace KavitaDiscordWeb.Services;

public partial class SeriesUpdateCheckService : BackgroundService, IBackgroundJob
{
    private async Task CheckSeriesUpdatesAsync(CancellationToken cancellationToken)
    {
        // Every service below comes from this scope and is disposed when the method returns, so
        // all work using them is awaited before the method exits.
        using var scope = _serviceProvider.CreateScope();
        var kavitaContext = scope.ServiceProvider.GetRequiredService<KavitaDbContext>();
        var appContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var discordService = scope.ServiceProvider.GetRequiredService<DiscordWebhookService>();
        var scanSummaryService = scope.ServiceProvider.GetRequiredService<ScanSummaryService>();
        var readProgressService = scope.ServiceProvider.GetRequiredService<SeriesReadProgressService>();
        var metadataCacheService = scope.ServiceProvider.GetRequiredService<SeriesMetadataCacheService>();
        var adminService = scope.ServiceProvider.GetRequiredService<KavitaAdminService>();
        var notificationRouter = scope.ServiceProvider.GetRequiredService<NotificationRouter>();
        var pathProvider = scope.ServiceProvider.GetRequiredService<KavitaPathProvider>();

        // Create SeriesLinkBuilder for consistent deep-link URL generation
        var kavitaUrlService = scope.ServiceProvider.GetRequiredService<KavitaUrlService>();

        _logger.LogDebug("Starting series update check cycle");

        // The same link builder is shared by the chapter broadcast, the per-user chapter check and
        // digest delivery, so all of them build links from one base URI.
        var baseUri = await kavitaUrlService.GetKavitaBaseUriAsync(cancellationToken);
        var builder = new SeriesLinkBuilder(kavitaUrlService, baseUri);

        // A library "settles" once its scan finishes. Resolved BEFORE any detection so a
        // library first seen scanning this cycle is never fetched in the same pass.
        var settleState = await ResolveSettledLibrariesAsync(
            kavitaContext,
            appContext,
            cancellationToken);

        // Returning here also skips the watchlist pass, so threshold and publishing-status alerts
        // wait for the next cycle too.
        if (settleState.NothingSettled)
        {
            _logger.LogDebug("No library has settled yet; deferring detection this cycle.");
            return;
        }

        var destinations = await notificationRouter.ResolveGroupDestinationsAsync(cancellationToken);
        // Library ids covered by any grouped destination, with a library listed by several
        // destinations kept once; the per-user new-series and new-chapter checks receive this set.
        var libraryIdsWithGroupedDestination = destinations
            .SelectMany(destination => destination.LibraryIds)
            .ToHashSet();

        await BroadcastNewSeriesAsync(
            kavitaContext,
            appContext,
            discordService,
            scanSummaryService,
            destinations,
            settleState,
            cancellationToken);

        await BroadcastNewChaptersAsync(
            kavitaContext,
            appContext,
            discordService,
            scanSummaryService,
            destinations,
            builder,
            settleState,
            cancellationToken);

        await CheckForNewSeriesAsync(
            kavitaContext,
            appContext,
            discordService,
            scanSummaryService,
            adminService,
            libraryIdsWithGroupedDestination,
            settleState,
            cancellationToken);

        await CheckForNewChaptersAsync(
            kavitaContext,
            appContext,
            discordService,
            scanSummaryService,
            adminService,
            libraryIdsWithGroupedDestination,
            builder,
            settleState,
            cancellationToken);

        // A watchlist is loaded if it is enabled, has an alert threshold, or has publishing-status
        // alerts on, so a disabled watchlist with a threshold is still checked.
        var watchlists = await appContext.SeriesWatchlists
            .Where(w => w.IsEnabled || w.AlertThresholdPercentage != null || w.PublishingStatusAlertsEnabled)
            .ToListAsync(cancellationToken);

        if (watchlists.Count == 0)
        {
            _logger.LogDebug("No active watchlists found, skipping check cycle");
            return;
        }

        _logger.LogDebug("Checking {Count} watched series for updates", watchlists.Count);

        // Resolve the library of every watched series before filtering by access and settle state.
        var watchedSeriesIds = watchlists
            .Select(w => w.SeriesId)
            .Distinct()
            .ToArray();
        // Series that no longer exist in Kavita are absent from this map, so their watchlists fail
        // the TryGetValue checks below and count as neither runnable nor denied.
        var libraryIdBySeriesId = await ExecuteWithRetryAsync(
            () => ResolveSeriesLibraryMapAsync(
                kavitaContext,
                watchedSeriesIds,
                cancellationToken),
            cancellationToken,
            3,
            500);
        var watchlistUserIds = watchlists
            .Select(w => w.UserId)
            .Distinct()
            .ToList();
        // Access is resolved once for all watchlist owners rather than per user inside the loop.
        var accessibleLibraryIdsByUser = await GetAccessibleLibraryIdsByUserAsync(
            kavitaContext,
            adminService,
            watchlistUserIds,
            cancellationToken);
        var watchlistsByUser = watchlists.GroupBy(w => w.UserId);

        // Process each user's watchlists
        var seriesChecked = 0;
        var updatesFound = 0;
        var notificationsSent = 0;
        var thresholdAlertsSent = 0;
        var statusAlertsSent = 0;

        foreach (var group in watchlistsByUser)
        {
            var userId = group.Key;
            _logger.LogDebug("Processing watchlists for user {UserId} ({WatchlistCount} series)",
                userId, group.Count());

            // Watchlists whose series the user can no longer access are skipped, not deleted,
            // so a restored grant automatically resumes.
            var accessibleLibraryIds = accessibleLibraryIdsByUser.GetValueOrDefault(userId);
            // Runnable means the series resolves to a library, the user may access that library,
            // and that library has settled this cycle; all three must hold.
            var runnable = group
                .Where(w =>
                    libraryIdBySeriesId.TryGetValue(w.SeriesId, out var libraryId) &&
                    SeriesLibraryAccessGuard.IsAuthorizedLibrary(libraryId, accessibleLibraryIds) &&
                    settleState.SettledLibraryIds.Contains(libraryId))
                .ToList();

            var deniedCount = group.Count(w =>
                libraryIdBySeriesId.TryGetValue(w.SeriesId, out var libraryId) &&
                SeriesLibraryAccessGuard.IsDeniedLibrary(libraryId, accessibleLibraryIds));
            if (deniedCount > 0)
            {
                _logger.LogWarning(
                    "Skipping {Count} watched series for user {UserId}: the series live in libraries the user cannot access in Kavita (content-access enforcement).",
                    deniedCount, userId);
            }

            // Everything neither runnable nor denied counts as deferred; for example 10 watchlists
            // with 6 runnable and 1 denied gives 3 deferred, which also includes any whose series
            // no longer resolves to a library.
            var deferredCount = group.Count() - runnable.Count - deniedCount;
            if (deferredCount > 0)
            {
                _logger.LogDebug(
                    "Deferring {Count} watched series for user {UserId} until their library finishes scanning.",
                    deferredCount, userId);
            }

            // When nothing is runnable, the settings and user lookups and the digest delivery for
            // this user are skipped.
            if (runnable.Count == 0)
            {
                continue;
            }

            var settings = await appContext.NotificationSettings
                .FirstOrDefaultAsync(n => n.UserId == userId, cancellationToken);
            // True only when the user's scope is WatchedOnly; with no settings row this is false.
            var catchUpAllSeries = settings?.NewChapterScope == NewChapterScope.WatchedOnly;
            // Captured once so both pause checks compare against the same instant.
            var now = DateTime.UtcNow;
            var hasCatchUpPause = IsPaused(settings?.CatchUpAlertsPausedUntilUtc, now);
            var hasPublishingPause = IsPaused(settings?.PublishingAlertsPausedUntilUtc, now);

            _logger.LogDebug(
                "User {UserId} notification settings: GlobalWebhookConfigured={HasGlobalWebhook}",
                userId,
                !string.IsNullOrWhiteSpace(settings?.GlobalWebhookUrl));

            // AsNoTracking is used because the user record is only read.
            var user = await kavitaContext.Users
                .AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);

            // A user missing from Kavita gets no checks and no digest, but their watchlists stay
            // in place.
            if (user is null)
            {
                _logger.LogWarning("User {UserId} not found in Kavita database, skipping their watchlists", userId);
                continue;
            }

            _logger.LogDebug("Processing watchlists for Kavita user '{Username}' (ID: {UserId})", user.UserName,
                userId);

            // Per-watchlist processing runs sequentially against the shared watchlist DbContext
            // (appContext), which is not thread-safe.
            var updatesForDigest = new List<PendingSeriesUpdate>();
            // Duplicate series ids collapse so the bulk progress and metadata lookups ask for each
            // series once.
            var runnableSeriesIds = runnable
                .Select(w => w.SeriesId)
                .Distinct()
                .ToArray();

            // Fetch Kavita read progress directly from database
            var readProgressBySeries = await readProgressService.GetProgressBySeriesAsync(
                userId,
                runnableSeriesIds,
                cancellationToken);

            var cachedMetadataBySeries = await metadataCacheService.GetCachedMatchesAsync(
                runnableSeriesIds,
                cancellationToken);

            foreach (var watchlist in runnable)
            {
                // A failure on one watchlist is logged and the loop moves on; that watchlist adds
                // nothing to the counters or the digest.
                try
                {
                    // A series with no progress or cached metadata entry is passed null for that
                    // argument.
                    var result = await CheckSeriesForUpdatesAsync(
                        watchlist,
                        settings,
                        catchUpAllSeries,
                        hasCatchUpPause,
                        hasPublishingPause,
                        user.UserName ?? "Unknown",
                        readProgressBySeries.GetValueOrDefault(watchlist.SeriesId),
                        cachedMetadataBySeries.GetValueOrDefault(watchlist.SeriesId),
                        kavitaContext,
                        appContext,
                        discordService,
                        cancellationToken);

                    seriesChecked++;
                    // Counts series with new content, not the number of new files.
                    if (result.NewFilesFound > 0)
                    {
                        updatesFound++;
                    }

                    if (result.PendingUpdate is not null)
                    {
                        updatesForDigest.Add(result.PendingUpdate);
                    }

                    if (result.ThresholdNotificationSent)
                    {
                        thresholdAlertsSent++;
                    }

                    if (result.PublishingStatusNotificationSent)
                    {
                        statusAlertsSent++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error checking series '{SeriesName}' (ID: {SeriesId}) for user {UserId}",
                        watchlist.SeriesName, watchlist.SeriesId, userId);
                }
            }

            // Called once per user after all their watchlists, even when the digest list is empty;
            // its return value is added to the cycle's digest count.
            notificationsSent += await RecordAndDeliverSeriesUpdatesAsync(
                updatesForDigest,
                userId,
                user.UserName ?? "Unknown",
                kavitaContext,
                appContext,
                scanSummaryService,
                discordService,
                pathProvider,
                builder,
                cancellationToken);
        }

        _logger.LogDebug(
            "Series update check cycle completed: {SeriesChecked} series checked, {UpdatesFound} with new content, {UpdateDigestsSent} update digests sent, {ThresholdNotificationsSent} threshold alerts sent, {StatusNotificationsSent} status alerts sent",
            seriesChecked, updatesFound, notificationsSent, thresholdAlertsSent, statusAlertsSent);
    }

    /// <summary>
    /// Builds the series-to-library map with a single query filtered by the given ids; ids with no
    /// matching series are left out.
    /// </summary>
    private static Task<Dictionary<int, int>> ResolveSeriesLibraryMapAsync(
        KavitaDbContext kavitaContext,
        IReadOnlyCollection<int> seriesIds,
        CancellationToken cancellationToken)
        => kavitaContext.Series.AsNoTracking()
            .Where(series => seriesIds.Contains(series.Id))
            .ToDictionaryAsync(series => series.Id, series => series.LibraryId, cancellationToken);

    /// <summary>
    /// Display names by series id, falling back through the original and localized names.
    /// </summary>
    private static async Task<Dictionary<int, string>> LoadSeriesNamesAsync(
        KavitaDbContext kavitaContext,
        IReadOnlyCollection<int> seriesIds,
        CancellationToken cancellationToken)
        => (await kavitaContext.Series.AsNoTracking()
                .Where(series => seriesIds.Contains(series.Id))
                .Select(series => new { series.Id, series.Name, series.OriginalName, series.LocalizedName })
                .ToListAsync(cancellationToken))
            .ToDictionary(series => series.Id, series => series.Name ?? series.OriginalName ?? series.LocalizedName ?? $"Series {series.Id}");
}
