/*
 * Computes reading progress from the Kavita database, either for one user across many series or
 * for many users on one series. Each public method runs a series of separate grouped queries, one
 * after another on the same context: series pages, chapter, volume and special counts, fully read
 * chapters, and summed pages read. It then merges the results per id into a
 * SeriesReadProgressSnapshot. A series with chapter rows measures progress in fully read chapters;
 * a series with none measures summed pages read against Series.Pages.
 */
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Per-series result; ReadCount and TotalCount are both in chapters or both in pages, as
/// IsPageBased says.
/// </summary>
public sealed class SeriesReadProgressSnapshot
{
    public int SeriesId { get; init; }
    public int ReadCount { get; init; }
    public int TotalCount { get; init; }
    public bool IsPageBased { get; init; }
    public string ProgressUnitLabel => IsPageBased ? "pages" : "chapters";
    /// <summary>
    /// Always between 0 and 100, because the methods below clamp it and use 0 when the total is
    /// zero.
    /// </summary>
    public double ReadPercentage { get; init; }
    public int VolumeCount { get; init; }
    public int ChapterCount { get; init; }
    public int SpecialCount { get; init; }
}

public class SeriesReadProgressService
{
    private readonly KavitaDbContext _kavitaContext;

    public SeriesReadProgressService(KavitaDbContext kavitaContext)
    {
        _kavitaContext = kavitaContext;
    }

