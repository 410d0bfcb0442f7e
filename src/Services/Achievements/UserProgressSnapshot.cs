using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Shared snapshot of a user's <c>AppUserProgress</c> rows, materialised once per evaluation pass
/// and passed to every check that needs per-row time or per-series metrics. Eliminates the
/// duplicate queries each individual check used to issue.
/// </summary>
public sealed class UserProgressSnapshot
{
    /// <summary>
    /// Private so a snapshot can only come from LoadAsync, which keeps every derived list
    /// consistent with the same row set.
    /// </summary>
    private UserProgressSnapshot(
        IReadOnlyList<ProgressRow> rows,
        IReadOnlyList<DateTime> localTimestampsAscending,
        IReadOnlyList<DateOnly> localDaysDescending,
        long totalPagesRead,
        IReadOnlyList<AchievementMetrics.SeriesReadAggregate> seriesAggregates,
        Dictionary<int, (int Pages, int Words)> seriesTotals,
        DateTime? firstCreatedUtc,
        IReadOnlyDictionary<int, DateTime> volumeLastTouchedUtc)
    {
        Rows = rows;
        LocalTimestampsAscending = localTimestampsAscending;
        LocalDaysDescending = localDaysDescending;
        // Reversing the descending distinct days yields ascending order without a second sort;
        // DayEvents relies on it.
        LocalDaysAscending = localDaysDescending.Reverse().ToList();
        TimestampsAscending = rows
            .Select(row => (Local: row.LocalLastModified, Utc: row.LastModifiedUtc))
            .OrderBy(pair => pair.Local)
            .ToList();
        // Keyed by local day but valued in UTC, so a day reported in local time still gets a real
        // instant; DayEvents indexes this with days from the same rows, so every key exists.
        FirstUtcByLocalDay = rows
            .GroupBy(row => DateOnly.FromDateTime(row.LocalLastModified))
            .ToDictionary(group => group.Key, group => group.Min(row => row.LastModifiedUtc));
        TotalPagesRead = totalPagesRead;
        SeriesAggregates = seriesAggregates;
        SeriesTotals = seriesTotals;
        FirstCreatedUtc = firstCreatedUtc;
        VolumeLastTouchedUtc = volumeLastTouchedUtc;
    }

    public IReadOnlyList<ProgressRow> Rows { get; }

    // Pre-sorted timestamp arrays — several checks were re-running OrderBy(...).ToList()
    // on the same LocalLastModified / (LocalLastModified, LastModifiedUtc) projections.
    public IReadOnlyList<DateTime> LocalTimestampsAscending { get; }
    /// <summary>
    /// Sorted by local time; ties keep their load order because OrderBy is stable.
    /// </summary>
    public IReadOnlyList<(DateTime Local, DateTime Utc)> TimestampsAscending { get; }
    /// <summary>Earliest UTC per local day, precomputed once for night_owl/small_hours.</summary>
    public IReadOnlyDictionary<DateOnly, DateTime> FirstUtcByLocalDay { get; }
    public IReadOnlyList<DateOnly> LocalDaysAscending { get; }

    public IReadOnlyList<DateOnly> LocalDaysDescending { get; }

    public long TotalPagesRead { get; }

    /// <summary>
    /// One row per series the user has touched — replaces the old per-series-per-check loops
    /// with a single aggregate that every check can reduce over.
    /// </summary>
    public IReadOnlyList<AchievementMetrics.SeriesReadAggregate> SeriesAggregates { get; }
    /// <summary>
    /// Filled from LoadSeriesTotalsAsync for the series in SeriesAggregates; a series absent from
    /// the result has no entry here.
    /// </summary>
    public Dictionary<int, (int Pages, int Words)> SeriesTotals { get; }

    /// <summary>Earliest CreatedUtc across this user's rows — seeds joined_at backfill.</summary>
    public DateTime? FirstCreatedUtc { get; }

    /// <summary>Latest LastModifiedUtc per VolumeId the user has volume-level rows for.</summary>
    public IReadOnlyDictionary<int, DateTime> VolumeLastTouchedUtc { get; }

    /// <summary>
    /// True when the user has no progress rows; every list is then empty and FirstCreatedUtc is
    /// null.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>Every series's first activity as a "+1 series_read" event — used by milestone_10/25.</summary>
    public IReadOnlyList<MetricEvent> SeriesStartEvents() =>
        SeriesAggregates.Select(aggregate => new MetricEvent(aggregate.FirstCreated, 1)).ToList();

