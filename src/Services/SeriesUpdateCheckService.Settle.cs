/*
 * Works out which Kavita libraries have stopped changing long enough to be checked this cycle. It
 * compares each library's highest series and MangaFile IDs with the marks stored from earlier
 * cycles. A library whose maxima moved is deferred and its quiet timer restarts. A library whose
 * maxima held still is released once it has been quiet for a window sized by how many files
 * arrived in its current burst. Marks are saved before the result is returned, and Kavita reads go
 * through a retry wrapper for SQLite busy errors.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Serilog.Context;

namespace KavitaDiscordWeb.Services;

public partial class SeriesUpdateCheckService : BackgroundService, BackgroundJobs.IBackgroundJob
{
    /// <summary>
    /// Compare each Kavita library's current maxima with its stored marks and decide which libraries
    /// have been quiet long enough to be checked this cycle. Libraries still being written are deferred.
    /// </summary>
    private async Task<LibrarySettleState> ResolveSettledLibrariesAsync(KavitaDbContext kavitaContext, AppDbContext appContext, CancellationToken cancellationToken)
    {
        // Every library in Kavita gets a mark this cycle, even one with no series or files above
        // the floors.
        var libraryIds = await ExecuteWithRetryAsync(
            () => kavitaContext.Libraries.Select(l => l.Id).ToListAsync(cancellationToken),
            cancellationToken);

        // An empty table means no cycle has run before, which sets bootstrap mode below.
        var stored = await appContext.LibraryScanSettleMarks.ToDictionaryAsync(mark => mark.LibraryId, cancellationToken);

        // The floors limit the maxima queries to IDs above them, so a library absent from a result
        // keeps the maximum from its stored mark instead.
        var scan = await ResolveMaximaScanFloorsAsync(kavitaContext, stored, cancellationToken);
        var seriesFloor = scan.SeriesFloor;
        var fileFloor = scan.FileFloor;

        // Libraries with no series above the floor are left out; GetValueOrDefault then yields 0
        // and Math.Max falls back to the baseline. For example, with floor 100 and a stored mark
        // of 95 and no new series, the max stays 95 and the library counts as unchanged.
        var seriesMaxima = await ExecuteWithRetryAsync(
            () => kavitaContext.Series
                .Where(s => s.Id > seriesFloor)
                .GroupBy(s => s.LibraryId)
                .Select(g => new { LibraryId = g.Key, MaxId = g.Max(s => s.Id) })
                .ToDictionaryAsync(x => x.LibraryId, x => x.MaxId, cancellationToken),
            cancellationToken);

        // Files are tied to a library through chapter, volume and series, since a file row carries
        // no library ID of its own here.
        var fileMaxima = await ExecuteWithRetryAsync(
            () => kavitaContext.MangaFiles
                .Where(f => f.Id > fileFloor)
                .GroupBy(f => f.Chapter.Volume.Series.LibraryId)
                .Select(g => new { LibraryId = g.Key, MaxId = g.Max(f => f.Id) })
                .ToDictionaryAsync(x => x.LibraryId, x => x.MaxId, cancellationToken),
            cancellationToken);

        var settleWindowSetting = await appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == "scan_settle_window_minutes")
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);
        // A missing or non-integer setting falls back to the default, and parsing uses the
        // invariant culture so server locale does not matter.
        var fullWindowMinutes = settleWindowSetting != null && int.TryParse(settleWindowSetting, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMinutes) ? parsedMinutes : ApplicationSetting.DefaultScanSettleWindowMinutes;
        // During bootstrap, newly added libraries are not flagged as discovered later, so existing
        // content is not announced as new.
        var isBootstrap = stored.Count == 0;
        // One timestamp is shared by every mark written this cycle.
        var now = DateTime.UtcNow;

        var settled = new HashSet<int>();
        var marks = new Dictionary<int, LibraryMarks>();
        var discoveredAfterBootstrap = new HashSet<int>();
        var deferred = new List<string>();

        foreach (var libraryId in libraryIds)
        {
            // On a full rescan the stored baseline is ignored, so maxima come only from the
            // queries.
            var baseline = scan.FullRescan ? null : stored.GetValueOrDefault(libraryId);
            var maxSeriesId = Math.Max(seriesMaxima.GetValueOrDefault(libraryId), baseline?.LastMaxSeriesId ?? 0);
            var maxFileId = Math.Max(fileMaxima.GetValueOrDefault(libraryId), baseline?.LastMaxMangaFileId ?? 0);
            marks[libraryId] = new LibraryMarks(maxSeriesId, maxFileId);

            // A first-seen library is marked but never settled in the same cycle. It can settle in
            // a later cycle once its marks hold still for the quick window, counted from this
            // first sighting.
            if (!stored.TryGetValue(libraryId, out var existing))
            {
                appContext.LibraryScanSettleMarks.Add(new LibraryScanSettleMark
                {
                    LibraryId = libraryId,
                    LastMaxSeriesId = maxSeriesId,
                    LastMaxMangaFileId = maxFileId,
                    MarksChangedAtUtc = now,
                    FirstSeenUtc = now,
                    DiscoveredAfterBootstrap = !isBootstrap,
                    UpdatedAtUtc = now
                });

                if (!isBootstrap)
                {
                    discoveredAfterBootstrap.Add(libraryId);
                    _logger.LogInformation(
                        "Library {LibraryId} is new to Marginalia (currently {SeriesCount} series, up to MangaFile ID {MangaFileId}). Its contents will be announced to every reader who can see it once its scan settles.",
                        libraryId, maxSeriesId, maxFileId);
                }
            }
            else
            {
                // The flag is stored, so the library is reported as discovered after bootstrap on
                // every later cycle, not just the first.
                if (existing.DiscoveredAfterBootstrap)
                {
                    discoveredAfterBootstrap.Add(libraryId);
                }

                if (maxSeriesId != existing.LastMaxSeriesId || maxFileId != existing.LastMaxMangaFileId)
                {
                    // A burst opens at the previous file max only if none is open, so growth adds
                    // up across consecutive changing cycles. For example, 1000 to 1030 opens at
                    // 1000 and shows +30, then 1080 still counts from 1000 and shows +80.
                    existing.BurstStartMangaFileId ??= existing.LastMaxMangaFileId;
                    deferred.Add($"{libraryId} (+{Math.Max(0, maxFileId - existing.BurstStartMangaFileId.Value)} files so far)");
                    existing.LastMaxSeriesId = maxSeriesId;
                    existing.LastMaxMangaFileId = maxFileId;
                    // Moving this time forward restarts the quiet period for the library.
                    existing.MarksChangedAtUtc = now;
                    existing.UpdatedAtUtc = now;
                }
                else
                {
                    // With no open burst, the default equals maxFileId, so the count is 0 and the
                    // quick window applies.
                    var burstFiles = Math.Max(0, maxFileId - existing.BurstStartMangaFileId.GetValueOrDefault(maxFileId));
                    var window = ResolveSettleWindow(burstFiles, fullWindowMinutes);
                    var quietFor = now - existing.MarksChangedAtUtc;

                    if (quietFor < window)
                    {
                        // Deferred libraries are collected for one summary log after the loop
                        // instead of a log line each.
                        deferred.Add($"{libraryId} (quiet {quietFor:hh\\:mm\\:ss} of {window:hh\\:mm\\:ss})");
                    }
                    else
                    {
                        if (existing.BurstStartMangaFileId.HasValue)
                        {
                            _logger.LogDebug(
                                "Library {LibraryId} settled after a {BurstFiles} file burst (quiet for {QuietFor} ≥ {Window}).",
                                libraryId, burstFiles, quietFor, window);
                            // Closing the burst means the next growth starts a fresh file count.
                            existing.BurstStartMangaFileId = null;
                            existing.UpdatedAtUtc = now;
                        }

                        settled.Add(libraryId);
                    }
                }
            }
        }

        // A single save stores new marks, changed maxima and closed bursts before the result is
        // used.
        await appContext.SaveChangesAsync(cancellationToken);

        if (deferred.Count > 0)
        {
            _logger.LogInformation(
                "Kavita is still writing {Count} library/libraries — {Libraries}; they are deferred this cycle. {SettledCount} settled library/libraries are being checked.",
                deferred.Count, string.Join(", ", deferred), settled.Count);
        }

        // Marks cover every library, deferred ones included, while only settled ones are cleared
        // for checking.
        return new LibrarySettleState(settled, marks, discoveredAfterBootstrap);
    }

    internal static TimeSpan ResolveSettleWindow(int newFileCount, int fullWindowMinutes)
    {
        // Under 51 files a library settles in 5 minutes (or the window, whichever is shorter); 51
        // or more always waits the full window, so large scans are never released early.
        var quietMinutes = Math.Min(ApplicationSetting.DefaultScanSettleQuickWindowMinutes, fullWindowMinutes);
        // Because the quick window is capped by the full window, a full window shorter than the
        // quick one applies to small and large bursts alike.
        return TimeSpan.FromMinutes(newFileCount <= ApplicationSetting.ScanSettleQuickBurstMaxFiles ? quietMinutes : fullWindowMinutes);
    }

    /// <summary>
    /// Execute an async operation with retry logic for SQLite busy errors.
    /// </summary>
    private async Task<T> ExecuteWithRetryAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken, int maxRetries = 3, int retryDelayMs = 500)
    {
        var attempt = 1;

        // With the defaults, a busy error waits 500 ms after attempt 1 and 1000 ms after attempt
        // 2. On the last attempt the filter no longer matches, so the error propagates.
        while (attempt <= maxRetries)
        {
            try
            {
                // Only SQLITE_BUSY is retried, and any other exception escapes right away.
                return await operation();
            }
            catch (SqliteException sqlEx) when (sqlEx.SqliteErrorCode == SqliteResultBusy && attempt < maxRetries)
            {
                _logger.LogWarning(
                    "Kavita database is busy (SQLITE_BUSY) on attempt {Attempt}/{MaxRetries}. Retrying in {Delay}ms.",
                    attempt, maxRetries, retryDelayMs * attempt);

                // Cancelling during the wait throws instead of retrying.
                await Task.Delay(retryDelayMs * attempt, cancellationToken);
            }

            attempt++;
        }

        // Final attempt - let it throw if it fails
        return await operation();
    }

    /// <summary>
    /// A pending update to send after the check completes.
    /// </summary>
    private record PendingSeriesUpdate(
        SeriesWatchlist Watchlist,
        int NewFileCount,
        string WebhookUrl
    );

    private sealed record SeriesLinkBuilder(KavitaUrlService UrlService, Uri BaseUri)
    {
        /// <summary>
        /// A series with no known library gets no link rather than a broken one.
        /// </summary>
        public string? Build(int? libraryId, int seriesId) => libraryId is { } value ? UrlService.BuildSeriesUrl(BaseUri, value, seriesId) : null;
    }

    /// <summary>
    /// Result of checking a single series for new files.
    /// </summary>
    private record SeriesCheckResult(
        int NewFilesFound,
        PendingSeriesUpdate? PendingUpdate,
        bool ThresholdNotificationSent,
        bool PublishingStatusNotificationSent
    );

    /// <summary>
    /// Current total file count for a single watchlisted series.
    /// </summary>
    internal sealed record SeriesFileCount(int SeriesId, int Count);

    /// <summary>
    /// Cover is nullable, so an embed can be built without an image.
    /// </summary>
    private sealed record SeriesEmbedDetail(int LibraryId, DiscordWebhookService.WebhookAttachment? Cover);

    private sealed partial record FloorSlice(int Floor, int[] LibraryIds);
}
