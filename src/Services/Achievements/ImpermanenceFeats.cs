/*
 * Defines the five Impermanence achievement families. Each is a feat of strength whose count comes
 * from the user's reading progress and the Kavita series tables. Three private helpers each build
 * a dated list, and one list feeds both ComputeMetric (its length) and ComputeTimeline (one event
 * of weight 1 per date), so the count and the timeline cannot disagree. The set-down and
 * never-opened families compute only a count, directly from ctx.ProgressAsync and the series
 * table. All two-year windows and the shelf-date cutoff come from ImpermanenceMetrics.
 */
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Impermanence: feats of strength about time spent with the library — series that waited years
/// to be opened, returns after long absences, series set down unfinished, stalled works read as
/// far as they go, and the part of the library never opened at all.
/// </summary>
public static class ImpermanenceFeats
{
    /// <summary>
    /// Gives one date per qualifying series: the user's first open of it, sorted ascending. A
    /// series qualifies when that first open came at least ShelfPatience after the series was
    /// shelved and its shelving date is not before ShelfDateFloor.
    /// </summary>
    private static async Task<IReadOnlyList<DateTime>> ShelfWaitsAsync(MetricContext ctx, CancellationToken ct)
    {
        // Copied to a local so the query captures a plain value instead of reading ctx inside the
        // expression.
        var userId = ctx.UserId;
        // The inner join drops series this user has no progress on. Grouping by series id
        // collapses the many progress rows of one series into a single row.
        var waits = await (
                from progress in ctx.Kavita.AppUserProgresses.AsNoTracking().Where(progress => progress.AppUserId == userId)
                join shelf in ctx.Kavita.Series.AsNoTracking() on progress.SeriesId equals shelf.Id
                group new { progress, shelf } by shelf.Id into bySeries
                select new
                {
                    // All entries of a group share one series, so Min over the shelf side just
                    // lifts out that series' creation time. Min over the progress side picks the
                    // earliest open.
                    Shelved = bySeries.Min(entry => entry.shelf.CreatedUtc),
                    Opened = bySeries.Min(entry => entry.progress.CreatedUtc)
                })
            .ToListAsync(ct);
        // Stored times may come back without a kind, so they are re-stamped as UTC before
        // comparing. Example: a series shelved on day 0 and first opened on day 800 is kept, since
        // 800 ≥ 730. One opened on day 700 is dropped.
        return waits
            .Select(row => (Shelved: KavitaTime.AsUtc(row.Shelved), Opened: KavitaTime.AsUtc(row.Opened)))
            .Where(row => ImpermanenceMetrics.WaitedOnTheShelf(row.Shelved, row.Opened, ImpermanenceMetrics.ShelfPatience))
            .Select(row => row.Opened)
            .Order()
            .ToList();
    }

