/*
 * Finds Kavita series added since each subscribed user's last seen point, then records a scan
 * summary for that user and posts a Discord digest when a webhook is set. It first gathers the
 * users with an enabled NewSeries subscription and resolves their accessible libraries in one
 * batch. For each user, it keeps only libraries that no notification group announces and whose
 * scan has settled. Per-library baselines set the series-ID floor for the queries. The baselines
 * advance and are saved only after the summary is created, or when nothing new turned up. Each
 * user's work runs in its own try block, so one failure is logged and the loop moves on.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.BackgroundJobs;
using KavitaDiscordWeb.Services.Notifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services;

public partial class SeriesUpdateCheckService : BackgroundService, IBackgroundJob
{
    /// <summary>
    /// One pass over all subscribers. The settle state is shared by the settled-library filter,
    /// baseline resolution and baseline advancing.
    /// </summary>
    private async Task CheckForNewSeriesAsync(KavitaDbContext kavitaContext, AppDbContext appContext, DiscordWebhookService webhookService, ScanSummaryService scanSummaryService, KavitaAdminService adminService, IReadOnlySet<int> broadcastLibraryIds, LibrarySettleState settleState, CancellationToken cancellationToken)
    {
        // Distinct keeps a user with several enabled NewSeries rows from being processed twice in
        // one pass.
        var subscribedUserIds = await appContext.EventSubscriptions
            .Where(s => s.EventType == "NewSeries" && s.IsEnabled)
            .Select(s => s.UserId)
            .Distinct()
            .ToListAsync(cancellationToken);

        if (subscribedUserIds.Count == 0)
        {
            _logger.LogDebug("No users subscribed to NewSeries notifications, skipping new series check");
            return;
        }

        _logger.LogDebug("Checking for new series additions for {UserCount} subscribed user(s)", subscribedUserIds.Count);

        // Library access is looked up once for every subscriber rather than inside the loop. Users
        // missing from the result count as having no libraries below.
        var userLibraryIdsByUserId = await GetAccessibleLibraryIdsByUserAsync(
            kavitaContext,
            adminService,
            subscribedUserIds,
            cancellationToken);

        foreach (var userId in subscribedUserIds)
        {
            try
            {
                // A user without a settings row gets a new tracked one. It is only written by the
                // next SaveChangesAsync on appContext, which may be one made while handling a
                // later user.
                var notificationSettings = await appContext.NotificationSettings.FirstOrDefaultAsync(n => n.UserId == userId, cancellationToken);
                if (notificationSettings == null)
                {
                    notificationSettings = new NotificationSettings
                    {
                        UserId = userId,
                        CreatedAt = DateTime.UtcNow
                    };
                    appContext.NotificationSettings.Add(notificationSettings);
                }

                var user = await kavitaContext.Users
                    .AsNoTracking()
                    .FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);

                if (user == null)
                {
                    _logger.LogWarning(
                        "User {UserId} not found in Kavita database, skipping NewSeries check",
                        userId);
                    continue;
                }

                // GetValueOrDefault yields null for a user absent from the map, and the
                // null-conditional plus ?? [] turn that into an empty array.
                var userLibraryIds = userLibraryIdsByUserId.GetValueOrDefault(userId)?.ToArray() ?? [];
                if (userLibraryIds.Length == 0)
                {
                    _logger.LogWarning(
                        "User '{Username}' (ID: {UserId}) has no accessible libraries mapped in Kavita; skipping their NewSeries check",
                        user.UserName,
                        userId);
                    continue;
                }

                // Libraries in broadcastLibraryIds are announced through notification groups, so
                // only the remaining ones feed this user's personal digest.
                var personalLibraryIds = NotificationRouter.ExcludeBroadcastLibraries(userLibraryIds, broadcastLibraryIds);
                if (personalLibraryIds.Length == 0)
                {
                    _logger.LogDebug(
                        "Every library accessible to user '{Username}' (ID: {UserId}) is announced by a notification group; no personal new-series digest",
                        user.UserName,
                        userId);
                    continue;
                }

                // Only announce libraries whose scan has settled; the rest are retried on the
                // next run without their baseline ever having advanced.
                var settledLibraryIds = settleState.Settled(personalLibraryIds);
                if (settledLibraryIds.Length == 0)
                {
                    _logger.LogDebug(
                        "Every library accessible to user '{Username}' (ID: {UserId}) is still being scanned; deferring their new-series check",
                        user.UserName,
                        userId);
                    continue;
                }

                // Baselines are resolved only for settled libraries. Each settled ID is then used
                // as a key into this dictionary, so it must hold an entry for every one of them.
                var baselines = await ResolveLibraryBaselinesAsync(
                    appContext,
                    userId,
                    settledLibraryIds,
                    notificationSettings,
                    settleState,
                    cancellationToken);

                var newSeries = new List<Series>();
                // Libraries whose baselines share a LastSeenSeriesId are fetched in one query from
                // that floor, so each library is read from its own baseline; e.g. libraries 1 and
                // 3 at floor 40 and library 2 at floor 55 give two queries.
                foreach (var slice in GroupByFloor(settledLibraryIds, libraryId => baselines[libraryId].LastSeenSeriesId))
                {
                    // Copying the slice values into locals gives the query lambda fixed values to
                    // capture. The filter Id > floor is strict, so the series at the baseline
                    // itself is not returned again.
                    var floor = slice.Floor;
                    var sliceLibraryIds = slice.LibraryIds;
                    newSeries.AddRange(await ExecuteWithRetryAsync(
                        () => kavitaContext.Series.AsNoTracking()
                            .Where(series => series.Id > floor && sliceLibraryIds.Contains(series.LibraryId))
                            .ToListAsync(cancellationToken),
                        cancellationToken, 3, 500));
                }

                // Slices are appended one query at a time, so sorting by Id restores a single
                // ascending order across libraries for the summary and the digest.
                newSeries = [.. newSeries.OrderBy(series => series.Id)];

                if (newSeries.Count == 0)
                {
                    // Baselines still advance and are saved when nothing new was found, and this
                    // save also writes a settings row created above.
                    AdvanceSeriesBaselines(baselines, settledLibraryIds, settleState, notificationSettings);
                    await appContext.SaveChangesAsync(cancellationToken);
                    _logger.LogDebug(
                        "No new series found for user '{Username}' (ID: {UserId}) across {LibraryCount} settled library/libraries",
                        user.UserName,
                        userId,
                        settledLibraryIds.Length);
                    continue;
                }

                _logger.LogInformation(
                    "Found {Count} new accessible series for user '{Username}' (ID: {UserId}) across {LibraryCount} settled library/libraries",
                    newSeries.Count,
                    user.UserName,
                    userId,
                    settledLibraryIds.Length);

                // The summary is owned by this user, and its AbsoluteUrl is the link sent in the
                // digest below.
                var createdSummary = await scanSummaryService.CreateNewSeriesSummaryAsync(
                    ScanSummaryService.ScanSummaryOwner.ForUser(userId),
                    newSeries,
                    cancellationToken);

                // Only move the baselines once the summary exists: an exception above leaves them
                // untouched so the next run re-detects the same batch instead of losing it.
                AdvanceSeriesBaselines(baselines, settledLibraryIds, settleState, notificationSettings);
                await appContext.SaveChangesAsync(cancellationToken);

                // By this point the baselines are already saved. Without a global webhook these
                // series are kept only in the summary and are not announced on a later run.
                if (string.IsNullOrWhiteSpace(notificationSettings.GlobalWebhookUrl))
                {
                    _logger.LogInformation(
                        "Recorded new-series scan summary for user '{Username}' (ID: {UserId}) with {Count} series, but no global webhook is configured — skipping Discord notification.",
                        user.UserName,
                        userId,
                        newSeries.Count);
                    continue;
                }

                // The display name falls back from Name to OriginalName to LocalizedName, then to
                // a generated label; e.g. a series with Id 57 and all three null shows as "Series
                // 57". Only null triggers a fallback, not an empty string.
                var seriesNames = newSeries
                    .Select(series => series.Name
                                      ?? series.OriginalName
                                      ?? series.LocalizedName
                                      ?? $"Series {series.Id}")
                    .ToList();

                var webhookResult = await webhookService.SendNewSeriesDigestAsync(
                    notificationSettings.GlobalWebhookUrl,
                    seriesNames,
                    createdSummary.AbsoluteUrl);

                // A failed send is only logged: the baselines have already moved, so this batch is
                // not sent again.
                if (!webhookResult)
                {
                    _logger.LogWarning("Failed to send new series digest containing {Count} series to user '{Username}'", newSeries.Count, user.UserName);
                }
            }
            catch (Exception ex)
            {
                // Catches any exception for this user, including OperationCanceledException and
                // failures in SaveChangesAsync, and the loop continues with the next user.
                _logger.LogError(ex, "Error checking new series for user {UserId}", userId);
            }
        }
    }
}
