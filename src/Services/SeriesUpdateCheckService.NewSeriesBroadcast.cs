/*
 * Announces newly added series to each notification group's webhook. The highest series ID is read
 * once, and then each group destination is checked against its stored last-seen ID and per-library
 * starting floors, using only the libraries that the settle state reports as settled. New series
 * are merged in ID order, saved as a scan summary and sent as a digest that links to it. An
 * exception for one group is logged, and the loop moves on to the next group.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.Notifications;

namespace KavitaDiscordWeb.Services;

public partial class SeriesUpdateCheckService : BackgroundService, BackgroundJobs.IBackgroundJob
{
    private async Task BroadcastNewSeriesAsync(
        KavitaDbContext kavitaContext,
        AppDbContext appContext,
        DiscordWebhookService webhookService,
        ScanSummaryService scanSummaryService,
        IReadOnlyList<NotificationRouter.GroupDestination> destinations,
        LibrarySettleState settleState,
        CancellationToken cancellationToken)
    {
        // With no destinations, the series table is never queried.
        if (destinations.Count == 0)
            return;

        // The nullable cast makes MaxAsync return null on an empty table instead of throwing, and
        // GetValueOrDefault later turns that null into a baseline of 0.
        var maxSeriesId = await ExecuteWithRetryAsync(() =>
            kavitaContext.Series
                .AsNoTracking()
                .MaxAsync(series => (int?)series.Id, cancellationToken),
            cancellationToken);

        foreach (var destination in destinations)
        {
            try
            {
                var group = await appContext.NotificationGroups
                    .FirstOrDefaultAsync(entity => entity.Id == destination.GroupId, cancellationToken);
                if (group == null) continue;

                // A group with no stored last-seen ID only records a baseline and announces
                // nothing on this pass. For example, if the maximum ID is 500, existing series up
                // to 500 are never treated as new for that group.
                if (!group.LastSeenSeriesId.HasValue)
                {
                    group.LastSeenSeriesId = maxSeriesId.GetValueOrDefault();
                    group.UpdatedAtUtc = DateTime.UtcNow;
                    await appContext.SaveChangesAsync(cancellationToken);
                    _logger.LogInformation(
                        "First new-series broadcast check for group '{Group}': recording baseline series ID {Baseline}",
                        group.Name,
                        group.LastSeenSeriesId);
                    continue;
                }

                var groupFloor = group.LastSeenSeriesId.Value;
                // Libraries with an ID of 0 or below, and libraries that are not yet settled, are
                // left out of both the queries and the boundary advance below.
                var groupLibraries = destination.Libraries
                    .Where(library => library.LibraryId > 0 && settleState.IsSettled(library.LibraryId))
                    .ToList();
                if (groupLibraries.Count == 0) continue;

                var groupSliceLibraryIds = groupLibraries.Select(library => library.LibraryId).ToArray();

                // Each returned floor has a floor value and a set of library IDs, and one Kavita
                // query runs per floor, keeping series whose ID is strictly above that floor.
                var groupDetectionFloors = NotificationRouter.BuildDetectionFloors(
                    groupLibraries,
                    groupFloor,
                    library => library.StartingSeriesId);
                var newSeriesForGroup = new List<Series>();
                foreach (var floor in groupDetectionFloors)
                {
                    // The IDs are copied into an array so that Contains can translate to an SQL IN
                    // list.
                    var sliceLibraryIds = floor.LibraryIds.ToArray();
                    var floorValue = floor.Floor;
                    var slice = await ExecuteWithRetryAsync(() =>
                        kavitaContext.Series
                            .AsNoTracking()
                            .Where(series => series.Id > floorValue && sliceLibraryIds.Contains(series.LibraryId))
                            .OrderBy(series => series.Id)
                            .ToListAsync(cancellationToken), cancellationToken);
                    newSeriesForGroup.AddRange(slice);
                }

                // Each slice is ordered only within itself, so the merged list is sorted again to
                // put the summary and digest in ascending ID order.
                newSeriesForGroup = newSeriesForGroup.OrderBy(series => series.Id).ToList();
                if (newSeriesForGroup.Count == 0)
                {
                    // The boundaries for the settled libraries advance even when nothing new was
                    // found.
                    await AdvanceGroupSeriesBoundariesAsync(
                        appContext,
                        group.Id,
                        groupSliceLibraryIds,
                        settleState,
                        cancellationToken);
                    continue;
                }

                _logger.LogInformation(
                    "Announcing {Count} new series to notification group '{Group}' across {LibraryCount} settled library/libraries",
                    newSeriesForGroup.Count,
                    group.Name,
                    groupSliceLibraryIds.Length);

                var createdSummary = await scanSummaryService.CreateNewSeriesSummaryAsync(
                    ScanSummaryService.ScanSummaryOwner.ForGroup(group.Id),
                    newSeriesForGroup,
                    cancellationToken);

                // The boundaries advance before the webhook is sent and regardless of its outcome,
                // and a failed send is only logged.
                await AdvanceGroupSeriesBoundariesAsync(
                    appContext,
                    group.Id,
                    groupSliceLibraryIds,
                    settleState,
                    cancellationToken);

                // Each display name falls back from Name to OriginalName to LocalizedName. For
                // example, series 42 with none of these gets "Series 42".
                var webhookSent = await webhookService.SendNewSeriesDigestAsync(
                    destination.WebhookUrl,
                    newSeriesForGroup.Select(series => series.Name ?? series.OriginalName ?? series.LocalizedName ?? $"Series {series.Id}").ToList(),
                    createdSummary.AbsoluteUrl);

                if (!webhookSent)
                {
                    _logger.LogWarning(
                        "Failed to announce {Count} new series to notification group '{Group}'",
                        newSeriesForGroup.Count,
                        group.Name);
                }
            }
            catch (Exception ex)
            {
                // This catch covers query, save, summary and send failures alike, and it also
                // catches cancellation exceptions.
                _logger.LogError(ex, "Error broadcasting new series to notification group {GroupId}", destination.GroupId);
            }
        }
    }
}