    /// <summary>
    /// Every finished series matching <paramref name="filter"/>, stamped at its last-modified time
    /// and scored by <paramref name="delta"/> (defaults to +1).
    /// </summary>
    public IReadOnlyList<MetricEvent> SeriesFinishEvents(
        Func<AchievementMetrics.SeriesReadAggregate, bool> filter,
        Func<AchievementMetrics.SeriesReadAggregate, int>? delta = null) =>
        SeriesAggregates
            .Where(filter)
            .Select(aggregate => new MetricEvent(aggregate.LastModified, delta?.Invoke(aggregate) ?? 1))
            .ToList();

    /// <summary>One +1 <c>day_read</c> event per local day matching <paramref name="predicate"/>.</summary>
    public IReadOnlyList<MetricEvent> DayEvents(Func<DateOnly, bool> predicate) =>
        LocalDaysAscending
            .Where(predicate)
            .Select(day => new MetricEvent(FirstUtcByLocalDay[day], 1))
            .ToList();

    /// <summary>
    /// Hours come from the local timestamp (0 to 23) but each event is stamped in UTC, one event
    /// per row rather than per day.
    /// </summary>
    public IReadOnlyList<MetricEvent> HourWindowEvents(Func<int, bool> hourPredicate) =>
        TimestampsAscending
            .Where(pair => hourPredicate(pair.Local.Hour))
            .Select(pair => new MetricEvent(pair.Utc, 1))
            .ToList();

    /// <summary>+1 <c>volume_read</c> events for volumes this user has volume-level progress on.</summary>
    public IReadOnlyList<MetricEvent> VolumeEvents(IEnumerable<int> volumeIds) =>
        volumeIds
            .Where(VolumeLastTouchedUtc.ContainsKey)
            .Select(volumeId => new MetricEvent(VolumeLastTouchedUtc[volumeId], 1))
            .ToList();

    public static async Task<UserProgressSnapshot> LoadAsync(MetricContext ctx, CancellationToken ct)
    {
        // No tracking because the rows are only read and projected, never saved back.
        var projected = await ctx.Kavita.AppUserProgresses.AsNoTracking()
            .Where(progress => progress.AppUserId == ctx.UserId)
            .Select(progress => new
            {
                progress.SeriesId,
                progress.VolumeId,
                progress.ChapterId,
                progress.PagesRead,
                progress.CreatedUtc,
                progress.LastModifiedUtc
            })
            .ToListAsync(ct);

        var rows = projected.Select(row =>
        {
            // Both stored times are normalised to UTC before any conversion, so local times derive
            // from a consistent kind.
            var created = KavitaTime.AsUtc(row.CreatedUtc);
            var lastModifiedUtc = KavitaTime.AsUtc(row.LastModifiedUtc);
            return new ProgressRow(
                row.SeriesId,
                row.VolumeId,
                row.ChapterId,
                row.PagesRead,
                created,
                lastModifiedUtc,
                KavitaTime.ToLocal(lastModifiedUtc, ctx.TimeZone));
        }).ToList();

        // Local timestamps come from the per-row conversion above, so day boundaries follow the
        // caller's time zone.
        var localTimestampsAscending = rows.Select(row => row.LocalLastModified).OrderBy(timestamp => timestamp).ToList();
        // Distinct before sorting: two rows on the same local day count once.
        var localDaysDescending = rows.Select(row => DateOnly.FromDateTime(row.LocalLastModified))
            .Distinct().OrderByDescending(day => day).ToList();

        // Each aggregate spans the series' earliest creation and latest modification, with pages
        // summed across every row.
        var seriesAggregates = rows
            .GroupBy(row => row.SeriesId)
            .Select(group => new AchievementMetrics.SeriesReadAggregate(
                group.Key,
                group.Min(row => row.CreatedUtc),
                group.Max(row => row.LastModifiedUtc),
                group.Sum(row => row.PagesRead)))
            .ToList();
        var seriesTotals = await AchievementMetrics.LoadSeriesTotalsAsync(
            ctx,
            seriesAggregates.Select(aggregate => aggregate.SeriesId).ToList(),
            ct);

        // VolumeId 0 rows are excluded, so only volume-level rows reach this map; the value is the
        // latest touch per volume.
        var volumeLastTouchedUtc = rows
            .Where(row => row.VolumeId != 0)
            .GroupBy(row => row.VolumeId)
            .ToDictionary(group => group.Key, group => group.Max(row => row.LastModifiedUtc));

        return new UserProgressSnapshot(
            rows,
            localTimestampsAscending,
            localDaysDescending,
            rows.Sum(row => row.PagesRead),
            seriesAggregates,
            seriesTotals,
            rows.Count == 0 ? null : rows.Min(row => row.CreatedUtc),
            volumeLastTouchedUtc);
    }
}