    /// <summary>
    /// Returns one snapshot per requested series that exists in Series, keyed by series id; unknown
    /// ids are simply absent from the dictionary.
    /// </summary>
    public async Task<Dictionary<int, SeriesReadProgressSnapshot>> GetProgressBySeriesAsync(
        int userId,
        IReadOnlyCollection<int> seriesIds,
        CancellationToken cancellationToken = default)
    {
        // Duplicates are removed so each id is queried and looped once; an empty input returns an
        // empty dictionary without querying the database.
        var distinctSeriesIds = seriesIds.Distinct().ToArray();
        if (distinctSeriesIds.Length == 0)
        {
            return [];
        }

        // Only Id and Pages are loaded; this dictionary also decides which ids appear in the
        // result.
        var seriesRows = await _kavitaContext.Series
            .AsNoTracking()
            .Where(series => distinctSeriesIds.Contains(series.Id))
            .Select(series => new
            {
                series.Id,
                series.Pages
            })
            .ToDictionaryAsync(series => series.Id, cancellationToken);

        // Chapters are tied to a series through their Volume, so a series with no chapter rows has
        // no key here and reads as 0 below.
        var chapterCountBySeries = await _kavitaContext.Chapters
            .AsNoTracking()
            .Where(chapter => distinctSeriesIds.Contains(chapter.Volume!.SeriesId))
            .GroupBy(chapter => chapter.Volume!.SeriesId)
            .Select(group => new
            {
                SeriesId = group.Key,
                TotalChapterCount = group.Count()
            })
            .ToDictionaryAsync(item => item.SeriesId, item => item.TotalChapterCount, cancellationToken);

        var volumeCountBySeries = await _kavitaContext.Volumes
            .AsNoTracking()
            .Where(volume => distinctSeriesIds.Contains(volume.SeriesId))
            .GroupBy(volume => volume.SeriesId)
            .Select(group => new
            {
                SeriesId = group.Key,
                VolumeCount = group.Count()
            })
            .ToDictionaryAsync(item => item.SeriesId, item => item.VolumeCount, cancellationToken);

        // Same grouping as the chapter count but limited to IsSpecial, so SpecialCount never
        // exceeds the total chapter count.
        var specialCountBySeries = await _kavitaContext.Chapters
            .AsNoTracking()
            .Where(chapter => distinctSeriesIds.Contains(chapter.Volume!.SeriesId) && chapter.IsSpecial)
            .GroupBy(chapter => chapter.Volume!.SeriesId)
            .Select(group => new
            {
                SeriesId = group.Key,
                SpecialCount = group.Count()
            })
            .ToDictionaryAsync(item => item.SeriesId, item => item.SpecialCount, cancellationToken);

        // A chapter counts as read only when this user has a progress row on it with PagesRead at
        // least the chapter's page count. Any() keeps it at one per chapter even if several rows
        // qualify.
        var readChapterCountBySeries = await _kavitaContext.Chapters
            .AsNoTracking()
            .Where(chapter => distinctSeriesIds.Contains(chapter.Volume!.SeriesId))
            .Where(chapter => _kavitaContext.AppUserProgresses
                .Any(progress => progress.ChapterId == chapter.Id && progress.AppUserId == userId && progress.PagesRead >= chapter.Pages))
            .GroupBy(chapter => chapter.Volume!.SeriesId)
            .Select(group => new
            {
                SeriesId = group.Key,
                ReadChapterCount = group.Count()
            })
            .ToDictionaryAsync(item => item.SeriesId, item => item.ReadChapterCount, cancellationToken);

        // Sums PagesRead over all of the user's progress rows for the series; this is used only
        // when the series is page-based.
        var readPageCountBySeries = await _kavitaContext.AppUserProgresses
            .AsNoTracking()
            .Where(progress => distinctSeriesIds.Contains(progress.SeriesId))
            .Where(progress => progress.AppUserId == userId)
            .GroupBy(progress => progress.SeriesId)
            .Select(group => new
            {
                SeriesId = group.Key,
                ReadPageCount = group.Sum(progress => progress.PagesRead)
            })
            .ToDictionaryAsync(item => item.SeriesId, item => item.ReadPageCount, cancellationToken);

        var result = new Dictionary<int, SeriesReadProgressSnapshot>();
        foreach (var seriesId in distinctSeriesIds)
        {
            // Ids without a Series row are skipped, which is why GetReadPercentageAsync can fall
            // back to 0.
            if (!seriesRows.TryGetValue(seriesId, out var info))
            {
                continue;
            }

            var totalChapterCount = chapterCountBySeries.GetValueOrDefault(seriesId);
            var hasChapters = totalChapterCount > 0;
            // A series without any chapter rows falls back to page-based progress against
            // Series.Pages.
            var isPageBased = !hasChapters;

            var readCount = isPageBased
                ? readPageCountBySeries.GetValueOrDefault(seriesId)
                : readChapterCountBySeries.GetValueOrDefault(seriesId);

            // Example: 3 of 12 chapters read gives 3 * 100 / 12 = 25. A page-based series with
            // Pages 0 gives 0 instead of dividing by zero.
            var readPercentage = isPageBased
                ? (info.Pages > 0 ? Math.Min(100d, readCount * 100d / info.Pages) : 0d)
                : (totalChapterCount > 0 ? Math.Min(100d, readCount * 100d / totalChapterCount) : 0d);

            result[seriesId] = new SeriesReadProgressSnapshot
            {
                SeriesId = seriesId,
                ReadCount = readCount,
                TotalCount = isPageBased ? Math.Max(info.Pages, readCount) : totalChapterCount,
                IsPageBased = isPageBased,
                ReadPercentage = readPercentage,
                VolumeCount = volumeCountBySeries.GetValueOrDefault(seriesId),
                ChapterCount = hasChapters ? totalChapterCount : 0,
                SpecialCount = specialCountBySeries.GetValueOrDefault(seriesId)
            };
        }

        return result;
    }

