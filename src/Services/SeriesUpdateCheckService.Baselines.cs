using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.BackgroundJobs;
using KavitaDiscordWeb.Services.Notifications;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.Text.Json;

namespace KavitaDiscordWeb.Services;

public partial class SeriesUpdateCheckService : BackgroundService, IBackgroundJob
{
    // Returns whether the alert was actually delivered. The stored status is left untouched when
    // delivery fails, so a transient outage is retried on a later poll rather than lost.
    private async Task<bool> SendPublishingStatusAlertIfNeededAsync(
        SeriesWatchlist watchlist,
        SeriesMetadataCacheService.CachedSeriesMetadataMatch publishingStatusMatch,
        bool publishingPaused,
        string? webhookUrl,
        AppDbContext appContext,
        DiscordWebhookService webhookService,
        CancellationToken cancellationToken)
    {
        if (!watchlist.PublishingStatusAlertsEnabled)
            return false;

        // The status is normalised before the null check on the match. This relies on the
        // null-conditional returning null when there is no match.
        var currentStatus = NormalizeMetadataStatus(publishingStatusMatch?.Status);
        if (publishingStatusMatch == null || string.IsNullOrWhiteSpace(currentStatus))
            return false;

        var baselineSeriesId = watchlist.LastObservedMangaBakaSeriesId;
        var previousStatus = NormalizeMetadataStatus(watchlist.LastObservedMangaBakaStatus);

        // A missing baseline, or one recorded against a different matched series, means the stored
        // status describes something else. Comparing against it could raise a false alert, so the
        // current status becomes the new baseline and this poll stays silent.
        if (!baselineSeriesId.HasValue || baselineSeriesId.Value != publishingStatusMatch.MangaBakaSeriesId)
        {
            watchlist.LastObservedMangaBakaSeriesId = publishingStatusMatch.MangaBakaSeriesId;
            watchlist.LastObservedMangaBakaStatus = currentStatus;
            await appContext.SaveChangesAsync(cancellationToken);
            _logger.LogDebug(
                "Publishing-status baseline recorded for series '{SeriesName}' using MangaBaka series {MangaBakaSeriesId}",
                watchlist.SeriesName,
                publishingStatusMatch.MangaBakaSeriesId);
            return false;
        }

        // A change needs a non-blank stored status that differs from the current one, ignoring
        // case. Statuses are trimmed first, so "Ongoing " and "ongoing" count as the same status.
        var statusChanged = !string.IsNullOrWhiteSpace(previousStatus)
                            && !string.Equals(previousStatus, currentStatus, StringComparison.OrdinalIgnoreCase);

        // Nothing changed (or this is the first time a status has been observed): keep the stored
        // status current and stay silent. Recording the status without alerting is also what a paused
        // schedule does below, so a status change spanning a pause produces no alert once it resumes.
        if (!statusChanged)
        {
            // This is only true when the stored status was blank, the first observation for this
            // baseline. A case-only difference counts as unchanged and is never written back.
            if (!string.Equals(previousStatus, currentStatus, StringComparison.OrdinalIgnoreCase))
            {
                watchlist.LastObservedMangaBakaStatus = currentStatus;
                await appContext.SaveChangesAsync(cancellationToken);
            }

            return false;
        }

        // The pause check comes after change detection, so the change is still consumed while
        // paused. Moving it earlier would hold the change until the schedule resumes and then
        // alert on it.
        if (publishingPaused)
        {
            _logger.LogDebug(
                "Publishing status changed for series '{SeriesName}' while these alerts are paused; recording the new status without alerting",
                watchlist.SeriesName);
            watchlist.LastObservedMangaBakaStatus = currentStatus;
            await appContext.SaveChangesAsync(cancellationToken);
            return false;
        }

        // The status is deliberately not recorded here. The change stays pending, and a later poll
        // alerts once a webhook is configured.
        if (string.IsNullOrWhiteSpace(webhookUrl))
        {
            _logger.LogWarning(
                "Publishing status changed for series '{SeriesName}' (ID: {SeriesId}) but no webhook is configured",
                watchlist.SeriesName,
                watchlist.SeriesId);
            return false;
        }

        var sent = await webhookService.SendSeriesPublishingStatusChangeAlertAsync(
            webhookUrl,
            watchlist.SeriesName,
            previousStatus!,
            currentStatus,
            $"https://mangabaka.org/{publishingStatusMatch.MangaBakaSeriesId}?utm_source=marginalia");

        // Mark the new status consumed only once the alert has actually reached Discord. Doing it on a
        // failed send would lose the event outright: the next poll would compare against the status it
        // had just recorded and conclude nothing had changed.
        if (sent)
        {
            watchlist.LastObservedMangaBakaStatus = currentStatus;
            await appContext.SaveChangesAsync(cancellationToken);
        }

        // Returning false here means "not delivered". The caller cannot tell a failed send from
        // any of the silent paths above.
        return sent;
    }

