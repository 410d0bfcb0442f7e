/*
 * Runs as a hosted background job that, on a cron schedule or when started through RunAsync,
 * checks watched series in the Kavita database for newly added files and sends Discord alerts.
 * ExecuteAsync waits for each cron occurrence and calls RunAsync, which hands
 * CheckSeriesUpdatesAsync to the single-flight helper under the job's key. Per watchlist entry,
 * CheckSeriesForUpdatesAsync sends any read-progress threshold or publishing-status alert, then
 * counts new files and returns a SeriesCheckResult. Those pending updates go to
 * RecordAndDeliverSeriesUpdatesAsync, which builds one scan summary and sends one digest per
 * webhook URL. Watchlist rows are changed and saved through the AppDbContext as the checks run,
 * while Kavita reads go through ExecuteWithRetryAsync.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.Data.Sqlite;
using KavitaDiscordWeb.Services.Notifications;
using KavitaDiscordWeb.Services.BackgroundJobs;

namespace KavitaDiscordWeb.Services
{
    public partial class SeriesUpdateCheckService : BackgroundService, IBackgroundJob
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<SeriesUpdateCheckService> _logger;
        private readonly CronScheduleService _cronScheduleService;
        private readonly CronScheduleDefinition _scheduleDefinition;
        private readonly BackgroundJobSingleFlight _singleFlight;
        /// <summary>
        /// SQLite's primary result code for SQLITE_BUSY, which is returned when the database file
        /// is locked by another connection.
        /// </summary>
        private const int SqliteResultBusy = 5;

        public SeriesUpdateCheckService(
            IServiceProvider serviceProvider,
            ILogger<SeriesUpdateCheckService> logger,
            CronScheduleService cronScheduleService,
            BackgroundJobSingleFlight singleFlight)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            _cronScheduleService = cronScheduleService;
            // The schedule definition is looked up once, at construction; Key, DisplayName and
            // Description are all read from it, so the job key always matches the cron setting
            // key.
            _scheduleDefinition = cronScheduleService.GetDefinition("cron_series_update_check");
            _singleFlight = singleFlight;
        }

        public string Key => _scheduleDefinition.SettingKey;

        public string DisplayName => _scheduleDefinition.DisplayName;

        public string Description => _scheduleDefinition.Description;

        public bool IncludeInRefreshAll => false;

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Series Update Check Service started. Default cron schedule: {CronExpression}", _scheduleDefinition.DefaultExpression);

            while (!stoppingToken.IsCancellationRequested)
            {
                // Returns whether the occurrence is actually due; when it is false the loop simply
                // waits again without running a check.
                var due = await _cronScheduleService.DelayUntilNextOccurrenceAsync(
                    _scheduleDefinition,
                    "Series Update Check Service",
                    stoppingToken);

                // Cancellation during the delay ends the loop here, before any check is started.
                if (stoppingToken.IsCancellationRequested)
                {
                    break;
                }

                if (due)
                {
                    // Every exception is logged and swallowed so that one failed run does not stop
                    // the loop; the next occurrence still runs, and a cancellation is then caught
                    // by the loop condition.
                    try
                    {
                        _logger.LogDebug("Beginning scheduled update check at {UtcNow} UTC", DateTime.UtcNow);
                        await RunAsync(new BackgroundJobRunContext(null, BackgroundJobTrigger.Scheduled), stoppingToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error occurred while checking for series updates");
                    }
                }
            }
        }

        /// <summary>
        /// Shared entry point for scheduled runs and other callers; the check only runs inside the
        /// delegate given to the single-flight helper, and the fixed success result is returned
        /// only if CheckSeriesUpdatesAsync completes without throwing.
        /// </summary>
        public Task<BackgroundJobRunResult> RunAsync(BackgroundJobRunContext context, CancellationToken cancellationToken)
            => _singleFlight.RunAsync(
                Key,
                context,
                async () =>
                {
                    await CheckSeriesUpdatesAsync(cancellationToken);
                    return BackgroundJobRunResult.Succeeded("Series update checks completed.");
                },
                cancellationToken);

        /// <summary>
        /// Checks one watchlist entry and returns the new-file count, an optional pending digest
        /// item, and whether each alert was sent. New files are counted against
        /// LastSeenMangaFileId, and that marker is advanced and saved before any digest is
        /// attempted.
        /// </summary>
        private async Task<SeriesCheckResult> CheckSeriesForUpdatesAsync(
            SeriesWatchlist watchlist,
            NotificationSettings notificationSettings,
            bool watchedDigestsEnabled,
            bool catchUpPaused,
            bool publishingPaused,
            string username,
            SeriesReadProgressSnapshot? progressSnapshot,
            SeriesMetadataCacheService.CachedSeriesMetadataMatch publishingStatusMatch,
            KavitaDbContext kavitaContext,
            AppDbContext appContext,
            DiscordWebhookService webhookService,
            CancellationToken cancellationToken)
        {
            _logger.LogDebug(
                "Checking series '{SeriesName}' (ID: {SeriesId}) for user watchlist ID {WatchlistId}",
                watchlist.SeriesName,
                watchlist.SeriesId,
                watchlist.Id);

            var webhookUrl = ResolveWebhookUrl(watchlist, notificationSettings);
            // Both alerts are evaluated before the IsEnabled check, so a disabled entry can still
            // get threshold and publishing-status alerts; only new-file detection is gated by it.
            var thresholdNotificationSent = await SendThresholdAlertIfNeededAsync(
                watchlist,
                progressSnapshot,
                catchUpPaused,
                webhookUrl,
                username,
                appContext,
                webhookService,
                cancellationToken);
            var publishingStatusNotificationSent = await SendPublishingStatusAlertIfNeededAsync(
                watchlist,
                publishingStatusMatch,
                publishingPaused,
                webhookUrl,
                appContext,
                webhookService,
                cancellationToken);

            if (!watchlist.IsEnabled)
            {
                return new SeriesCheckResult(0, null, thresholdNotificationSent, publishingStatusNotificationSent);
            }

            // The ID is projected to int? so that a series with no files gives null from MaxAsync
            // instead of throwing on an empty sequence.
            var maxMangaFileId = await ExecuteWithRetryAsync(
                () => kavitaContext.MangaFiles
                    .Where(mf => mf.Chapter.Volume.SeriesId == watchlist.SeriesId)
                    .Select(mf => (int?)mf.Id)
                    .MaxAsync(cancellationToken),
                cancellationToken);

            _logger.LogDebug(
                "Series '{SeriesName}' (ID: {SeriesId}) current max MangaFile ID: {MaxId}, last seen MangaFile ID: {LastSeenId}",
                watchlist.SeriesName,
                watchlist.SeriesId,
                maxMangaFileId,
                watchlist.LastSeenMangaFileId);

            // The first check only records a baseline, so files that existed before watching began
            // are never reported. For example, a current max ID of 120 stores 120 and reports 0
            // new files; a series with no files stores 0.
            if (!watchlist.LastSeenMangaFileId.HasValue)
            {
                var baseline = maxMangaFileId ?? 0;
                _logger.LogInformation(
                    "First check for series '{SeriesName}' (ID: {SeriesId}): recording baseline MangaFile ID {Baseline}. New additions will be detected starting from the next check cycle.",
                    watchlist.SeriesName,
                    watchlist.SeriesId,
                    baseline);
                watchlist.LastSeenMangaFileId = baseline;
                watchlist.LastChecked = DateTime.UtcNow;
                await appContext.SaveChangesAsync(cancellationToken);
                return new SeriesCheckResult(0, null, thresholdNotificationSent, publishingStatusNotificationSent);
            }

            var lastSeenId = watchlist.LastSeenMangaFileId.Value;
            _logger.LogDebug(
                "Querying new MangaFiles for series '{SeriesName}' (ID: {SeriesId}) with ID > {LastSeenId}",
                watchlist.SeriesName,
                watchlist.SeriesId,
                lastSeenId);

            // Counts files above the stored marker. With a marker of 120 and new files 121 and
            // 122, the count is 2 and the marker then moves to 122.
            var newFileCount = await ExecuteWithRetryAsync(
                () => kavitaContext.MangaFiles
                    .Where(mf => mf.Chapter.Volume.SeriesId == watchlist.SeriesId && mf.Id > lastSeenId)
                    .CountAsync(cancellationToken),
                cancellationToken);

            // If the series has no files left, the max is null and the old marker is kept. The
            // marker is saved here, before delivery, so a later failed digest does not cause these
            // files to be reported again next cycle.
            watchlist.LastSeenMangaFileId = maxMangaFileId ?? lastSeenId;
            watchlist.LastChecked = DateTime.UtcNow;
            await appContext.SaveChangesAsync(cancellationToken);

            if (newFileCount == 0)
            {
                _logger.LogDebug(
                    "No new files found for series '{SeriesName}' (ID: {SeriesId}) since MangaFile ID {LastSeenId}",
                    watchlist.SeriesName,
                    watchlist.SeriesId,
                    lastSeenId);
                return new SeriesCheckResult(0, null, thresholdNotificationSent, publishingStatusNotificationSent);
            }

            _logger.LogInformation(
                "Found {NewCount} new file(s) for series '{SeriesName}' (ID: {SeriesId}) since MangaFile ID {LastSeenId} (new max ID: {MaxId})",
                newFileCount,
                watchlist.SeriesName,
                watchlist.SeriesId,
                lastSeenId,
                watchlist.LastSeenMangaFileId);

            // The new-file count is still returned for the caller's totals, but with no pending
            // update nothing reaches the summary or a digest.
            if (!watchedDigestsEnabled)
            {
                _logger.LogDebug(
                    "New files found for watched series '{SeriesName}' (ID: {SeriesId}) but this reader's new-chapter scope is not 'series you watch' — no per-series digest.",
                    watchlist.SeriesName,
                    watchlist.SeriesId);
                return new SeriesCheckResult(newFileCount, null, thresholdNotificationSent, publishingStatusNotificationSent);
            }

            if (!string.IsNullOrWhiteSpace(webhookUrl))
            {
                _logger.LogDebug(
                    "Queueing series update for digest delivery for series '{SeriesName}': {NewCount} new file(s) for user '{Username}'",
                    watchlist.SeriesName,
                    newFileCount,
                    username);
            }
            else
            {
                _logger.LogDebug(
                    "New files detected for series '{SeriesName}' (ID: {SeriesId}) but no webhook is configured — recording in the scan summary only, no Discord digest will be sent.",
                    watchlist.SeriesName,
                    watchlist.SeriesId);
            }

            // A pending update is returned even when there is no webhook URL, so the series still
            // appears in the scan summary; RecordAndDeliverSeriesUpdatesAsync skips blank URLs
            // when it sends.
            return new SeriesCheckResult(
                newFileCount,
                new PendingSeriesUpdate(watchlist, newFileCount, webhookUrl),
                thresholdNotificationSent,
                publishingStatusNotificationSent);
        }

        /// <summary>
        /// Creates one scan summary for all of the user's pending updates, then sends one digest
        /// per distinct webhook URL, all linking to that summary. Returns how many digests were
        /// sent successfully, not how many series were included.
        /// </summary>
        private async Task<int> RecordAndDeliverSeriesUpdatesAsync(
            IReadOnlyList<PendingSeriesUpdate> pendingUpdates,
            int userId,
            string username,
            KavitaDbContext kavitaContext,
            AppDbContext appContext,
            ScanSummaryService scanSummaryService,
            DiscordWebhookService webhookService,
            KavitaPathProvider kavitaPaths,
            SeriesLinkBuilder seriesLinks,
            CancellationToken cancellationToken)
        {
            // With nothing pending, no summary is created and no digest is sent.
            if (pendingUpdates.Count == 0)
            {
                return 0;
            }

            var summary = await scanSummaryService.CreateSeriesUpdateSummaryAsync(
                ScanSummaryService.ScanSummaryOwner.ForUser(userId),
                pendingUpdates.Select(update => new ScanSummaryService.SeriesUpdateSummaryInput(
                    update.Watchlist.SeriesId,
                    update.Watchlist.SeriesName,
                    update.NewFileCount)).ToList(),
                cancellationToken);

            // URLs are grouped with ordinal comparison, so URLs that differ only in letter case
            // produce separate digests.
            var webhookGroups = pendingUpdates
                .Where(update => !string.IsNullOrWhiteSpace(update.WebhookUrl))
                .GroupBy(update => update.WebhookUrl!, StringComparer.Ordinal);

            var digestsSent = 0;
            foreach (var webhookGroup in webhookGroups)
            {
                var updates = webhookGroup.ToList();
                // Cover images are loaded only when the group fits in a single message. With a
                // limit of 10 embeds, a group of 10 series gets thumbnails and a group of 11 gets
                // none.
                var details = await LoadSeriesEmbedDetailsAsync(
                    updates.Select(update => update.Watchlist.SeriesId).Distinct().ToList(),
                    updates.Count <= DiscordWebhookService.MaxEmbedsPerMessage,
                    kavitaContext,
                    kavitaPaths,
                    cancellationToken);

                var sent = await webhookService.SendSeriesUpdateDigestAsync(
                    webhookGroup.Key,
                    updates.Select(update =>
                    {
                        // A series missing from the Kavita query has no detail entry, so the item
                        // is sent with no cover and a null library ID is passed to the link
                        // builder.
                        var detail = details.GetValueOrDefault(update.Watchlist.SeriesId);
                        return new DiscordWebhookService.SeriesUpdateDigestItem(
                            update.Watchlist.SeriesName,
                            update.NewFileCount,
                            detail?.Cover,
                            seriesLinks.Build(detail?.LibraryId, update.Watchlist.SeriesId));
                    }).ToList(),
                    summary.AbsoluteUrl,
                    "series you watch");

                // On a failed send, LastNotified is left unchanged, but the file markers were
                // already advanced during the per-series checks, so these files are not counted
                // again.
                if (!sent)
                {
                    _logger.LogWarning(
                        "Failed to send series update digest containing {Count} series for user '{Username}'",
                        updates.Count,
                        username);
                }
                else
                {
                    // One timestamp is shared by every series in the group and saved in a single
                    // SaveChangesAsync call.
                    var notifiedAt = DateTime.UtcNow;
                    foreach (var update in updates)
                    {
                        update.Watchlist.LastNotified = notifiedAt;
                    }

                    await appContext.SaveChangesAsync(cancellationToken);
                    digestsSent++;
                }
            }

            return digestsSent;
        }

        /// <summary>
        /// Loads library IDs and optional cover attachments for the given series in one untracked
        /// query. Series that are not found get no entry in the returned dictionary.
        /// </summary>
        private async Task<Dictionary<int, SeriesEmbedDetail>> LoadSeriesEmbedDetailsAsync(
            IReadOnlyList<int> seriesIds,
            bool includeCovers,
            KavitaDbContext kavitaContext,
            KavitaPathProvider kavitaPaths,
            CancellationToken cancellationToken)
        {
            var details = new Dictionary<int, SeriesEmbedDetail>();
            if (seriesIds.Count == 0)
            {
                return details;
            }

            var rows = await ExecuteWithRetryAsync(
                () => kavitaContext.Series
                    .AsNoTracking()
                    .Where(s => seriesIds.Contains(s.Id))
                    .Select(s => new { s.Id, s.LibraryId, s.CoverImage })
                    .ToListAsync(cancellationToken),
                cancellationToken);

            // Covers are read only when the caller allows them and the path provider reports that
            // covers are available.
            var loadCovers = includeCovers && kavitaPaths.CoversAvailable;
            foreach (var row in rows)
            {
                DiscordWebhookService.WebhookAttachment? cover = null;
                // A null resolved path means the series is sent without a thumbnail.
                var coverPath = loadCovers ? kavitaPaths.ResolveCoverFilePath(row.CoverImage) : null;
                if (coverPath != null)
                {
                    try
                    {
                        var fileName = Path.GetFileName(coverPath);
                        var contentType = KavitaPathProvider.ResolveImageContentType(coverPath);
                        var bytes = await File.ReadAllBytesAsync(coverPath, cancellationToken);
                        cover = new DiscordWebhookService.WebhookAttachment(fileName, contentType, bytes);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        _logger.LogDebug(
                            ex,
                            "Could not read cover image {CoverPath} for series {SeriesId}; sending its update without a thumbnail.",
                            coverPath,
                            row.Id);
                    }
                }

                details[row.Id] = new SeriesEmbedDetail(row.LibraryId, cover);
            }

            return details;
        }

        /// <summary>
        /// Alerts when a series' read percentage falls from above the watch threshold to at or
        /// below it. Returns true only when an alert was actually sent.
        /// </summary>
        private async Task<bool> SendThresholdAlertIfNeededAsync(
            SeriesWatchlist watchlist,
            SeriesReadProgressSnapshot? progressSnapshot,
            bool catchUpPaused,
            string? webhookUrl,
            string username,
            AppDbContext appContext,
            DiscordWebhookService webhookService,
            CancellationToken cancellationToken)
        {
            // Entries with no threshold set, or with no progress snapshot, are skipped entirely,
            // and the stored reading is left untouched.
            if (!watchlist.AlertThresholdPercentage.HasValue || progressSnapshot is null)
            {
                return false;
            }

            var previousReadPercentage = watchlist.LastObservedReadPercentage;
            var currentReadPercentage = progressSnapshot.ReadPercentage;
            var threshold = watchlist.AlertThresholdPercentage.Value;

            // The first observed reading is only stored as a baseline, so no alert can fire on the
            // first check.
            if (!previousReadPercentage.HasValue)
            {
                watchlist.LastObservedReadPercentage = currentReadPercentage;
                await appContext.SaveChangesAsync(cancellationToken);
                _logger.LogDebug(
                    "Threshold baseline recorded for series '{SeriesName}' at {ReadPercentage}% read",
                    watchlist.SeriesName,
                    currentReadPercentage);
                return false;
            }

            // For example, with a threshold of 80, a previous reading of 90 and a current reading
            // of 75, the threshold is crossed. With a previous reading of 75 and a current reading
            // of 70 it is not crossed, and 70 is stored instead.
            var crossedThreshold = previousReadPercentage.Value > threshold && currentReadPercentage <= threshold;
            if (!crossedThreshold)
            {
                // The reading is saved only when it changed, which avoids a write on every cycle.
                if (previousReadPercentage != currentReadPercentage)
                {
                    watchlist.LastObservedReadPercentage = currentReadPercentage;
                    await appContext.SaveChangesAsync(cancellationToken);
                }

                return false;
            }

            // The reading is still recorded while reminders are paused, so the same crossing does
            // not alert later, because the stored value is then already at or below the threshold.
            if (catchUpPaused)
            {
                _logger.LogDebug(
                    "Threshold crossed for series '{SeriesName}' while catch-up reminders are paused; recording the reading without alerting",
                    watchlist.SeriesName);
                watchlist.LastObservedReadPercentage = currentReadPercentage;
                await appContext.SaveChangesAsync(cancellationToken);
                return false;
            }

            // The stored reading is deliberately left above the threshold here, so the crossing is
            // detected again on a later cycle once a webhook is configured.
            if (string.IsNullOrWhiteSpace(webhookUrl))
            {
                _logger.LogWarning(
                    "Threshold crossed for series '{SeriesName}' (ID: {SeriesId}) but no webhook is configured",
                    watchlist.SeriesName,
                    watchlist.SeriesId);
                return false;
            }

            var sent = await webhookService.SendSeriesThresholdAlertAsync(
                webhookUrl,
                watchlist.SeriesName,
                currentReadPercentage,
                threshold,
                progressSnapshot.ReadCount,
                progressSnapshot.TotalCount,
                progressSnapshot.ProgressUnitLabel);

            // The reading is stored only after a successful send, so a failed send is retried on
            // the next cycle as long as the reading stays at or below the threshold.
            if (sent)
            {
                watchlist.LastObservedReadPercentage = currentReadPercentage;
                await appContext.SaveChangesAsync(cancellationToken);
            }

            return sent;
        }
    }
}