    /// <summary>
    /// Per-user read progress for one series. Used by the reader-social feature to show how far
    /// other readers have gotten (not just the viewer's own progress).
    /// </summary>
    public async Task<Dictionary<int, SeriesReadProgressSnapshot>> GetSeriesProgressByUserAsync(
        int seriesId,
        IReadOnlyCollection<int> userIds,
        CancellationToken cancellationToken = default)
    {
        // Dedupes the user ids; an empty list returns an empty dictionary before any query.
        var distinctUserIds = userIds.Distinct().ToArray();
        if (distinctUserIds.Length == 0)
        {
            return [];
        }

        var series = await _kavitaContext.Series
            .AsNoTracking()
            .Where(row => row.Id == seriesId)
            .Select(row => new
            {
                row.Id,
                row.Pages
            })
            .FirstOrDefaultAsync(cancellationToken);

        // A missing series gives an empty dictionary even when user ids were supplied.
        if (series == null)
        {
            return [];
        }

        // These three counts are shared by every user in the result.
        var chapterCount = await _kavitaContext.Chapters
            .AsNoTracking()
            .CountAsync(chapter => chapter.Volume!.SeriesId == seriesId, cancellationToken);

        var volumeCount = await _kavitaContext.Volumes
            .AsNoTracking()
            .CountAsync(volume => volume.SeriesId == seriesId, cancellationToken);

        var specialCount = await _kavitaContext.Chapters
            .AsNoTracking()
            .CountAsync(chapter => chapter.Volume!.SeriesId == seriesId && chapter.IsSpecial, cancellationToken);

        var hasChapters = chapterCount > 0;
        var isPageBased = !hasChapters;

        // For each chapter of the series, yields the id of each listed user whose progress row
        // covers all of its pages, then counts those ids per user.
        var readChapterCountByUser = await _kavitaContext.Chapters
            .AsNoTracking()
            .Where(chapter => chapter.Volume!.SeriesId == seriesId)
            .SelectMany(chapter => _kavitaContext.AppUserProgresses
                .Where(progress => progress.ChapterId == chapter.Id && distinctUserIds.Contains(progress.AppUserId) && progress.PagesRead >= chapter.Pages)
                .Select(progress => progress.AppUserId))
            .GroupBy(userId => userId)
            .Select(group => new
            {
                UserId = group.Key,
                ReadCount = group.Count()
            })
            .ToDictionaryAsync(item => item.UserId, item => item.ReadCount, cancellationToken);

        // Pages read per user are summed over that user's progress rows for the series; used only
        // in page-based mode.
        var readPageCountByUser = await _kavitaContext.AppUserProgresses
            .AsNoTracking()
            .Where(progress => progress.SeriesId == seriesId && distinctUserIds.Contains(progress.AppUserId))
            .GroupBy(progress => progress.AppUserId)
            .Select(group => new
            {
                UserId = group.Key,
                ReadCount = group.Sum(progress => progress.PagesRead)
            })
            .ToDictionaryAsync(item => item.UserId, item => item.ReadCount, cancellationToken);

        var result = new Dictionary<int, SeriesReadProgressSnapshot>();
        // Every distinct requested user gets an entry, with ReadCount 0 when no progress matched.
        foreach (var userId in distinctUserIds)
        {
            var readCount = isPageBased
                ? readPageCountByUser.GetValueOrDefault(userId)
                : readChapterCountByUser.GetValueOrDefault(userId);

            var readPercentage = isPageBased
                ? (series.Pages > 0 ? Math.Min(100d, readCount * 100d / series.Pages) : 0d)
                : (chapterCount > 0 ? Math.Min(100d, readCount * 100d / chapterCount) : 0d);

            result[userId] = new SeriesReadProgressSnapshot
            {
                SeriesId = seriesId,
                ReadCount = readCount,
                TotalCount = isPageBased ? Math.Max(series.Pages, readCount) : chapterCount,
                IsPageBased = isPageBased,
                ReadPercentage = readPercentage,
                VolumeCount = volumeCount,
                ChapterCount = hasChapters ? chapterCount : 0,
                SpecialCount = specialCount
            };
        }

        return result;
    }

    /// <summary>
    /// Runs the multi-series query for a single id and returns 0 when the series does not exist.
    /// </summary>
    public async Task<double> GetReadPercentageAsync(
        int userId,
        int seriesId,
        CancellationToken cancellationToken = default)
    {
        var progress = await GetProgressBySeriesAsync(userId, [seriesId], cancellationToken);
        return progress.GetValueOrDefault(seriesId)?.ReadPercentage ?? 0d;
    }
}
