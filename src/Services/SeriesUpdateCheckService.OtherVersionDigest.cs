/*
 * Finds newly added manga files for each notification group that subscribes to series updates, and
 * sends each such group one Discord digest. CheckForUpdates loads one settle snapshot per run and
 * shares it across all groups. For each group it builds detection floors, ensures baselines,
 * collects file counts newer than those baselines, resolves series names and links, and records a
 * scan summary. Baselines advance only when the webhook send returns true.
 */
using System.Text.Json;
using KavitaDiscordWeb.Configuration;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.Notifications;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public partial class SeriesUpdateCheckService : BackgroundService, BackgroundJobs.IBackgroundJob
{
    public async Task CheckForUpdates(KavitaDbContext kavitaContext, AppDbContext appContext, ISettingsService settingsService, DiscordWebhookService webhookService, ScanSummaryService scanSummaryService, CancellationToken cancellationToken)
    {
        // Loaded once before the loop, so every group in this run is measured against the same
        // per-library maxima.
        LibrarySettleState settleState = await LoadLibrarySettleStateAsync(kavitaContext, settingsService, cancellationToken);
        SeriesLinkBuilder seriesLinks = new(settingsService);

        IReadOnlyList<NotificationRouter.GroupDestination> destinations = await NotificationRouter.FindDestinationsAsync(appContext, NotificationRules.SeriesUpdate, cancellationToken);
        foreach (NotificationRouter.GroupDestination destination in destinations)
        {
            NotificationGroup group = destination.Group!;
            int[] routeLibraryIds = NotificationRouter.ParseLibraryScopeIds(group.LibraryIds);
            // The run-wide floors are narrowed to this group's library scope; if no floors remain,
            // the group is skipped.
            Dictionary<int, int> effectiveLibraryFloorMaxId = await NotificationRouter.BuildEffectiveLibraryFloorMaxIdAsync(
                kavitaContext,
                settleState.LibraryFloorMaxId,
                routeLibraryIds,
                cancellationToken);
            IReadOnlyList<NotificationRouter.DetectionFloor> sliceFloors = NotificationRouter.BuildDetectionFloors(group, effectiveLibraryFloorMaxId);
            if (sliceFloors.Count == 0)
                continue;

            // Baselines are ensured before querying so the lookup by slice.LibraryId below finds
            // an entry; ToDictionary throws if two baselines share a library id.
            IReadOnlyList<UserLibraryNotificationBaseline> baselines = await NotificationRouter.EnsureAcrossFloorsAsync(appContext, kavitaContext, group.UserId, sliceFloors, cancellationToken);
            Dictionary<int, UserLibraryNotificationBaseline> baselinesByLibrary = baselines.ToDictionary(b => b.LibraryId);

            List<SeriesFileCount> allItems = new();
            foreach (NotificationRouter.DetectionFloor slice in sliceFloors)
            {
                int[] sliceLibraryIds = NotificationRouter.ResolveSliceLibraryIds(slice.LibraryId, routeLibraryIds);
                // Each slice is queried against its own floor and its resolved library ids.
                List<SeriesFileCount> sliceItems = await BuildNewFileCountQuery(kavitaContext, slice.Floor, sliceLibraryIds)
                    .ToListAsync(cancellationToken);
                // An item is kept only if its newest file id is past the slice's baseline. With
                // LastSeenMangaFileId 500, LatestFileId 503 is kept and 500 is dropped.
                foreach (SeriesFileCount item in sliceItems)
                    if (baselinesByLibrary[slice.LibraryId].LastSeenMangaFileId < item.LatestFileId)
                        allItems.Add(item);
            }

            if (allItems.Count == 0)
                continue;

            // Duplicate series ids are collapsed for the name query and for marking the summary
            // seen.
            List<int> seriesIds = allItems.Select(i => i.SeriesId).Distinct().ToList();
            var seriesNamesById = await kavitaContext.Series.AsNoTracking()
                .Where(s => seriesIds.Contains(s.Id))
                .Select(s => new { s.Id, s.Name, s.OriginalName, s.LocalizedName, s.LibraryId })
                .ToDictionaryAsync(s => s.Id, cancellationToken);

            List<ScanSummaryService.SeriesUpdateSummaryInput> summaryInputs = allItems
                .Select(item =>
                {
                    var series = seriesNamesById.GetValueOrDefault(item.SeriesId);
                    // Null names fall through in order. If the series row is missing or all three
                    // names are null, id 42 becomes "Series 42". An empty string is not null, so
                    // it is kept.
                    string seriesName = series?.Name ?? series?.OriginalName ?? series?.LocalizedName ?? $"Series {item.SeriesId}";
                    return new ScanSummaryService.SeriesUpdateSummaryInput(item.SeriesId, seriesName, item.Count);
                })
                .ToList();

            List<DiscordWebhookService.SeriesUpdateDigestItem> digestItems = summaryInputs
                .Select(input => new DiscordWebhookService.SeriesUpdateDigestItem(
                    input.SeriesName,
                    input.NewFileCount,
                    ImageAttachment: null,
                    SeriesUri: seriesLinks.Build(seriesNamesById.GetValueOrDefault(input.SeriesId)?.LibraryId, input.SeriesId)))
                .ToList();

            // The summary is created before sending because its Url goes into the digest. It is
            // therefore created even when the send fails.
            ScanSummaryService.CreatedScanSummary createdScanSummary = await scanSummaryService.CreateSeriesUpdateSummaryAsync(appContext, group.Id, summaryInputs, cancellationToken);
            bool sent = await webhookService.SendDetectionDigestAsync(
                group,
                "New Files Found",
                createdScanSummary.Url,
                digestItems,
                onDeliveryAccepted: () => scanSummaryService.MarkSummarySeenAsync(appContext, createdScanSummary.Summary, seriesIds, CancellationToken.None));

            // When the send returns false, the baselines stay where they were.
            if (sent)
                await NotificationRouter.AdvanceBaselineAcrossFloorsAsync(appContext, kavitaContext, group.UserId, sliceFloors, cancellationToken, NotificationRules.SeriesUpdate);
        }
    }

    /// <summary>
    /// Reads the two settle settings and takes three snapshots: all library ids, and the highest
    /// series id and highest file id per library. Libraries without series or files have no entry
    /// in the matching dictionary.
    /// </summary>
    private static async Task<LibrarySettleState> LoadLibrarySettleStateAsync(KavitaDbContext kavitaContext, ISettingsService settingsService, CancellationToken cancellationToken)
    {
        int settleDelaySeconds = await settingsService.GetSettingIntAsync(SettingKeys.DetectionSettleDelaySeconds, cancellationToken);
        int latestSeriesStableSeconds = await settingsService.GetSettingIntAsync(SettingKeys.DetectionSeriesStableSeconds, cancellationToken);

        List<int> libraryIds = await kavitaContext.Libraries.AsNoTracking()
            .Select(library => library.Id)
            .ToListAsync(cancellationToken);
        Dictionary<int, int> maxSeriesIdByLibrary = await kavitaContext.Series.AsNoTracking()
            .GroupBy(series => series.LibraryId)
            .Select(group => new { LibraryId = group.Key, MaxId = group.Max(series => series.Id) })
            .ToDictionaryAsync(row => row.LibraryId, row => row.MaxId, cancellationToken);
        // Each file is grouped by its library, reached through chapter, volume and series.
        Dictionary<int, int> maxFileIdByLibrary = await kavitaContext.MangaFiles.AsNoTracking()
            .GroupBy(file => file.Chapter!.Volume!.Series!.LibraryId)
            .Select(group => new { LibraryId = group.Key, MaxId = group.Max(file => file.Id) })
            .ToDictionaryAsync(row => row.LibraryId, row => row.MaxId, cancellationToken);

        return new LibrarySettleState(settleDelaySeconds, latestSeriesStableSeconds, libraryIds, maxSeriesIdByLibrary, maxFileIdByLibrary);
    }
}