    /// <summary>Resolves the Discord destination for an alert about <paramref name="watchlist"/>: its own
    /// per-series channel when one is configured, otherwise the shared channel on the reader's
    /// notification settings. Returns null when neither is set.</summary>
    private string? ResolveWebhookUrl(SeriesWatchlist watchlist, NotificationSettings notificationSettings)
    {
        // The series-specific channel takes precedence over the reader's default. Null means there
        // is no destination at all.
        var destination = NotificationRouter.ResolveReaderDestination(notificationSettings, watchlist);

        if (destination != null)
        {
            _logger.LogDebug(
                "Routing '{SeriesName}' to the {Which} channel",
                watchlist.SeriesName,
                string.IsNullOrWhiteSpace(watchlist.WebhookUrl) ? "reader's default" : "series-specific");
        }

        return destination;
    }

    /// <summary>
    /// Whether polling is paused for a schedule: true while <paramref name="pausedUntilUtc"/> is set to a
    /// timestamp still in the future. A null or past value means the schedule is active. The value is
    /// stored in UTC, so the comparison avoids any host-timezone dependence.
    /// </summary>
    internal static bool IsPaused(DateTime? pausedUntilUtc, DateTime nowUtc)
        => pausedUntilUtc.HasValue && pausedUntilUtc.Value > nowUtc;

    private static string? NormalizeMetadataStatus(string? status)
    {
        // A blank status is treated as no status, so whitespace from the metadata never counts as
        // a change.
        if (string.IsNullOrWhiteSpace(status))
            return null;

        return status.Trim();
    }

    private async Task<Dictionary<int, HashSet<int>>> GetAccessibleLibraryIdsByUserAsync(
        KavitaDbContext kavitaContext,
        KavitaAdminService adminService,
        IReadOnlyCollection<int> userIds,
        CancellationToken cancellationToken)
    {
        // With no users there is nothing to look up, so the admin query is skipped entirely.
        if (userIds.Count == 0)
            return [];

        var adminUserIds = (await ExecuteWithRetryAsync(
                () => adminService.GetAdminUserIdsAsync(cancellationToken),
                cancellationToken))
            .ToHashSet();

        var result = new Dictionary<int, HashSet<int>>();
        // Admins see every library regardless of explicit grants, so they take all library ids
        // instead of their AppUserLibraries rows.
        var requestedAdminIds = userIds.Where(adminUserIds.Contains).ToList();
        if (requestedAdminIds.Count > 0)
        {
            var allLibraryIds = await ExecuteWithRetryAsync(
                () => kavitaContext.Libraries
                    .AsNoTracking()
                    .Select(library => library.Id)
                    .ToListAsync(cancellationToken),
                cancellationToken);

            // Each admin gets its own set so that a later change to one reader's set cannot affect
            // another's.
            foreach (var userId in requestedAdminIds)
                result[userId] = allLibraryIds.ToHashSet();
        }

        var nonAdminUserIds = userIds.Where(id => !adminUserIds.Contains(id)).ToList();
        if (nonAdminUserIds.Count > 0)
        {
            var accesses = await ExecuteWithRetryAsync(
                () => kavitaContext.AppUserLibraries
                    .AsNoTracking()
                    .Where(access => nonAdminUserIds.Contains(access.UserId))
                    .ToListAsync(cancellationToken),
                cancellationToken);

            // A non-admin with no library grants has no entry in the result at all, rather than an
            // empty set. Callers must treat a missing key as no access.
            foreach (var group in accesses.GroupBy(access => access.UserId))
                result[group.Key] = group.Select(access => access.LibraryId).ToHashSet();
        }

        return result;
    }