    /// <summary>
    /// One series can yield several returns, one per long gap. The returns of all series are merged
    /// and sorted.
    /// </summary>
    private static async Task<IReadOnlyList<DateTime>> ReturnsAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Grouping by series means gaps are measured only between opens of the same series.
        // Example: opens on days 0, 10 and 800 give one return, dated day 800, because 790 ≥ 730
        // while the 10-day gap is not.
        return snapshot.Rows
            .GroupBy(row => row.SeriesId)
            .SelectMany(series => ImpermanenceMetrics.Resumptions(
                series.Select(row => row.CreatedUtc),
                ImpermanenceMetrics.AwayWindow))
            .Order()
            .ToList();
    }

    /// <summary>
    /// A finished series counts only if the context's facts dictionary has an entry for it with a
    /// non-null status listed in SeriesStatus.StoppedShort. Series with no entry are excluded.
    /// </summary>
    private static Task<IReadOnlyList<MetricEvent>> StoppedShortFinishesAsync(MetricContext ctx, CancellationToken ct)
        => AchievementMetrics.FinishedSeriesEventsAsync(ctx, ct, aggregate =>
            ctx.MangaBakaFacts.TryGetValue(aggregate.SeriesId, out var facts)
            && facts.Status is not null
            && SeriesStatus.StoppedShort.Contains(facts.Status));

    /// <summary>
    /// DisplayOrderBase rises by 10 from 1200 in list order. Each family has its own CategoryKey
    /// and KeyPrefix, and its Thresholds ascend.
    /// </summary>
    public static readonly IReadOnlyList<AchievementFamily> Families =
    [
        new()
        {
            CategoryKey = "it_waited",
            Section = UserAchievementSections.Feats,
            GroupName = "Impermanence",
            DisplayName = "It Waited",
            Emoji = "🕯️",
            MetricType = "shelf_patience",
            Formatter = new CountFormatter("Series That Waited For You", "series", "series", "Open",
                target => $"Open {target} series that had been sitting on these shelves for two years before "
                          + "you got to them. Nothing here was ever in a hurry."),
            Thresholds = [1, 10, 50],
            KeyPrefix = "impermanence.feat.it-waited",
            DisplayOrderBase = 1200,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) => (await ShelfWaitsAsync(ctx, ct)).Count,
            ComputeTimeline = async (ctx, ct) =>
                (await ShelfWaitsAsync(ctx, ct)).Select(openedUtc => new MetricEvent(openedUtc, 1)).ToList()
        },
        new()
        {
            CategoryKey = "long_way_back",
            Section = UserAchievementSections.Feats,
            GroupName = "Impermanence",
            DisplayName = "The Long Way Back",
            Emoji = "🌱",
            MetricType = "returns_after_years",
            Formatter = new CountFormatter("Returns After Two Years Away", "return", "returns", "Make",
                target => target == 1
                    ? "Come back to a series you had not opened in two years. Whoever set it down is not quite "
                      + "who picked it up — and the page was still there."
                    : $"Come back to a series you had not opened in two years, {target} times over. "
                      + "Every one of them kept your place."),
            Thresholds = [1, 5, 20],
            KeyPrefix = "impermanence.feat.long-way-back",
            DisplayOrderBase = 1210,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) => (await ReturnsAsync(ctx, ct)).Count,
            ComputeTimeline = async (ctx, ct) =>
                (await ReturnsAsync(ctx, ct)).Select(returnedUtc => new MetricEvent(returnedUtc, 1)).ToList()
        },
        new()
        {
            CategoryKey = "set_down",
            Section = UserAchievementSections.Feats,
            GroupName = "Impermanence",
            DisplayName = "The Ones You Set Down",
            Emoji = "🍂",
            MetricType = "series_set_down",
            Formatter = new CountFormatter("Series Waiting Where You Left Them", "series", "series", "Have",
                target => $"Have {target} series you started, set down, and have not opened in two years. You "
                          + "were somebody else then. They will keep."),
            Thresholds = [5, 25, 100],
            KeyPrefix = "impermanence.feat.set-down",
            DisplayOrderBase = 1220,
            IsFeatOfStrength = true,
            // Unfinished and untouched for two years.
            ComputeMetric = async (ctx, ct) =>
            {
                // Only the progress snapshot is needed here: its aggregates and its series totals
                // decide completeness.
                var snapshot = await ctx.ProgressAsync(ct);
                // The clock is read once, so every aggregate is measured against the same instant.
                var nowUtc = DateTime.UtcNow;
                // A series counts when it is incomplete and last modified at least SetDownWindow
                // ago. Example: unfinished and last touched 800 days ago counts; 700 days ago does
                // not. A complete series never counts, however old it is.
                return snapshot.SeriesAggregates.Count(aggregate =>
                    !AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals)
                    && (nowUtc - aggregate.LastModified) >= ImpermanenceMetrics.SetDownWindow);
            }
        },
        new()
        {
            CategoryKey = "end_of_the_road",
            Section = UserAchievementSections.Feats,
            GroupName = "Impermanence",
            DisplayName = "The End of the Road",
            Emoji = "🛤️",
            MetricType = "stopped_short_finished",
            Formatter = new CountFormatter("Unfinished Works Read To Their Last Page", "series", "series", "Finish",
                target => $"Read every page there is of {target} series that stopped mid-story — cancelled, or "
                          + "on a hiatus with no end coming. You went as far as anyone can."),
            Thresholds = [1, 5, 15],
            KeyPrefix = "impermanence.feat.end-of-the-road",
            DisplayOrderBase = 1230,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) => (await StoppedShortFinishesAsync(ctx, ct)).Count,
            ComputeTimeline = StoppedShortFinishesAsync
        },
        new()
        {
            CategoryKey = "more_than_one_lifetime",
            Section = UserAchievementSections.Feats,
            GroupName = "Impermanence",
            DisplayName = "More Than One Lifetime",
            Emoji = "🌌",
            MetricType = "unopened_shelf",
            Formatter = new CountFormatter("Series You Have Never Opened", "series", "series", "Have",
                target => $"Have {target:N0} series within reach that you have never opened. You will not get "
                          + "to them all. A library you could finish was never a library.", true),
            Thresholds = [100, 1000, 5000],
            KeyPrefix = "impermanence.feat.more-than-one-lifetime",
            DisplayOrderBase = 1240,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) =>
            {
                var userId = ctx.UserId;
                var snapshot = await ctx.ProgressAsync(ct);
                // Any series with a progress aggregate in the snapshot is treated as opened,
                // whether or not it was finished.
                var opened = snapshot.SeriesAggregates.Select(aggregate => aggregate.SeriesId).ToHashSet();
                // The count runs in the database over every series. A series counts when it is
                // absent from the opened set and some AppUserLibraries row links this user to its
                // library. Grants belonging to other users do not count.
                return await ctx.Kavita.Series.AsNoTracking()
                    .CountAsync(series => !opened.Contains(series.Id)
                                          && ctx.Kavita.AppUserLibraries.Any(grant => grant.LibraryId == series.LibraryId && grant.UserId == userId), ct);
            }
        }
    ];
}
