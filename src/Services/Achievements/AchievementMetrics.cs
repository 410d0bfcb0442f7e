using System.Linq;
using System.Linq.Expressions;
using KavitaDiscordWeb.Data;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Shared read-side queries and per-series aggregates used by achievement metric evaluation.
/// </summary>
public static class AchievementMetrics
{
    public static async Task<Dictionary<int, (int Pages, int WordCount)>> LoadSeriesTotalsAsync(
        MetricContext ctx,
        IReadOnlyCollection<int> seriesIds,
        CancellationToken ct)
    {
        // An empty id list returns early, which avoids running a query with an empty IN list.
        if (seriesIds.Count == 0)
        {
            return [];
        }

        // Series ids that are not found are simply absent from the result, so callers must treat a
        // missing key as an unknown total.
        return await ctx.Kavita.Series
            .AsNoTracking()
            .Where(series => seriesIds.Contains(series.Id))
            .Select(series => new
            {
                series.Id,
                series.Pages,
                series.WordCount,
            })
            .ToDictionaryAsync(series => series.Id, series => (series.Pages, series.WordCount), ct);
    }

    /// <summary>
    /// Returns the set of Kavita volume ids on which the user has read at least as many
    /// pages as the volume's chapters hold in total.
    /// </summary>
    public static async Task<IReadOnlySet<int>> LoadCompletedVolumeIdsAsync(
        MetricContext ctx,
        CancellationToken ct)
    {
        UserProgressSnapshot snapshot = await ctx.ProgressAsync(ct);
        // Rows with a VolumeId of 0 are left out, so progress not tied to a volume never counts
        // toward completing one.
        var byVolume = snapshot.Rows
            .Where(row => row.VolumeId != 0)
            .GroupBy(row => row.VolumeId)
            .ToDictionary(group => group.Key, group => group.Sum(row => row.PagesRead));

        if (byVolume.Count == 0)
        {
            return new HashSet<int>();
        }

        var volumeIds = byVolume.Keys.ToList();
        // Chapter pages are summed in memory after loading, giving one total per volume across all
        // of its chapters.
        var volumeRows = await ctx.Kavita.Chapters
            .AsNoTracking()
            .Where(chapter => volumeIds.Contains(chapter.VolumeId))
            .Select(chapter => new { chapter.VolumeId, chapter.Pages })
            .ToListAsync(ct);

        var volumeTotals = volumeRows
            .GroupBy(row => row.VolumeId)
            .ToDictionary(group => group.Key, group => group.Sum(row => row.Pages));

        // A volume whose total is zero or unknown is never reported as complete. Reading more than
        // the total still counts, so 12 pages read against a total of 10 qualifies.
        return byVolume
            .Where(entry => volumeTotals.TryGetValue(entry.Key, out int total) && total > 0 && entry.Value >= total)
            .Select(entry => entry.Key)
            .ToHashSet();
    }

    /// <summary>
    /// Builds one completion event per series in <paramref name="ctx"/>'s progress
    /// snapshot whose read pages reach the series' total, optionally narrowed by
    /// <paramref name="extraFilter"/>.
    /// </summary>
    public static async Task<IReadOnlyList<MetricEvent>> FinishedSeriesEventsAsync(
        MetricContext ctx,
        CancellationToken ct,
        Func<SeriesReadAggregate, bool>? extraFilter = null)
    {
        UserProgressSnapshot snapshot = await ctx.ProgressAsync(ct);
        // The extra filter is only applied after completion has been checked, so it can narrow the
        // set of finished series but never add to it.
        return snapshot.SeriesFinishEvents(aggregate =>
            IsSeriesComplete(aggregate, snapshot.SeriesTotals) && (extraFilter is null || extraFilter(aggregate)));
    }

    /// <summary>
    /// <c>true</c> when the user's per-series pages-read aggregate reaches the known
    /// series total.
    /// </summary>
    public static bool IsSeriesComplete(
        SeriesReadAggregate aggregate,
        Dictionary<int, (int Pages, int WordCount)> totals)
    {
        // A zero total is rejected, because otherwise any series with no counted pages would be
        // treated as finished without being read.
        return totals.TryGetValue(aggregate.SeriesId, out (int Pages, int WordCount) total) &&
            total.Pages > 0 &&
            aggregate.PagesRead >= total.Pages;
    }

    /// <summary>
    /// Per-series pages-read aggregate.
    /// </summary>
    public sealed record SeriesReadAggregate(int SeriesId, DateTime FirstCreated, DateTime LastModified, long PagesRead);
}
