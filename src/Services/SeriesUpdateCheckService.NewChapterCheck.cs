/*
 * For each reader whose new-chapter scope is Everything, finds the series that gained manga files
 * since that reader's stored per-library baselines and turns them into a personal digest. The
 * libraries a reader can see come from Kavita's user-to-library mapping. Libraries announced by a
 * notification group are dropped, and so are libraries that are not yet settled. The remaining
 * libraries are grouped by baseline and queried for per-series file counts. A scan summary is
 * recorded, the baselines are advanced and saved, and a Discord digest is then sent to the
 * reader's global webhook if one is set.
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
    /// Checks for new chapter UPDATES for users with NewChapters notification scope
    /// </summary>
    private async Task CheckForNewChaptersAsync(
        KavitaDbContext kavitaContext,
        AppDbContext appContext,
        DiscordWebhookService webhookService,
        ScanSummaryService scanSummaryService,
        KavitaAdminService adminService,
        IReadOnlySet<int> broadcastLibraryIds,
        SeriesLinkBuilder seriesLinks,
        LibrarySettleState settleState,
        CancellationToken cancellationToken)
    {
        // Get users with "Everything" scope
        var usersWithNewChaptersScope = await appContext.NotificationSettings
            .Where(setting => setting.NewChapterScope == NewChapterScope.Everything)
            .Select(setting => setting.UserId)
            .Distinct()
            .ToListAsync(cancellationToken);

        // With no subscribed readers the method only logs and returns without touching either
        // database.
        if (usersWithNewChaptersScope.Count == 0)
        {
            _logger.LogDebug("No readers have new-chapter scope set to every library, skipping the library-wide check");
        }
        else
        {
            _logger.LogDebug(
                "Checking for new chapters across accessible libraries for {UserCount} subscribed user(s)",
                usersWithNewChaptersScope.Count);

            // Decide every user's library set from Kavita's own per-library mapping
            var libraryIdsByUser = await GetAccessibleLibraryIdsByUserAsync(
                kavitaContext, adminService, usersWithNewChaptersScope, cancellationToken);

            // Each reader is handled on their own; a failure for one reader is logged by the catch
            // below, and the loop moves on to the next.
            foreach (var userId in usersWithNewChaptersScope)
            {
                try
                {
                    // A tracked settings row is needed because the baselines and SaveChangesAsync
                    // below write to it. If none is found, a new row is added. A reader skipped
                    // later still leaves that row tracked, so any later SaveChangesAsync on this
                    // context writes it.
                    var settings = await appContext.NotificationSettings
                        .FirstOrDefaultAsync(n => n.UserId == userId, cancellationToken);

                    if (settings == null)
                    {
                        settings = new NotificationSettings
                        {
                            UserId = userId,
                            CreatedAt = DateTime.UtcNow
                        };
                        appContext.NotificationSettings.Add(settings);
                    }

                    // Read without tracking because the Kavita user is only used for log messages
                    // and to confirm the reader still exists.
                    var user = await kavitaContext.Users
                        .AsNoTracking()
                        .FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);

                    if (user == null)
                    {
                        _logger.LogWarning("User {UserId} not found in Kavita database, skipping NewChapters check", userId);
                        continue;
                    }

                    // A reader missing from the mapping gets an empty array and is skipped below
                    // rather than failing.
                    int[] accessibleLibraryIds = libraryIdsByUser.GetValueOrDefault(userId)?.ToArray() ?? [];

                    if (accessibleLibraryIds.Length == 0)
                    {
                        _logger.LogWarning("User '{Username}' (ID: {UserId}) has no accessible libraries mapped in Kavita; skipping their NewChapters check",
                            user.UserName, userId);
                        continue;
                    }

                    // Group-announced libraries are left out so the same new chapters are not
                    // reported in a personal digest as well.
                    int[] scopedLibraryIds = NotificationRouter.ExcludeBroadcastLibraries(accessibleLibraryIds, broadcastLibraryIds);

                    if (scopedLibraryIds.Length == 0)
                    {
                        _logger.LogDebug(
                            "Every library accessible to user '{Username}' (ID: {UserId}) is announced by a notification group; no personal new-chapter digest",
                            user.UserName,
                            userId);
                        continue;
                    }

                    // Libraries still being scanned are held back, and their baselines are left
                    // alone so they are picked up on a later run.
                    int[] libraryIds = settleState.Settled(scopedLibraryIds);
                    if (libraryIds.Length == 0)
                    {
                        _logger.LogDebug(
                            "Every library accessible to user '{Username}' (ID: {UserId}) is still being scanned; deferring their new-chapter check",
                            user.UserName,
                            userId);
                        continue;
                    }

                    // Returns a baseline per library id; every id in libraryIds is later indexed
                    // directly, so each one must have an entry.
                    var baselines = await ResolveLibraryBaselinesAsync(
                        appContext, userId, libraryIds, settings, settleState, cancellationToken);

                    var seriesFileCounts = new List<SeriesFileCount>();
                    // Libraries are queried in groups that share a baseline, so each query reads
                    // all of its libraries from one floor.
                    foreach (var floorSlice in GroupByFloor(libraryIds, libraryId => baselines[libraryId].LastSeenMangaFileId))
                    {
                        // Copied to locals so the query lambda captures plain values for this
                        // slice. For example, a slice with floor 500 counts, per series, only
                        // files whose Id is above 500 in that slice's libraries.
                        var floor = floorSlice.Floor;
                        var sliceLibraryIds = floorSlice.LibraryIds;
                        // The query is passed as a lambda so each retry builds and runs it again.
                        var floorResults = await ExecuteWithRetryAsync(
                            () => kavitaContext.MangaFiles
                                .Where(file => file.Id > floor && sliceLibraryIds.Contains(file.Chapter.Volume.Series.LibraryId))
                                .GroupBy(file => file.Chapter.Volume.SeriesId)
                                .Select(seriesGroup => new SeriesFileCount(seriesGroup.Key, seriesGroup.Count()))
                                .ToListAsync(cancellationToken),
                            cancellationToken);
                        seriesFileCounts.AddRange(floorResults);
                    }

                    // Even with nothing new, the settled libraries' baselines are advanced and
                    // saved before skipping the reader.
                    if (seriesFileCounts.Count == 0)
                    {
                        AdvanceMangaFileBaselines(baselines, libraryIds, settleState, settings);
                        await appContext.SaveChangesAsync(cancellationToken);
                        _logger.LogDebug(
                            "No new chapters found for user '{Username}' (ID: {UserId}) across {LibraryCount} settled library/libraries",
                            user.UserName,
                            userId,
                            libraryIds.Length);
                        continue;
                    }

                    // These ids feed both the name lookup and the embed detail lookup below.
                    var seriesIds = seriesFileCounts.Select(item => item.SeriesId).ToList();
                    var seriesNamesById = await ExecuteWithRetryAsync(
                        () => LoadSeriesNamesAsync(kavitaContext, seriesIds, cancellationToken),
                        cancellationToken);

                    // A series missing from the name lookup still produces a summary entry under a
                    // "Series 42" style name.
                    var seriesUpdates = seriesFileCounts
                        .OrderBy(item => item.SeriesId)
                        .Select(item => new ScanSummaryService.SeriesUpdateSummaryInput(
                            item.SeriesId,
                            seriesNamesById.GetValueOrDefault(item.SeriesId, $"Series {item.SeriesId}"),
                            item.Count))
                        .ToList();

                    // Sums per-series counts. For example, 3 files in one series and 2 in another
                    // give 5.
                    var totalNewChapters = seriesUpdates.Sum(input => input.NewFileCount);

                    _logger.LogInformation(
                        "Found {FileCount} new chapter file(s) across {SeriesCount} series for user '{Username}' (ID: {UserId}) in {LibraryCount} settled library/libraries",
                        totalNewChapters, seriesUpdates.Count, user.UserName, userId, libraryIds.Length);

                    // The summary is created before the baselines move. If this throws, the catch
                    // skips the save below, so the same files are found again on the next run.
                    var createdSummary = await scanSummaryService.CreateSeriesUpdateSummaryAsync(
                        ScanSummaryService.ScanSummaryOwner.ForUser(userId),
                        seriesUpdates,
                        cancellationToken);

                    // Baselines are saved before any webhook call, so a failed Discord send below
                    // is only logged and does not cause these files to be counted again.
                    AdvanceMangaFileBaselines(baselines, libraryIds, settleState, settings);
                    await appContext.SaveChangesAsync(cancellationToken);

                    // Without a global webhook the summary is still stored; only the Discord
                    // message is skipped.
                    if (string.IsNullOrWhiteSpace(settings.GlobalWebhookUrl))
                    {
                        _logger.LogInformation(
                            "Recorded new-chapters scan summary for user '{Username}' (ID: {UserId}) with {SeriesCount} series, but no global webhook is configured — skipping Discord notification.",
                            user.UserName,
                            userId,
                            seriesUpdates.Count);
                        continue;
                    }

                    // The flag tells the loader whether every series fits within one message's
                    // embed limit.
                    var details = await LoadSeriesEmbedDetailsAsync(
                        seriesIds,
                        seriesUpdates.Count <= DiscordWebhookService.MaxEmbedsPerMessage,
                        kavitaContext,
                        _serviceProvider.GetRequiredService<KavitaPathProvider>(),
                        cancellationToken);
                    // A series with no loaded details gets a null cover and a null library id for
                    // its link. The digest is labelled "all libraries" and points to the created
                    // summary's URL.
                    var digestSent = await webhookService.SendSeriesUpdateDigestAsync(
                        settings.GlobalWebhookUrl,
                        seriesUpdates.Select(input => new DiscordWebhookService.SeriesUpdateDigestItem(
                            input.SeriesName,
                            input.NewFileCount,
                            details.GetValueOrDefault(input.SeriesId)?.Cover,
                            seriesLinks.Build(details.GetValueOrDefault(input.SeriesId)?.LibraryId, input.SeriesId))).ToList(),
                        createdSummary.AbsoluteUrl,
                        "all libraries");

                    // A failed send is only logged; the summary and advanced baselines stay saved.
                    if (!digestSent)
                    {
                        _logger.LogWarning(
                            "Failed to send new-chapters digest covering {SeriesCount} series to user '{Username}'",
                            seriesUpdates.Count,
                            user.UserName);
                    }
                }
                catch (Exception ex)
                {
                    // Logging here keeps one reader's error from stopping the check for the
                    // remaining readers.
                    _logger.LogError(ex, "Error checking new chapters for user {UserId}", userId);
                }
            }
        }
    }
}
