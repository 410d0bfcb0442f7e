/*
 * Turns a batch of Kavita series into a saved scan summary with a random public token, and returns
 * the saved row plus an absolute link when a base URL is available. The two public methods shape
 * their input differently. Both then pass into CreateSummaryAsync, which loads library data and
 * volume and chapter counts, builds one item per series, saves, and asks AppUrlService for the
 * link. The order inside it matters: the token is generated first, SaveChanges assigns the row Id,
 * and the URL is then built from the stored token.
 */
using System.Collections.Concurrent;
using System.Globalization;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Persists compact scheduled-scan snapshots and builds their public URLs.
///
/// We deliberately store only the fields needed to render a summary card and link out to Kavita. Keeping
/// this separate from the notification throttle avoids coupling a 24-hour notification cooldown to a
/// stable URL promise for app users or notification groups.
/// </summary>
public class ScanSummaryService
{
    private readonly AppDbContext _appContext;
    /// <summary>
    /// Kavita data is only read here, always with AsNoTracking. _appContext is the only context
    /// this class writes to.
    /// </summary>
    private readonly KavitaDbContext _kavitaContext;
    private readonly AppUrlService _appUrlService;
    private readonly ILogger<ScanSummaryService> _logger;

    public ScanSummaryService(
        AppDbContext appContext,
        KavitaDbContext kavitaContext,
        AppUrlService appUrlService,
        ILogger<ScanSummaryService> logger)
    {
        _appContext = appContext;
        _kavitaContext = kavitaContext;
        _appUrlService = appUrlService;
        _logger = logger;
    }

