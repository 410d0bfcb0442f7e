using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Loads a point-in-time read of the community reading tables and turns it into
/// the shapes the metrics consume: progress rows that already carry their local
/// day, the aggregated series reads, and the series totals.
/// </summary>
public sealed class CommunityProgressSnapshot
{
    /// <summary>
    /// Private, so a snapshot is only built by LoadAsync and its three parts always come from the
    /// same read.
    /// </summary>
    CommunityProgressSnapshot(
        IReadOnlyList<CommunityProgressRow> rows,
        IReadOnlyList<ReaderSeriesRead> readerSeries,
        Dictionary<int, (int Pages, int WordCount)> seriesTotals)
    {
        Rows = rows;
        ReaderSeries = readerSeries;
        SeriesTotals = seriesTotals;
    }

    /// <summary>One row per progress record of each reader.</summary>
    public IReadOnlyList<CommunityProgressRow> Rows { get; }

    /// <summary>Per reader per series tallies, for progress percentages and completion.</summary>
    public IReadOnlyList<ReaderSeriesRead> ReaderSeries { get; }

    /// <summary>
    /// Keyed by series id; holds only the series present in ReaderSeries, so a lookup for any other
    /// id misses.
    /// </summary>
    public Dictionary<int, (int Pages, int WordCount)> SeriesTotals { get; }

    /// <summary>
    /// True when no reader has any progress; the aggregates are then empty too.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>The series each reader has finished.</summary>
    public IEnumerable<ReaderSeriesRead> Completed =>
        ReaderSeries.Where(entry => AchievementMetrics.IsSeriesComplete(entry.Read, SeriesTotals));

    /// <summary>
    /// Reads everything the community metrics need. Pass <paramref name="ctx"/> the
    /// same <see cref="MetricContext"/> the rest of the pass uses, so that every
    /// row's local day is resolved in its timezone.
    /// </summary>
    public static async Task<CommunityProgressSnapshot> LoadAsync(MetricContext ctx, CancellationToken ct)
    {
        // Projects only the columns the metrics use and skips change tracking, since the rows are
        // only read.
        var progress = await ctx.Kavita.AppUserProgresses.AsNoTracking()
            .Select(progress => new
            {
                progress.AppUserId,
                progress.SeriesId,
                progress.VolumeId,
                progress.ChapterId,
                progress.PagesRead,
                progress.CreatedUtc,
                progress.LastModifiedUtc
            })
            .ToListAsync(ct);

        // Each row carries both its UTC timestamps and the local day of its last modification,
        // taken in the pass's timezone, so day-based metrics don't need to convert again.
        var rows = progress.Select(row =>
        {
            // Normalised once here so the UTC value and its local day derive from the same
            // instant.
            var lastModified = KavitaTime.AsUtc(row.LastModifiedUtc);
            return new CommunityProgressRow(
                row.AppUserId, row.SeriesId, row.VolumeId, row.ChapterId, row.PagesRead,
                KavitaTime.AsUtc(row.CreatedUtc), lastModified,
                KavitaTime.ToLocalDate(lastModified, ctx.TimeZone));
        }).ToList();

        // Collapse each reader-series onto its key here, once, so the completion
        // pass and the series total lookup work from the same small aggregate
        // instead of re-walking the rows.
        var readerSeries = rows
            .GroupBy(row => new { row.UserId, row.SeriesId })
            .Select(group => new ReaderSeriesRead(group.Key.UserId,
                new AchievementMetrics.SeriesReadAggregate(
                    group.Key.SeriesId,
                    group.Min(row => row.CreatedUtc),
                    group.Max(row => row.LastModifiedUtc),
                    group.Sum(row => row.PagesRead))))
            .ToList();

        // Totals are fetched only for series some reader has touched; each series id appears once
        // even when many readers share it.
        var seriesTotals = await AchievementMetrics.LoadSeriesTotalsAsync(
            ctx, readerSeries.Select(entry => entry.SeriesId).Distinct().ToList(), ct);

        return new CommunityProgressSnapshot(rows, readerSeries, seriesTotals);
    }
}
