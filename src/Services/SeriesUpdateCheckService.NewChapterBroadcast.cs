/*
 * Announces newly added chapter files to each notification group by comparing Kavita's MangaFile
 * IDs against a per-group last-seen marker. For each destination it loads the group, records a
 * baseline the first time it sees the group, keeps only settled libraries, and counts new files
 * per series above each detection floor. It then creates one scan summary, advances the group's
 * boundaries, loads embed details and posts one digest to the group's webhook. A failure for one
 * group is logged, and the loop moves on to the next group.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.BackgroundJobs;
using KavitaDiscordWeb.Services.Notifications;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public partial class SeriesUpdateCheckService : BackgroundService, IBackgroundJob
{
    /// <summary>
    /// The current maximum MangaFile ID is read once, before the loop, so every group that gets its
    /// baseline in this call is given the same value.
    /// </summary>
    private async Task BroadcastNewChaptersAsync(
        KavitaDbContext kavitaContext,
        AppDbContext appContext,
        DiscordWebhookService webhookService,
        ScanSummaryService scanSummaryService,
        IReadOnlyList<NotificationRouter.GroupDestination> destinations,
        SeriesLinkBuilder seriesLinks,
        LibrarySettleState settleState,
        CancellationToken cancellationToken)
    {
        // With no destinations, the method returns before querying Kavita at all.
        if (destinations.Count == 0) return;

        // Casting the ID to int? makes MaxAsync return null on an empty MangaFiles table instead
        // of throwing; the baseline then falls back to 0.
        var currentMaxId = await ExecuteWithRetryAsync(
            () => kavitaContext.MangaFiles.MaxAsync<MangaFile, int?>(file => (int?)file.Id, cancellationToken),
            cancellationToken);

        foreach (var destination in destinations)
        {
            try
            {
                // The group entity is tracked by appContext, so the changes made below are
                // persisted by SaveChangesAsync. A group that no longer exists is skipped.
                var group = await appContext.NotificationGroups.FirstOrDefaultAsync(entity => entity.Id == destination.GroupId, cancellationToken);
                if (group == null) continue;

                // First check for this group: don't retro-notify backlog, just record a baseline.
                if (!group.LastSeenMangaFileId.HasValue)
                {
                    // For example, if the highest file ID is 5000, the group stores 5000 and
                    // nothing is announced on this call.
                    group.LastSeenMangaFileId = currentMaxId ?? 0;
                    group.UpdatedAtUtc = DateTime.UtcNow;
                    await appContext.SaveChangesAsync(cancellationToken);
                    _logger.LogInformation(
                        "First new-chapter broadcast check for group '{Group}': recording baseline MangaFile ID {Baseline}",
                        group.Name, group.LastSeenMangaFileId);
                    continue;
                }

                var lastSeenId = group.LastSeenMangaFileId.Value;

                // Libraries that are not yet settled are dropped here. They are left out of both
                // the counting and the library IDs passed to the boundary advance.
                var libraries = destination.Libraries.Where(library => settleState.IsSettled(library.LibraryId)).ToList();
                if (libraries.Count == 0) continue; // fail closed: nothing audible to announce

                var libraryIds = libraries.Select(library => library.LibraryId).ToArray();
                // The floors are derived from the group's last-seen ID and each library's
                // StartingMangaFileId. Each floor carries the slice of library IDs it applies to.
                var floors = NotificationRouter.BuildDetectionFloors(libraries, lastSeenId, library => library.StartingMangaFileId);

                var seriesDelta = new Dictionary<int, int>();
                foreach (var detectionFloor in floors)
                {
                    // Scoped to ONE detection floor's library slice, not the group's full window.
                    var floor = detectionFloor.Floor;
                    // Copying to an array gives the query a fixed list that EF Core can translate
                    // into an IN clause.
                    var sliceLibraryIds = detectionFloor.LibraryIds.ToArray();
                    // This query walks from file to chapter to volume to series and keeps only
                    // series in this slice's libraries. It then counts the files above the floor
                    // for each series.
                    var perSeriesCounts = await ExecuteWithRetryAsync(
                        () => kavitaContext.MangaFiles
                            .Where(file => file.Id > floor)
                            .Join(
                                kavitaContext.Chapters,
                                file => file.ChapterId,
                                chapter => chapter.Id,
                                (file, chapter) => chapter.VolumeId)
                            .Join(
                                kavitaContext.Volumes,
                                volumeId => volumeId,
                                volume => volume.Id,
                                (volumeId, volume) => volume.SeriesId)
                            .Join(
                                kavitaContext.Series.Where(series => sliceLibraryIds.Contains(series.LibraryId)),
                                seriesId => seriesId,
                                series => series.Id,
                                (seriesId, series) => series.Id)
                            .GroupBy(seriesId => seriesId)
                            .Select(seriesGroup => new SeriesFileCount(seriesGroup.Key, seriesGroup.Count()))
                            .ToListAsync(cancellationToken),
                        cancellationToken);

                    // Counts are summed per series ID. If two floors each report the same series,
                    // for example 3 and 2 files, the delta becomes 5.
                    foreach (var entry in perSeriesCounts)
                        seriesDelta[entry.SeriesId] = seriesDelta.GetValueOrDefault(entry.SeriesId) + entry.Count;
                }

                // Sorting by series ID gives the summary and the embed list a stable order.
                var summaries = seriesDelta
                    .OrderBy(entry => entry.Key)
                    .Select(entry => new { SeriesId = entry.Key, NewFileCount = entry.Value })
                    .ToList();

                // Even when nothing is new, the boundaries are still advanced for the settled
                // libraries, so the next tick starts from the current position.
                if (summaries.Count == 0)
                {
                    await AdvanceGroupMangaFileBoundariesAsync(appContext, group.Id, libraryIds, settleState, cancellationToken);
                    continue;
                }

                // Enrich every changed series (title, library and cover) —
                // these rows feed both the summary row and the Discord embed.
                var seriesIds = summaries.Select(item => item.SeriesId).ToList();
                // The name lookup is wrapped in the same retry helper as the counting queries.
                var seriesNamesById = await ExecuteWithRetryAsync(
                    () => LoadSeriesNamesAsync(kavitaContext, seriesIds, cancellationToken),
                    cancellationToken);

                // A series missing from the name lookup keeps its place in the summary under a
                // "Series 42" style name rather than being dropped.
                var summaryInputs = summaries
                    .Select(item => new ScanSummaryService.SeriesUpdateSummaryInput(
                        item.SeriesId, seriesNamesById.GetValueOrDefault(item.SeriesId, $"Series {item.SeriesId}"), item.NewFileCount))
                    .ToList();

                _logger.LogInformation(
                    "Announcing {FileCount} new chapter file(s) across {SeriesCount} series to notification group '{Group}'",
                    summaryInputs.Sum(input => input.NewFileCount), summaryInputs.Count, group.Name);

                // ONE summary per tick, linking every distinct series,
                // then one combined embed to the group's Discord webhook.
                var summary = await scanSummaryService.CreateSeriesUpdateSummaryAsync(
                    ScanSummaryService.ScanSummaryOwner.ForGroup(group.Id), summaryInputs, cancellationToken);

                // Advance the boundaries only after the summary was created — a failure above leaves them
                // intact, so the same chapters are picked up again next tick instead of being skipped forever.
                await AdvanceGroupMangaFileBoundariesAsync(appContext, group.Id, libraryIds, settleState, cancellationToken);

                // The flag passed here is true only when the number of series fits within the
                // webhook's per-message embed limit.
                var details = await LoadSeriesEmbedDetailsAsync(
                    seriesIds,
                    summaryInputs.Count <= DiscordWebhookService.MaxEmbedsPerMessage,
                    kavitaContext,
                    _serviceProvider.GetRequiredService<KavitaPathProvider>(),
                    cancellationToken);
                // A series missing from the details gets a null cover, and its link is built with
                // a null library ID.
                var digestItems = summaryInputs
                    .Select(input => new DiscordWebhookService.SeriesUpdateDigestItem(
                        input.SeriesName,
                        input.NewFileCount,
                        details.GetValueOrDefault(input.SeriesId)?.Cover,
                        seriesLinks.Build(details.GetValueOrDefault(input.SeriesId)?.LibraryId, input.SeriesId)))
                    .ToList();

                // The boundaries have already been advanced at this point, so a failed send is
                // only logged and these chapters are not announced again.
                var sentOk = await webhookService.SendSeriesUpdateDigestAsync(
                    destination.WebhookUrl, digestItems, summary.AbsoluteUrl, group.Name);
                if (!sentOk)
                {
                    _logger.LogWarning(
                        "Failed to announce new chapters covering {SeriesCount} series to notification group '{Group}'",
                        summaryInputs.Count, group.Name);
                }
            }
            catch (Exception ex)
            {
                // Catching per destination keeps one group's error from stopping the broadcast to
                // the remaining groups.
                _logger.LogError(ex, "Error broadcasting new chapters to notification group {GroupId}", destination.GroupId);
            }
        }
    }
}