    private static async Task AdvanceGroupSeriesBoundariesAsync(
        AppDbContext appContext,
        int groupId,
        IReadOnlyCollection<int> libraryIds,
        LibrarySettleState settleState,
        CancellationToken cancellationToken)
    {
        var assignments = await appContext.LibraryNotificationGroups
            .Where(assignment => assignment.NotificationGroupId == groupId && libraryIds.Contains(assignment.LibraryId))
            .ToListAsync(cancellationToken);
        foreach (var assignment in assignments)
        {
            // Boundaries only move forward. Math.Max keeps a mark that is lower than the stored
            // start from re-announcing items, and libraries without a settled mark are left
            // untouched. A null start counts as 0.
            if (settleState.Marks.TryGetValue(assignment.LibraryId, out var marks))
                assignment.StartingSeriesId = Math.Max(assignment.StartingSeriesId ?? 0, marks.MaxSeriesId);
        }

        await appContext.SaveChangesAsync(cancellationToken);
    }

    private static async Task AdvanceGroupMangaFileBoundariesAsync(
        AppDbContext appContext,
        int groupId,
        IReadOnlyCollection<int> libraryIds,
        LibrarySettleState settleState,
        CancellationToken cancellationToken)
    {
        var assignments = await appContext.LibraryNotificationGroups
            .Where(assignment => assignment.NotificationGroupId == groupId && libraryIds.Contains(assignment.LibraryId))
            .ToListAsync(cancellationToken);
        foreach (var assignment in assignments)
        {
            // This is the same forward-only rule as for series, applied to the manga file
            // boundary.
            if (settleState.Marks.TryGetValue(assignment.LibraryId, out var marks))
                assignment.StartingMangaFileId = Math.Max(assignment.StartingMangaFileId ?? 0, marks.MaxMangaFileId);
        }

        await appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Libraries that share the same floor value form one slice, so each distinct floor needs only
    /// one query. For example, floors 0, 50 and 50 give two slices.
    /// </summary>
    private static IReadOnlyList<FloorSlice> GroupByFloor(
        IEnumerable<int> libraryIds,
        Func<int, int> floorSelector)
        => libraryIds.GroupBy(floorSelector)
            .Select(slice => new FloorSlice(slice.Key, [.. slice]))
            .ToList();

    private static async Task<Dictionary<int, UserLibraryNotificationBaseline>> ResolveLibraryBaselinesAsync(
        AppDbContext appContext,
        int userId,
        IReadOnlyCollection<int> libraryIds,
        NotificationSettings legacy,
        LibrarySettleState settleState,
        CancellationToken cancellationToken)
    {
        var existing = await appContext.UserLibraryNotificationBaselines
            .Where(baseline => baseline.UserId == userId && libraryIds.Contains(baseline.LibraryId))
            .ToDictionaryAsync(baseline => baseline.LibraryId, cancellationToken);

        var now = DateTime.UtcNow;
        foreach (var libraryId in libraryIds)
        {
            // Existing baselines are never overwritten here. Only libraries the reader has no row
            // for get a new one.
            if (existing.ContainsKey(libraryId))
                continue;

            var discoveredAfterBootstrap = settleState.DiscoveredAfterBootstrap.Contains(libraryId);
            // A library without settled marks defaults to 0 and 0. If the legacy ceiling is also
            // null, the new baseline starts from zero, like a newly discovered library.
            var marks = settleState.Marks.GetValueOrDefault(libraryId, new LibraryMarks(0, 0));
            var baseline = new UserLibraryNotificationBaseline
            {
                UserId = userId,
                LibraryId = libraryId,
                // A library discovered after bootstrap starts from zero. An older library continues from
                // the reader's legacy shared ceiling, falling back to the library's settled ceiling.
                LastSeenSeriesId = discoveredAfterBootstrap
                    ? 0
                    : legacy.LastSeenSeriesId ?? marks.MaxSeriesId,
                LastSeenMangaFileId = discoveredAfterBootstrap
                    ? 0
                    : legacy.LastSeenMangaFileId ?? marks.MaxMangaFileId,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            };

            // The new rows are only added to the context. Saving them is left to the caller,
            // together with any advances made afterwards.
            appContext.UserLibraryNotificationBaselines.Add(baseline);
            existing[libraryId] = baseline;
        }
        return existing;
    }

    private static void AdvanceSeriesBaselines(
        IReadOnlyDictionary<int, UserLibraryNotificationBaseline> baselines,
        IReadOnlyCollection<int> libraryIds,
        LibrarySettleState settleState,
        NotificationSettings legacy)
    {
        var now = DateTime.UtcNow;
        foreach (var libraryId in libraryIds)
        {
            // A library lacking either a baseline or a settled mark is skipped, so its position
            // stays where it was.
            if (!baselines.TryGetValue(libraryId, out var baseline) || !settleState.Marks.TryGetValue(libraryId, out var marks))
                continue;

            baseline.LastSeenSeriesId = Math.Max(baseline.LastSeenSeriesId, marks.MaxSeriesId);
            baseline.UpdatedAtUtc = now;
            // The legacy shared ceiling is raised to the highest mark across all of the reader's
            // libraries. Libraries created later that fall back to it will therefore start after
            // everything already announced.
            legacy.LastSeenSeriesId = Math.Max(legacy.LastSeenSeriesId ?? 0, marks.MaxSeriesId);
        }

        // UpdatedAt is stamped even when no library advanced.
        legacy.UpdatedAt = now;
    }

    private static void AdvanceMangaFileBaselines(
        IReadOnlyDictionary<int, UserLibraryNotificationBaseline> baselines,
        IReadOnlyCollection<int> libraryIds,
        LibrarySettleState settleState,
        NotificationSettings legacy)
    {
        var now = DateTime.UtcNow;
        foreach (var libraryId in libraryIds)
        {
            if (!baselines.TryGetValue(libraryId, out var baseline) || !settleState.Marks.TryGetValue(libraryId, out var marks))
                continue;

            baseline.LastSeenMangaFileId = Math.Max(baseline.LastSeenMangaFileId, marks.MaxMangaFileId);
            baseline.UpdatedAtUtc = now;
            // This keeps the legacy shared file ceiling in step with the per-library baselines,
            // for the same reason as the series ceiling.
            legacy.LastSeenMangaFileId = Math.Max(legacy.LastSeenMangaFileId ?? 0, marks.MaxMangaFileId);
        }

        legacy.UpdatedAt = now;
    }

    private async Task<MaximaScan> ResolveMaximaScanFloorsAsync(
        KavitaDbContext kavitaContext,
        IReadOnlyDictionary<int, LibraryScanSettleMark> stored,
        CancellationToken cancellationToken)
    {
        // With no stored marks no library can have been vouched for, so both feeds are scanned in full.
        if (stored.Count == 0)
            return new MaximaScan(0, 0, FullRescan: true);

        // A null maximum means the table is empty and is treated as 0. Against any positive stored
        // mark, that triggers the rebuild branch below.
        var globalMaxSeriesId = await ExecuteWithRetryAsync(
            () => kavitaContext.Series.Select(series => (int?)series.Id).MaxAsync(cancellationToken),
            cancellationToken)
            ?? 0;
        var globalMaxMangaFileId = await ExecuteWithRetryAsync(
            () => kavitaContext.MangaFiles.Select(file => (int?)file.Id).MaxAsync(cancellationToken),
            cancellationToken)
            ?? 0;

        // A maximum below the recorded mark means the table was emptied and rebuilt, so the current
        // rows cannot be the ones that were vouched for and every library is rescanned in full.
        var recordedSeriesId = stored.Values.Max(mark => mark.LastMaxSeriesId);
        var recordedMangaFileId = stored.Values.Max(mark => mark.LastMaxMangaFileId);
        // Either table alone falling below its recorded maximum forces a full rescan of both
        // feeds. For example, stored series marks of 500 with a current series maximum of 120
        // rescan everything, even if the file maximum is still above its mark.
        if (globalMaxSeriesId < recordedSeriesId || globalMaxMangaFileId < recordedMangaFileId)
        {
            _logger.LogWarning(
                "Kavita's maximum Series/MangaFile id ({SeriesId}/{MangaFileId}) is below what was last recorded ({RecordedSeriesId}/{RecordedMangaFileId}); rescanning every library's marks in full.",
                globalMaxSeriesId,
                globalMaxMangaFileId,
                recordedSeriesId,
                recordedMangaFileId);
            return new MaximaScan(0, 0, FullRescan: true);
        }

        // Otherwise scanning resumes from the lowest mark recorded for any library.
        return new MaximaScan(
            stored.Values.Min(mark => mark.LastMaxSeriesId),
            stored.Values.Min(mark => mark.LastMaxMangaFileId),
            FullRescan: false);
    }
}