    /// <summary>
    /// Drops series whose Id is not positive. Orders the rest by most recent LastChapterAddedUtc,
    /// with ties broken case-insensitively by the first non-null name. Each item's NewFileCount is
    /// the series' total file count, not a count of newly added files.
    /// </summary>
    public async Task<CreatedScanSummary?> CreateNewSeriesSummaryAsync(
        ScanSummaryOwner owner,
        IReadOnlyCollection<Series> series,
        CancellationToken cancellationToken)
    {
        var orderedSeries = series
            .Where(item => item.Id > 0)
            .OrderByDescending(item => item.LastChapterAddedUtc)
            .ThenBy(item => item.Name ?? item.OriginalName ?? item.LocalizedName ?? string.Empty,
                StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Query file counts per series in the summary snapshot path, where we only need compact totals
        // for the items we keep.
        var seriesIds = orderedSeries.Select(item => item.Id).ToList();

        // Skips the database round trip when nothing is left. Series with no files never appear in
        // the grouped result, so the lookup below falls back to 0 for them.
        var fileCountsBySeriesId = seriesIds.Count == 0
            ? new Dictionary<int, int>()
            : await _kavitaContext.MangaFiles
                .AsNoTracking()
                .Where(mangaFile => seriesIds.Contains(mangaFile.Chapter.Volume.SeriesId))
                .GroupBy(mangaFile => mangaFile.Chapter.Volume.SeriesId)
                .Select(group => new
                {
                    SeriesId = group.Key,
                    Count = group.Count()
                })
                .ToDictionaryAsync(item => item.SeriesId, item => item.Count, cancellationToken);

        // Series with no name of any kind are labelled "Series 7" for Id 7.
        var inputs = orderedSeries.Select(item => new SeriesUpdateSummaryInput(
            item.Id,
            item.Name ?? item.OriginalName ?? item.LocalizedName ?? $"Series {item.Id}",
            fileCountsBySeriesId.GetValueOrDefault(item.Id))).ToList();

        // Formats the count with the invariant culture so the title does not vary with server
        // locale. An empty input still produces a summary titled "0 new series added".
        var title = orderedSeries.Count == 1
            ? "New series added"
            : $"{orderedSeries.Count.ToString(CultureInfo.InvariantCulture)} new series added";

        // ToDictionary throws on duplicate Ids, so the caller's collection must hold each series
        // once.
        return await CreateSummaryAsync(owner, "new_series", title, inputs,
            orderedSeries.ToDictionary(item => item.Id), cancellationToken);
    }

    public async Task<CreatedScanSummary?> CreateSeriesUpdateSummaryAsync(
        ScanSummaryOwner owner,
        IReadOnlyCollection<SeriesUpdateSummaryInput> updates,
        CancellationToken cancellationToken)
    {
        // Keeps only positive series Ids with positive file counts. Merges repeated entries for
        // one series by summing their counts and keeps the first entry's name. Example: (7,"A",2),
        // (7,"A",3), (9,"B",5) become (7,"A",5) and (9,"B",5). These tie on count, so "A" sorts
        // before "B".
        var orderedUpdates = updates
            .Where(update => update.SeriesId > 0 && update.NewFileCount > 0)
            .GroupBy(update => update.SeriesId)
            .Select(group =>
            {
                var first = group.First();
                return new SeriesUpdateSummaryInput(
                    group.Key,
                    first.SeriesName,
                    group.Sum(item => item.NewFileCount));
            })
            .OrderByDescending(update => update.NewFileCount)
            .ThenBy(update => update.SeriesName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var title = orderedUpdates.Count == 1
            ? "Series update digest"
            : $"{orderedUpdates.Count.ToString(CultureInfo.InvariantCulture)} series updated";

        var seriesIds = orderedUpdates.Select(update => update.SeriesId).Distinct().ToList();
        // Series that no longer exist in Kavita are simply missing from this lookup.
        // BuildSeriesItem then falls back to the name carried in the input.
        var seriesById = await _kavitaContext.Series
            .AsNoTracking()
            .Where(series => seriesIds.Contains(series.Id))
            .ToDictionaryAsync(series => series.Id, cancellationToken);

        return await CreateSummaryAsync(owner, "series_updates", title, orderedUpdates, seriesById,
            cancellationToken);
    }

    private async Task<CreatedScanSummary?> CreateSummaryAsync(
        ScanSummaryOwner owner,
        string kind,
        string title,
        IReadOnlyList<SeriesUpdateSummaryInput> seriesInputs,
        IReadOnlyDictionary<int, Series> seriesById,
        CancellationToken cancellationToken)
    {
        // Series Ids come from the inputs, but library Ids come only from series that were
        // actually found.
        var seriesIds = seriesInputs.Select(input => input.SeriesId).Distinct().ToList();
        var libraryIds = seriesById.Values.Select(series => series.LibraryId).Distinct().ToList();

        var librariesById = libraryIds.Count == 0
            ? new Dictionary<int, Library>()
            : await _kavitaContext.Libraries
                .AsNoTracking()
                .Where(library => libraryIds.Contains(library.Id))
                .ToDictionaryAsync(library => library.Id, cancellationToken);

        // Counts volumes per series. Series with no volumes are absent and count as 0 below.
        var volumeCounts = await _kavitaContext.Volumes
            .AsNoTracking()
            .Where(volume => seriesIds.Contains(volume.SeriesId))
            .GroupBy(volume => volume.SeriesId)
            .Select(group => new
            {
                SeriesId = group.Key,
                Count = group.Count()
            })
            .ToDictionaryAsync(item => item.SeriesId, item => item.Count, cancellationToken);

        // Chapters are grouped through their volume's SeriesId, because chapters are counted per
        // series, not per volume.
        var chapterCounts = await _kavitaContext.Chapters
            .AsNoTracking()
            .Where(chapter => seriesIds.Contains(chapter.Volume.SeriesId))
            .GroupBy(chapter => chapter.Volume.SeriesId)
            .Select(group => new
            {
                SeriesId = group.Key,
                Count = group.Count()
            })
            .ToDictionaryAsync(item => item.SeriesId, item => item.Count, cancellationToken);

        // The token is picked before the row exists. It is checked against saved summaries but is
        // not reserved.
        var token = await GenerateUniqueTokenAsync(cancellationToken);
        var now = DateTime.UtcNow;

        // ItemCount and TotalNewFiles are worked out from the inputs after filtering. For an
        // unknown series the library lookup uses key 0.
        var summary = new ScanSummary
        {
            UserId = owner.UserId,
            NotificationGroupId = owner.NotificationGroupId,
            Token = token,
            Kind = kind,
            Title = title,
            ItemCount = seriesInputs.Count,
            TotalNewFiles = seriesInputs.Sum(item => item.NewFileCount),
            GeneratedAtUtc = now,
            SeriesItems = seriesInputs.Select(input => BuildSeriesItem(
                    input,
                    seriesById.GetValueOrDefault(input.SeriesId),
                    librariesById.GetValueOrDefault(seriesById.GetValueOrDefault(input.SeriesId)?.LibraryId ?? 0),
                    volumeCounts.GetValueOrDefault(input.SeriesId),
                    chapterCounts.GetValueOrDefault(input.SeriesId),
                    now))
                .ToList()
        };

        // SaveChangesAsync assigns summary.Id, which the warning below logs.
        _appContext.ScanSummaries.Add(summary);
        await _appContext.SaveChangesAsync(cancellationToken);

        var baseUri = await _appUrlService.GetAppBaseUriAsync(cancellationToken);
        var absoluteUrl = _appUrlService.BuildScanSummaryUrl(baseUri, summary.Token);

        // A missing base URL does not fail the call. The summary is still saved and returned with
        // a null link.
        if (absoluteUrl == null)
        {
            _logger.LogWarning(
                "Scan summary {SummaryId} was created for {Owner}, but no app base URL is configured for absolute link generation",
                summary.Id,
                owner.Describe());
        }

        return new CreatedScanSummary(summary, absoluteUrl);
    }

    /// <summary>
    /// Copies only card/detail data so the stored summary is a durable snapshot, not a live pointer.
    /// </summary>
    private static ScanSummarySeriesItem BuildSeriesItem(
        SeriesUpdateSummaryInput input,
        Series? series,
        Library? library,
        int volumeCount,
        int chapterCount,
        DateTime fallbackUtc)
    {
        // Every field falls back in steps: the live series value, then the older non-UTC column,
        // then the generation time. Colours come from the library when the series has none.
        // Numeric ids and counts become 0 when the series is missing.
        return new ScanSummarySeriesItem
        {
            SeriesId = input.SeriesId,
            LibraryId = series?.LibraryId ?? 0,
            SeriesName = series?.Name ?? input.SeriesName,
            LocalizedName = series?.LocalizedName,
            OriginalName = series?.OriginalName,
            SortName = series?.SortName,
            LibraryName = library?.Name,
            Format = series?.Format ?? default,
            NewFileCount = input.NewFileCount,
            VolumeCount = volumeCount,
            ChapterCount = chapterCount,
            PageCount = series?.Pages ?? 0,
            WordCount = series?.WordCount ?? 0,
            AvgHoursToRead = series?.AvgHoursToRead ?? 0,
            MinHoursToRead = series?.MinHoursToRead ?? 0,
            MaxHoursToRead = series?.MaxHoursToRead ?? 0,
            CreatedUtc = series?.CreatedUtc ?? series?.Created ?? fallbackUtc,
            LastChapterAddedUtc = series?.LastChapterAddedUtc ?? series?.LastModifiedUtc ?? series?.LastModified ?? fallbackUtc,
            LastFolderScannedUtc = series?.LastFolderScannedUtc ?? series?.LastModifiedUtc ?? series?.LastModified ?? fallbackUtc,
            LastModifiedUtc = series?.LastModifiedUtc ?? series?.LastModified ?? fallbackUtc,
            LowestFolderPath = series?.LowestFolderPath,
            CoverImage = series?.CoverImage,
            PrimaryColor = series?.PrimaryColor ?? library?.PrimaryColor,
            SecondaryColor = series?.SecondaryColor ?? library?.SecondaryColor,
            AniListId = series?.AniListId ?? 0,
            ComicVineId = series?.ComicVineId,
            HardcoverId = series?.HardcoverId ?? 0,
            MalId = series?.MalId ?? 0,
            MangaBakaId = series?.MangaBakaId ?? 0,
            MetronId = series?.MetronId ?? 0
        };
    }

    /// <summary>
    /// Produces a lowercase hex token that no saved summary uses yet.
    /// </summary>
    private async Task<string> GenerateUniqueTokenAsync(CancellationToken cancellationToken)
    {
        // Tries at most five times. After five collisions in a row it throws instead of looping
        // forever.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            // Twelve random bytes give a 24-character hex string, 96 bits from the cryptographic
            // generator.
            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12))
                .ToLowerInvariant();

            var exists = await _appContext.ScanSummaries
                .AsNoTracking()
                .AnyAsync(summary => summary.Token == token, cancellationToken);

            if (!exists)
            {
                return token;
            }
        }

        throw new InvalidOperationException("Could not generate a unique scan summary token.");
    }

    /// <summary>
    /// One series line: its id, its display name, and how many files count toward the summary.
    /// </summary>
    public sealed record SeriesUpdateSummaryInput(int SeriesId, string SeriesName, int NewFileCount);

    /// <summary>
    /// AbsoluteUrl is null when no app base URL could be resolved.
    /// </summary>
    public sealed record CreatedScanSummary(ScanSummary Summary, string? AbsoluteUrl);

    /// <summary>
    /// Only the factory methods guarantee that exactly one owner id is set.
    /// </summary>
    public sealed record ScanSummaryOwner(int? UserId, int? NotificationGroupId)
    {
        public static ScanSummaryOwner ForUser(int userId) => new(userId, null);

        public static ScanSummaryOwner ForGroup(int notificationGroupId) => new(null, notificationGroupId);

        /// <summary>
        /// Checks UserId first. If both ids were set, only the user would be described.
        /// </summary>
        public string Describe() => UserId.HasValue
            ? $"user {UserId}"
            : $"notification group {NotificationGroupId}";
    }
}
