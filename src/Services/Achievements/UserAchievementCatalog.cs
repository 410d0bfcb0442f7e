/*
 * Builds the fixed list of personal achievement families that the user achievement engine
 * evaluates. Each entry pairs display text, thresholds and a key prefix with delegates that
 * compute the current metric from a MetricContext. Many entries also supply a timeline of dated
 * events or milestones. Most delegates await the shared progress snapshot from ctx.ProgressAsync
 * and reduce it with MetricKernels or LINQ. A few query Kavita's rating, annotation, bookmark and
 * progress tables directly through EF Core without tracking, and the taste families also need
 * MangaBaka facts and count only finished series. The static constructor assembles this list,
 * appends the families from the other feat catalogs, freezes the result into Families and then
 * builds Engine from it, so Engine always receives the combined list.
 */
using System.Globalization;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// The personal-achievement families Marginalia evaluates, in card order.
/// </summary>
public static partial class UserAchievementCatalog
{
    /// <summary>
    /// Combined list of families in insertion order: this class's own entries first, then each
    /// other catalog's entries in the order the static constructor appends them.
    /// </summary>
    public static readonly IReadOnlyList<AchievementFamily> Families;
    /// <summary>
    /// Built once from Families with the scope label "user". It is created after Families is
    /// assigned because it takes that list as its input.
    /// </summary>
    public static readonly AchievementEngine Engine;

    public const int DatingVersion = 1;

    // ---------------------------------------------------------------------------
    // Taste-family thresholds. Each names the behaviour it identifies
    // rather than a round number, so a reviewer can see at a glance which
    // ranges the family counts as "a high rating", "an obscure finish",
    // "a short run", and so on.
    // ---------------------------------------------------------------------------

    /// <summary>
    /// MangaBaka rating at or above which a finished series counts as
    /// "well regarded". 0..100 scale.
    /// </summary>
    private const int AcclaimedRating = 80;

    /// <summary>
    /// MangaBaka rating below which a finished series counts as "poorly
    /// rated".
    /// </summary>
    private const int TrashRating = 62;

    /// <summary>
    /// Global popularity rank at or better than which a series counts as
    /// "chart-topping" for the taste family.
    /// </summary>
    private const int ChartToppingRank = 1000;

    /// <summary>
    /// Global popularity rank within which a series without an anime counts
    /// as "snubbed".
    /// </summary>
    private const int SnubbedRank = 5000;

    /// <summary>
    /// Global popularity rank beyond which a series counts as obscure for
    /// the Deep Cuts and Cult Following feats.
    /// </summary>
    private const int ObscureRank = 20000;

    /// <summary>
    /// Global popularity rank within which a poorly rated finished series
    /// counts as a guilty pleasure: qualification demands BOTH a poor
    /// rating AND outsized popularity.
    /// </summary>
    private const int GuiltyPleasureRank = 500;

    /// <summary>
    /// Release year a series must begin publishing <em>before</em> for
    /// "Archivist" to count it.
    /// </summary>
    private const int VintageYear = 1990;
    /// <summary>
    /// Suffix for whole counts: only exactly 1 drops the "s", so 0 reads as "0 days", 1 as "1 day"
    /// and 5 as "5 days".
    /// </summary>
    private static string Plural(int value) => value == 1 ? string.Empty : "s";
    /// <summary>
    /// Overload for fractional hours, used by the Marathon Reader goal text; values from 2 upward
    /// take "s", values below 2 take none.
    /// </summary>
    private static string Plural(double hours) => hours < 2 ? string.Empty : "s";
    /// <summary>
    /// Rounds to two decimals and trims trailing zeros with the invariant culture, so the separator
    /// is always a dot: 2.0 gives "2", 2.456 gives "2.46" and 1.5 gives "1.5".
    /// </summary>
    private static string FormatHours(double hours) =>
        Math.Round(hours, 2).ToString("0.##", CultureInfo.InvariantCulture);

    // Narrow long sums to int without wrapping the way an unchecked cast would.
    private static int ClampToInt(long value) =>
        (int)Math.Clamp(value, 0L, int.MaxValue);

    /// <summary>
    /// Shared formatter for yes/no feats whose metric is 0 or 1. The first two delegates reduce any
    /// state to "Earned" or "Not yet": a value of 1 or more, or a current value at or above the
    /// target, counts as earned. The third ignores its argument and always returns the fixed goal
    /// sentence, and the last always returns "Earned". Each feat passes only its display name and
    /// goal wording.
    /// </summary>
    private static MetricFormatter FeatFormatter(string displayName, string goal) =>
        new DelegateFormatter(
            displayName,
            value => value >= 1 ? "Earned" : "Not yet",
            (current, target) => current >= target ? "Earned" : "Not yet",
            _ => goal,
            _ => "Earned");

    /// <summary>
    /// Publication span, in years, at which a finished series counts as
    /// long-running.
    /// </summary>
    private const int LongRunYears = 10;
    /// <summary>
    /// Number of obscure finished series that Deep Cuts needs. The metric compares the qualifying
    /// count to it with &gt;=, and the timeline passes it to MetricTimeline.Once as the required
    /// count, so both use the same bar.
    /// </summary>
    private const int DeepCutCount = 10;
    /// <summary>
    /// Same role for Cult Following: the count of finished series that have an anime yet rank
    /// beyond ObscureRank.
    /// </summary>
    private const int CultFollowingCount = 5;

    /// <summary>
    /// Minimum number of part-way series, and the share of them still
    /// publishing, for the perpetual-wait feat.
    /// </summary>
    private const int PerpetualWaitMinimum = 15;
    /// <summary>
    /// The share is tested by cross-multiplying integers rather than dividing, so no rounding is
    /// involved: with 16 qualifying series, 8 still publishing gives 800 &gt;= 800 and earns the
    /// feat, while 7 gives 700 and does not.
    /// </summary>
    private const int PerpetualWaitPercent = 50;
    /// <summary>
    /// Returns 1 only when the reader's latest local reading day is exactly yesterday in their own
    /// time zone, meaning they read yesterday and have not read yet today. If the latest day is
    /// today, or two or more days ago, the result is 0.
    /// </summary>
    private static async Task<int> GetTouchGrassDayAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // The empty check must come first, because indexing element 0 of an empty day list would
        // throw.
        if (snapshot.IsEmpty) return 0;
        var yesterday = KavitaTime.TodayIn(ctx.TimeZone).AddDays(-1);
        // LocalDaysDescending is newest first, so element 0 is the most recent local day with any
        // activity.
        return snapshot.LocalDaysDescending[0] == yesterday ? 1 : 0;
    }

    /// <summary>
    /// Longest single session in minutes, computed by MetricKernels from the local timestamps in
    /// ascending order. How sessions are split is decided inside that kernel, so the metric and the
    /// 120-minute threshold depend on it.
    /// </summary>
    private static async Task<int> GetMaxSessionMinutesAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        return MetricKernels.ComputeMaxSessionMinutes(snapshot.LocalTimestampsAscending);
    }

    private static async Task<IReadOnlyList<MetricMilestone>> GetMaxSessionMilestonesAsync(
        MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // MetricMilestone is built elsewhere in this class as (timestamp, value). Each session
        // tuple from SessionLengths therefore supplies its time as Item1 and its length as Item2,
        // one milestone per session in kernel order.
        return MetricKernels.SessionLengths(snapshot.TimestampsAscending)
            .Select(session => new MetricMilestone(session.Item1, session.Item2))
            .ToList();
    }

    /// <summary>
    /// Passes the newest-first local days together with today's date in the reader's zone, so the
    /// current streak is measured against the reader's own calendar day rather than a UTC day.
    /// </summary>
    private static async Task<int> GetReadingStreakDaysAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        return MetricKernels.ComputeCurrentStreakDays(
            snapshot.LocalDaysDescending, KavitaTime.TodayIn(ctx.TimeZone));
    }

    private static async Task<IReadOnlyList<MetricMilestone>> GetReadingStreakMilestonesAsync(
        MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        var byLocalDay = snapshot.FirstUtcByLocalDay;
        // LongestStreakMilestones yields (local day, streak length) pairs. Each day is mapped back
        // to the first UTC timestamp recorded on it, so milestones carry real instants. The
        // dictionary indexer throws for any day that is not a key, so every returned day must be a
        // day present in the snapshot.
        return MetricKernels.LongestStreakMilestones(snapshot.LocalDaysAscending)
            .Select(milestone => new MetricMilestone(byLocalDay[milestone.Item1], milestone.Item2))
            .ToList();
    }

    private static async Task<int> GetCompletedWeekendPairsAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Counts weekends on which the reader was active on both Saturday and Sunday, using local
        // days so that a late Sunday-night session in the reader's zone still lands on Sunday.
        return MetricKernels.ComputeCompletedWeekendPairs(snapshot.LocalDaysDescending);
    }

    private static async Task<IReadOnlyList<MetricEvent>> GetCompletedWeekendTimelineAsync(
        MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        var byLocalDay = snapshot.FirstUtcByLocalDay;
        // One event of weight 1 per completed weekend, dated at the first UTC activity on its
        // Sunday, the day that completes the pair. This keeps the timeline total equal to the
        // weekend count.
        return MetricKernels.CompletedWeekendSundays(snapshot.LocalDaysAscending)
            .Select(sunday => new MetricEvent(byLocalDay[sunday], 1))
            .ToList();
    }

    private static async Task<int> GetMonthsActiveAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Counts distinct (year, month) pairs among active local days. Three active days in one
        // month count once, and the same month in two different years counts twice.
        return snapshot.LocalDaysDescending.Select(day => (day.Year, day.Month)).Distinct().Count();
    }

    private static async Task<IReadOnlyList<MetricEvent>> GetMonthsActiveTimelineAsync(
        MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        var byLocalDay = snapshot.FirstUtcByLocalDay;
        // One event per active month, dated at the first UTC activity of the day MetricKernels
        // picks as that month's first active day. Summing these events reproduces the
        // months-active count.
        return MetricKernels.FirstDayPerActiveMonth(snapshot.LocalDaysAscending)
            .Select(day => new MetricEvent(byLocalDay[day], 1))
            .ToList();
    }

    // --------------------------------------------------------------------
    // Moment-of-day / calendar helpers — one-off "right place, right time"
    // feats, each a plain yes/no (1/0) that stays earned once recorded.
    // Early Bird / Night Owl windows are fixed (05:00-07:00 / 00:00-04:00)
    // in the reader's local time.
    // --------------------------------------------------------------------
    private static async Task<IReadOnlyList<MetricEvent>> GetDateMatchTimelineAsync(
        MetricContext ctx, CancellationToken ct, Func<DateOnly, bool> predicate)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Collects the snapshot's events on local days that match the predicate and lets
        // MetricTimeline.Once reduce them with a required count of 1. This is the timeline side of
        // GetDateMatchFeatAsync, so both must receive the same predicate.
        return MetricTimeline.Once(snapshot.DayEvents(predicate), 1);
    }

    private static async Task<IReadOnlyList<MetricEvent>> GetHourWindowTimelineAsync(
        MetricContext ctx, CancellationToken ct, Func<int, bool> hourPredicate)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Timeline side of GetHourWindowFeatAsync: hour-window events from the snapshot, reduced
        // by MetricTimeline.Once with a required count of 1. Keep the hour predicate identical to
        // the metric's.
        return MetricTimeline.Once(snapshot.HourWindowEvents(hourPredicate), 1);
    }

    private static async Task<IReadOnlyList<MetricEvent>> GetFreshMorningSessionTimelineAsync(
        MetricContext ctx, CancellationToken ct, Func<int, bool> startHourPredicate)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Yields a single event at the start MetricKernels reports, or an empty timeline when it
        // reports none. The `is { } start` pattern unwraps the nullable result without a second
        // call.
        return MetricKernels.FirstFreshSessionStartInWindow(snapshot.TimestampsAscending, startHourPredicate) is { } start
            ? new[] { new MetricEvent(start, 1) }
            : Array.Empty<MetricEvent>();
    }

    /// <summary>
    /// Generic timeline for day-based feats. locate receives the oldest-first local days and
    /// returns the day the feat was completed, or null. That day is then dated at its first UTC
    /// activity. The Year-Rounder, Perfect Month and Comeback Kid families each pass their own
    /// MetricKernels locator.
    /// </summary>
    private static async Task<IReadOnlyList<MetricEvent>> DayFeatTimelineAsync(
        MetricContext ctx, CancellationToken ct,
        Func<IReadOnlyList<DateOnly>, DateOnly?> locate)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // The indexer requires the located day to be a key of FirstUtcByLocalDay, which holds for
        // any day taken from LocalDaysAscending.
        return locate(snapshot.LocalDaysAscending) is { } day
            ? new[] { new MetricEvent(snapshot.FirstUtcByLocalDay[day], 1) }
            : Array.Empty<MetricEvent>();
    }

    /// <summary>
    /// Whole years since the first progress record, using the average Gregorian year of 365.2425
    /// days rather than calendar anniversaries: 800 days gives about 2.19, floored to 2. With no
    /// first record the result is 0.
    /// </summary>
    private static async Task<int> GetAnniversaryYearsAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        if (snapshot.FirstCreatedUtc is not { } firstActivityUtc) return 0;
        var days = (DateTime.UtcNow - firstActivityUtc).TotalDays;
        // Math.Max keeps a first timestamp later than now, which makes the day count negative,
        // from producing a negative year count.
        return Math.Max(0, (int)Math.Floor(days / 365.2425));
    }

    private static async Task<int> GetDateMatchFeatAsync(
        MetricContext ctx, CancellationToken ct, Func<DateOnly, bool> predicate)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Returns 1 if any active local day ever matched the predicate. Because the whole history
        // is scanned, a match from years ago still counts.
        return snapshot.LocalDaysDescending.Any(predicate) ? 1 : 0;
    }

    private static async Task<int> GetHourWindowFeatAsync(
        MetricContext ctx, CancellationToken ct, Func<int, bool> hourPredicate)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Checks the local hour of every timestamp, so a single progress update inside the window
        // is enough. Night Owl's predicate accepts hours 0 through 3, and Early Bird's accepts
        // hours 5 and 6.
        return snapshot.LocalTimestampsAscending.Any(timestamp => hourPredicate(timestamp.Hour)) ? 1 : 0;
    }

    private static async Task<int> GetFreshMorningSessionFeatAsync(
        MetricContext ctx, CancellationToken ct, Func<int, bool> startHourPredicate)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Hands the hour predicate to MetricKernels as a test on session starts, unlike
        // GetHourWindowFeatAsync, which applies it to every timestamp.
        return MetricKernels.HasFreshSessionStartInWindow(snapshot.LocalTimestampsAscending, startHourPredicate) ? 1 : 0;
    }

    private static async Task<int> GetCrossingMidnightFeatAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // A set gives constant-time lookups for the next-day check below.
        var days = snapshot.LocalDaysDescending.ToHashSet();
        // Looks for a December 31 whose next day, January 1 of the following year via AddDays(1),
        // is also active. A December 31 and a January 1 of the same year do not form a pair.
        return days.Any(day => day.Month == 12 && day.Day == 31 && days.Contains(day.AddDays(1))) ? 1 : 0;
    }

    private static async Task<IReadOnlyList<MetricEvent>> GetCrossingMidnightTimelineAsync(
        MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        var days = snapshot.LocalDaysAscending.ToHashSet();
        // FirstOrDefault returns the default DateOnly, whose year is 1, when nothing matches.
        var newYearsEve = snapshot.LocalDaysAscending.FirstOrDefault(day =>
            day.Month == 12 && day.Day == 31 && days.Contains(day.AddDays(1)));
        // The year test treats the default as "not found". Otherwise the event is dated on the
        // January 1 that completes the pair, matching the condition the count metric checks.
        return DayFeatTimeline(snapshot, newYearsEve.Year <= 1 ? (DateOnly?)null : newYearsEve.AddDays(1));
    }

    /// <summary>
    /// Maps an optional local day to one event at its first UTC activity. A null day, or a day that
    /// is not a key of FirstUtcByLocalDay, yields an empty timeline instead of throwing.
    /// </summary>
    private static IReadOnlyList<MetricEvent> DayFeatTimeline(UserProgressSnapshot snapshot, DateOnly? day) =>
        day is { } localDay && snapshot.FirstUtcByLocalDay.TryGetValue(localDay, out var firstUtc)
            ? new[] { new MetricEvent(firstUtc, 1) }
            : Array.Empty<MetricEvent>();

    private static async Task<int> GetSeasonsTurnedAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Number of seasonal turning points read on, as MetricKernels counts them from local days.
        // The family's thresholds run from 1 to 4 to match its text about four turning points.
        return MetricKernels.SeasonTurnCount(snapshot.LocalDaysDescending);
    }

    private static async Task<IReadOnlyList<MetricEvent>> GetSeasonsTurnedTimelineAsync(
        MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        var byLocalDay = snapshot.FirstUtcByLocalDay;
        // One event per turning point, dated at the first UTC activity of the local day
        // MetricKernels picks for it. The indexer requires that day to be a snapshot day.
        return MetricKernels.FirstDayPerSeasonTurn(snapshot.LocalDaysAscending)
            .Select(day => new MetricEvent(byLocalDay[day], 1))
            .ToList();
    }

    private static async Task<int> GetYearRounderFeatAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Yes/no from MetricKernels.IsYearRounder. The matching timeline locates the completing
        // day with FirstYearRounderCompletedOn, so the two kernels must agree on what counts as a
        // full year.
        return MetricKernels.IsYearRounder(snapshot.LocalDaysDescending) ? 1 : 0;
    }

    private static async Task<int> GetPerfectMonthFeatAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Yes/no from MetricKernels.HasPerfectMonth. The timeline uses
        // FirstPerfectMonthCompletedOn, so changes to one kernel need a matching change to the
        // other.
        return MetricKernels.HasPerfectMonth(snapshot.LocalDaysDescending) ? 1 : 0;
    }

    private static async Task<int> GetComebackKidFeatAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // 30 is the break length in days passed to the kernel. The Comeback Kid timeline passes
        // the same 30 to FirstComebackOn and the goal text says 30 days, so all three must change
        // together.
        return MetricKernels.HasComeback(snapshot.LocalDaysDescending, 30) ? 1 : 0;
    }

    /// <summary>
    /// Groups progress rows by the local calendar date of their last modification and returns the
    /// largest daily page sum. For example, rows of 400 and 700 pages on one day and 300 on another
    /// give 1100.
    /// </summary>
    private static async Task<int> GetMaxPagesInADayAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Required because Max over an empty grouping throws.
        if (snapshot.IsEmpty) return 0;
        // Pages are summed as long and then clamped, so a daily total beyond int.MaxValue is
        // capped instead of wrapping.
        return ClampToInt(snapshot.Rows
            .GroupBy(row => DateOnly.FromDateTime(row.LocalLastModified))
            .Max(day => day.Sum(row => (long)row.PagesRead)));
    }

    private static async Task<int> GetCompletedSeriesCountAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Completion is decided by AchievementMetrics.IsSeriesComplete against the snapshot's
        // series totals. The taste, collection and timeline code below reuses the same test so
        // that its counts agree with this one.
        return snapshot.SeriesAggregates.Count(aggregate =>
            AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals));
    }

    // --------------------------------------------------------------------
    // Taste family — counts/averages over genuinely finished series
    // only (see AchievementMetrics.IsSeriesComplete).
    // Ratings come from MangaBaka; unmatched series simply never qualify
    // for a rating-based feat rather than qualifying under a default.
    // --------------------------------------------------------------------

    /// <summary>
    /// Convenience wrapper — most taste-family feats below only need a
    /// count of completed series meeting some MangaBaka facts predicate,
    /// with no other behaviour to combine.
    /// </summary>
    private static async Task<int> CountFinishedWhereAsync(
        MetricContext ctx, Func<MangaBakaFacts, bool> predicate, CancellationToken ct)
    {
        if (ctx.MangaBakaFacts.Count == 0) return 0; // no AniList/MAL match at all — nothing to rate against
        // The facts check runs before the snapshot is awaited, so a reader with no matches never
        // waits on progress.
        var snapshot = await ctx.ProgressAsync(ct);
        // A series counts only if it is complete, has a MangaBaka entry and that entry passes the
        // predicate. A series without an entry is never counted, whatever the predicate is.
        return snapshot.SeriesAggregates.Count(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals)
                                                            && ctx.MangaBakaFacts.TryGetValue(aggregate.SeriesId, out var facts)
                                                            && predicate(facts));
    }

    /// <summary>
    /// Most series finished within a single local calendar year.
    /// </summary>
    private static async Task<int> GetBestYearSeriesFinishedAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Finished series are bucketed by the local year of their last modification, which serves
        // as the finish time. For example, two finishes in one year and three in the next give [2,
        // 3] and a result of 3.
        var eligibleByYear = snapshot.SeriesAggregates
            .Where(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals))
            .GroupBy(aggregate => KavitaTime.ToLocal(aggregate.LastModified, ctx.TimeZone).Year)
            .Select(year => year.Count())
            .ToList();
        // Max throws on an empty list, so a reader with no finished series gets 0.
        return eligibleByYear.Count == 0 ? 0 : eligibleByYear.Max();
    }

    private static async Task<IReadOnlyList<MetricMilestone>> GetBestYearMilestonesAsync(
        MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        var countsByYear = new Dictionary<int, int>();
        var milestones = new List<MetricMilestone>();
        // Finishes are replayed oldest first so the per-year counts below grow in time order.
        var eligible = snapshot.SeriesAggregates
            .Where(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals))
            .OrderBy(aggregate => aggregate.LastModified);
        // Each finish emits a milestone valued at its local year's running count so far. Finishes
        // in years A, A, B, A produce values 1, 2, 1 and 3, so the first milestone to reach a
        // threshold is the finish that reached it.
        foreach (var aggregate in eligible)
        {
            var year = KavitaTime.ToLocal(aggregate.LastModified, ctx.TimeZone).Year;
            countsByYear[year] = countsByYear.GetValueOrDefault(year) + 1;
            milestones.Add(new MetricMilestone(aggregate.LastModified, countsByYear[year]));
        }

        return milestones;
    }

    private static async Task<IReadOnlyList<MetricMilestone>> GetLargestSeriesMilestonesAsync(
        MetricContext ctx, CancellationToken ct)
    {
        // With no series facts at all, this returns before loading progress.
        if (ctx.SeriesFacts.Count == 0) return Array.Empty<MetricMilestone>();
        var snapshot = await ctx.ProgressAsync(ct);
        // Each finished series becomes a milestone at its finish time, valued at its known volume
        // count, or 0 when SeriesFacts has no entry for it. These are the same values
        // GetLargestFinishedSeriesVolumesAsync takes its maximum over.
        return snapshot.SeriesAggregates
            .Where(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals))
            .Select(aggregate => new MetricMilestone(aggregate.LastModified,
                ctx.SeriesFacts.TryGetValue(aggregate.SeriesId, out var facts) ? facts.VolumeCount : 0))
            .ToList();
    }

    private static async Task<IReadOnlyList<MetricMilestone>> GetMaxPagesInADayMilestonesAsync(
        MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // One milestone per local day: the day's clamped page sum, dated at the first UTC activity
        // on that day. This uses the same grouping as GetMaxPagesInADayAsync, and the indexer
        // requires each derived date to be a key of FirstUtcByLocalDay.
        return snapshot.Rows
            .GroupBy(row => DateOnly.FromDateTime(row.LocalLastModified))
            .Select(day => new MetricMilestone(
                snapshot.FirstUtcByLocalDay[day.Key], ClampToInt(day.Sum(row => (long)row.PagesRead))))
            .ToList();
    }

    private static async Task<IReadOnlyList<MetricMilestone>> GetAnniversaryMilestonesAsync(
        MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        if (snapshot.FirstCreatedUtc is not { } firstActivityUtc) return Array.Empty<MetricMilestone>();
        // The year count is computed the same way as GetAnniversaryYearsAsync, so the milestones
        // end at the current metric value.
        var years = (int)Math.Floor((DateTime.UtcNow - firstActivityUtc).TotalDays / 365.2425);
        // Enumerable.Range throws on a negative count, hence the Max. For 800 days this yields
        // years 1 and 2, each dated at first activity plus 365.2425 times the year number in days.
        return Enumerable.Range(1, Math.Max(0, years))
            .Select(year => new MetricMilestone(firstActivityUtc.AddDays(365.2425 * year), year))
            .ToList();
    }

    // --------------------------------------------------------------------
    // Timeline generators — each mirrors its count metric's "finished"
    // filter.
    // --------------------------------------------------------------------

    private static Task<IReadOnlyList<MetricEvent>> FinishedWhereTimelineAsync(
        MetricContext ctx, Func<MangaBakaFacts, bool> predicate, CancellationToken ct)
    {
        // The method is not async. With no MangaBaka facts it returns an already completed empty
        // timeline, and otherwise it forwards the task from FinishedSeriesEventsAsync.
        if (ctx.MangaBakaFacts.Count == 0)
            return Task.FromResult<IReadOnlyList<MetricEvent>>(Array.Empty<MetricEvent>());
        // The extra filter keeps only series that have a facts entry passing the predicate,
        // mirroring CountFinishedWhereAsync.
        return AchievementMetrics.FinishedSeriesEventsAsync(ctx, ct, aggregate =>
            ctx.MangaBakaFacts.TryGetValue(aggregate.SeriesId, out var facts) && predicate(facts));
    }

    private static async Task<IReadOnlyList<MetricEvent>> FinishedWhereFeatTimelineAsync(
        MetricContext ctx, Func<MangaBakaFacts, bool> predicate, int required, CancellationToken ct)
    {
        // Collects every qualifying finish event, then reduces them with MetricTimeline.Once using
        // the same required count that the feat's metric compares against.
        var events = await FinishedWhereTimelineAsync(ctx, predicate, ct);
        return MetricTimeline.Once(events, required);
    }

    private static async Task<int> GetWordsReadAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Sums each finished series' Words total as long and clamps the result, so a series that
        // is only partly read contributes nothing. The indexer requires a totals entry for every
        // series counted as finished.
        return ClampToInt(snapshot.SeriesAggregates
            .Where(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals))
            .Sum(aggregate => (long)snapshot.SeriesTotals[aggregate.SeriesId].Words));
    }

    private static async Task<int> GetNoRushFeatAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Yes if any finished series spans at least 365 days from its first progress creation to
        // its last modification. A series opened and then finished 400 days later qualifies.
        return snapshot.SeriesAggregates.Any(aggregate =>
            AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals)
            && (aggregate.LastModified - aggregate.FirstCreated).TotalDays >= 365)
            ? 1 : 0;
    }

    private static async Task<IReadOnlyList<MetricEvent>> GetNoRushTimelineAsync(
        MetricContext ctx, CancellationToken ct)
    {
        // Uses the same 365-day span as GetNoRushFeatAsync, so the two must change together.
        var events = await AchievementMetrics.FinishedSeriesEventsAsync(ctx, ct,
            aggregate => (aggregate.LastModified - aggregate.FirstCreated).TotalDays >= 365);
        return MetricTimeline.Once(events, 1);
    }

    private static async Task<IReadOnlyList<MetricEvent>> GetTrilogyTimelineAsync(
        MetricContext ctx, CancellationToken ct)
    {
        // Without series facts no series can be known to have three volumes, so this returns
        // early.
        if (ctx.SeriesFacts.Count == 0) return Array.Empty<MetricEvent>();
        // Matches GetTrilogyFeatAsync: a finished series whose known volume count is exactly 3.
        var events = await AchievementMetrics.FinishedSeriesEventsAsync(ctx, ct, aggregate =>
            ctx.SeriesFacts.TryGetValue(aggregate.SeriesId, out var facts) && facts.VolumeCount == 3);
        return MetricTimeline.Once(events, 1);
    }

    /// <summary>
    /// Yes if any series is currently partly read. That means it has a known positive page total,
    /// fewer pages read than that total, was first opened at least 365 days ago and was last
    /// touched within 45 days. Unlike the finished-series feats, this compares pages directly
    /// rather than calling IsSeriesComplete. For example, opened 400 days ago, last read 10 days
    /// ago, at 120 of 200 pages, gives 1.
    /// </summary>
    private static async Task<int> GetLongHaulFeatAsync(MetricContext ctx, CancellationToken ct)
    {
        var snapshot = await ctx.ProgressAsync(ct);
        // Read once so that both age checks measure against the same instant.
        var nowUtc = DateTime.UtcNow;
        return snapshot.SeriesAggregates.Any(aggregate =>
            snapshot.SeriesTotals.TryGetValue(aggregate.SeriesId, out var totals)
            && totals.Pages > 0
            && aggregate.PagesRead < totals.Pages
            && (nowUtc - aggregate.FirstCreated).TotalDays >= 365
            && (nowUtc - aggregate.LastModified).TotalDays <= 45)
            ? 1 : 0;
    }

    /// <returns>
    /// The number of volumes the user has completed.
    /// </returns>
    private static async Task<int> GetCompletedVolumesCountAsync(
        MetricContext ctx, CancellationToken ct)
    {
        // The volumes_completed timeline reuses the same id set, so the count and the events cover
        // the same volumes.
        return (await ctx.CompletedVolumeIdsAsync(ct)).Count;
    }

    /// <summary>
    /// Number of series whose first volume the user has completed.
    /// </summary>
    private static async Task<int> GetSeriesStartedCountAsync(MetricContext ctx, CancellationToken ct)
    {
        // Returns before any query when SeriesFacts is empty. The second check below skips loading
        // progress when no volume is completed.
        if (ctx.SeriesFacts.Count == 0) return 0;
        var completedVolumeIds = await ctx.CompletedVolumeIdsAsync(ct);
        if (completedVolumeIds.Count == 0) return 0;
        var snapshot = await ctx.ProgressAsync(ct);
        // A series counts when its facts name a first volume and that volume's id is in the
        // completed set. A FirstVolumeId of 0 is skipped.
        return snapshot.SeriesAggregates.Count(aggregate =>
            ctx.SeriesFacts.TryGetValue(aggregate.SeriesId, out var facts)
            && facts.FirstVolumeId != 0
            && completedVolumeIds.Contains(facts.FirstVolumeId));
    }

    /// <summary>
    /// Timeline generator for <see cref="GetSeriesStartedCountAsync"/>
    /// </summary>
    private static async Task<IReadOnlyList<MetricEvent>> GetSeriesStartedTimelineAsync(MetricContext ctx, CancellationToken ct)
    {
        // The same early exits as the count, returning an empty collection expression.
        if (ctx.SeriesFacts.Count == 0) return [];
        var completedVolumeIds = await ctx.CompletedVolumeIdsAsync(ct);
        if (completedVolumeIds.Count == 0) return [];
        var snapshot = await ctx.ProgressAsync(ct);
        // Applies the count's filter, then passes those first-volume ids to snapshot.VolumeEvents,
        // the same call the volumes_completed timeline uses. This keeps the events in step with
        // the count.
        return snapshot.VolumeEvents(snapshot.SeriesAggregates
            .Where(aggregate => ctx.SeriesFacts.TryGetValue(aggregate.SeriesId, out var facts)
                                && facts.FirstVolumeId != 0
                                && completedVolumeIds.Contains(facts.FirstVolumeId))
            .Select(aggregate => ctx.SeriesFacts[aggregate.SeriesId].FirstVolumeId));
    }

    /// <summary>
    /// Highest <see cref="SeriesFacts.VolumeCount"/> among the user's
    /// finished series so far — "longest single series you've ever
    /// completed".
    /// </summary>
    private static async Task<int> GetLargestFinishedSeriesVolumesAsync(MetricContext ctx, CancellationToken ct)
    {
        if (ctx.SeriesFacts.Count == 0) return 0;
        var snapshot = await ctx.ProgressAsync(ct);
        // Series without a facts entry contribute 0 to the candidates.
        var volumeCounts = snapshot.SeriesAggregates
            .Where(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals))
            .Select(aggregate => ctx.SeriesFacts.TryGetValue(aggregate.SeriesId, out var facts) ? facts.VolumeCount : 0)
            .ToList();
        // With no finished series the list is empty, and 0 is returned because Max would throw.
        return volumeCounts.Count == 0 ? 0 : volumeCounts.Max();
    }

    /// <summary>
    /// One-shot feat: a finished series with exactly three known volumes.
    /// The threshold is read off the series' own volume count, so it needs
    /// no curated trilogy list.
    /// </summary>
    private static async Task<int> GetTrilogyFeatAsync(MetricContext ctx, CancellationToken ct)
    {
        if (ctx.SeriesFacts.Count == 0) return 0;
        var snapshot = await ctx.ProgressAsync(ct);
        // Reads the volume count from the series' own facts. The trilogy timeline applies the
        // identical condition.
        return snapshot.SeriesAggregates.Any(aggregate =>
            AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals)
            && ctx.SeriesFacts.TryGetValue(aggregate.SeriesId, out var facts)
            && facts.VolumeCount == 3) ? 1 : 0;
    }

    /// <summary>
    /// One-shot share feat: earned when at least
    /// <paramref name="requiredPercent"/> percent of the user's matched
    /// finished series meet <paramref name="predicate"/>, once at least
    /// <see cref="TasteRatioMinimum"/> series are finished.
    /// </summary>
    private static async Task<int> FinishedShareFeatAsync(
        MetricContext ctx, Func<MangaBakaFacts, bool> predicate, int requiredPercent, CancellationToken ct)
    {
        if (ctx.MangaBakaFacts.Count == 0) return 0; // no AniList/MAL match at all — nothing to rate against
        var snapshot = await ctx.ProgressAsync(ct);
        // Keeps only finished series that have a MangaBaka entry. The null-then-filter-then-!
        // chain narrows the element type so the list holds non-null facts.
        var finished = snapshot.SeriesAggregates
            .Where(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals))
            .Select(aggregate => ctx.MangaBakaFacts.TryGetValue(aggregate.SeriesId, out var facts) ? facts : null)
            .Where(facts => facts != null)
            .Select(facts => facts!)
            .ToList();
        if (finished.Count < TasteRatioMinimum) return 0; // not enough finished series for this to be signal rather than noise

        // Integer cross-multiplication avoids floating-point division. With 20 finished at 40%, 8
        // matches give 800 >= 800 and earn the feat, while 7 give 700 and do not.
        var matchCount = finished.Count(predicate);
        return matchCount * 100 >= finished.Count * requiredPercent ? 1 : 0;
    }

    /// <summary>
    /// Distinct publication decades Time Capsule requires. The metric and the timeline both use it.
    /// </summary>
    private const int TimeCapsuleDecades = 5;
    /// <summary>
    /// Minimum number of finished, MangaBaka-matched series before a share feat can be earned. It
    /// also appears in the Adaptation Magnet and Closer goal texts.
    /// </summary>
    private const int TasteRatioMinimum = 20;
    /// <summary>
    /// Share of finished series with an anime that Adaptation Magnet needs.
    /// </summary>
    private const int AdaptationMagnetPercent = 40;
    /// <summary>
    /// Share of finished series already completed in publication that Closer needs.
    /// </summary>
    private const int CloserPercent = 80;

    private static async Task<int> GetTimeCapsuleFeatAsync(MetricContext ctx, CancellationToken ct)
    {
        if (ctx.MangaBakaFacts.Count == 0) return 0;
        var snapshot = await ctx.ProgressAsync(ct);
        // Collects the start year of each finished, matched series and turns it into a decade.
        var decades = snapshot.SeriesAggregates
            .Where(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals))
            .Select(aggregate => ctx.MangaBakaFacts.TryGetValue(aggregate.SeriesId, out var facts) ? facts.PublishedStartYear : null)
            .Where(year => year > 0)
            .Select(year => year!.Value / 10)
            .Distinct()
            .Count();
        // Compared with >=, so five or more distinct decades earn the feat.
        return decades >= TimeCapsuleDecades ? 1 : 0;
    }

    private static async Task<IReadOnlyList<MetricEvent>> GetTimeCapsuleTimelineAsync(
        MetricContext ctx, CancellationToken ct)
    {
        if (ctx.MangaBakaFacts.Count == 0) return Array.Empty<MetricEvent>();
        var snapshot = await ctx.ProgressAsync(ct);
        // Feeds (finish time, decade) pairs to MetricTimeline.OnceDistinct with the required
        // decade count. It applies the same finished, matched and positive-year filter as the
        // metric so that both agree.
        return MetricTimeline.OnceDistinct(snapshot.SeriesAggregates
            .Where(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals))
            .Select(aggregate => (aggregate.LastModified,
                Year: ctx.MangaBakaFacts.TryGetValue(aggregate.SeriesId, out var facts) ? facts.PublishedStartYear : null))
            .Where(entry => entry.Year > 0)
            .Select(entry => (entry.LastModified, entry.Year!.Value / 10)), TimeCapsuleDecades);
    }

    private static async Task<int> GetPerpetualWaitFeatAsync(MetricContext ctx, CancellationToken ct)
    {
        if (ctx.MangaBakaFacts.Count == 0) return 0;
        var snapshot = await ctx.ProgressAsync(ct);
        // Looks only at series that are not yet complete and have a MangaBaka entry with a known
        // status. Series with a null status are left out of both sides of the share.
        var inProgress = snapshot.SeriesAggregates
            .Where(aggregate => !AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals))
            .Select(aggregate => ctx.MangaBakaFacts.TryGetValue(aggregate.SeriesId, out var facts) ? facts : null)
            .Where(facts => facts?.Status != null)
            .Select(facts => facts!)
            .ToList();
        // At least PerpetualWaitMinimum such series are required, so a reader with few open series
        // cannot earn it.
        if (inProgress.Count < PerpetualWaitMinimum) return 0;

        // A series counts as waiting when its status is in SeriesStatus.StillPublishing or
        // HasStatus reports hiatus.
        var stillPublishing = inProgress.Count(facts =>
            SeriesStatus.StillPublishing.Contains(facts.Status) || facts.HasStatus("hiatus"));
        // With exactly 15 series, 8 waiting gives 800 >= 750 and earns the feat, while 7 gives 700
        // and does not.
        return stillPublishing * 100 >= inProgress.Count * PerpetualWaitPercent ? 1 : 0;
    }

    /// <summary>
    /// Runs once, before Families or Engine is first read. Builds this class's entries in a local
    /// list, appends the other catalogs, then publishes the final array and the engine in that
    /// order.
    /// </summary>
    static UserAchievementCatalog()
    {
        // Every entry here sets ComputeMetric. Dated history comes from ComputeTimeline (events
        // with an amount) or ComputeMilestones (timestamps with a value), and several feats set
        // neither. Thresholds are listed in ascending order. DisplayOrderBase does not follow list
        // order: completionist at 105 appears after touch_grass at 600.
        var families = new List<AchievementFamily>
        {
            new AchievementFamily
            {
                // Books Read counts every series aggregate in the snapshot, finished or not, and
                // its timeline uses the snapshot's series start events. It therefore measures
                // series the reader has progress in, not series completed.
                CategoryKey = "books_read",
                Section = UserAchievementSections.Milestones,
                DisplayName = "Books Read",
                Emoji = "📚",
                MetricType = "books_read",
                Formatter = new CountFormatter("Books Read", "book", "books", "Read", null, false),
                Thresholds = [1, 5, 10, 25, 50, 100, 250, 500, 1000, 2500, 5000],
                KeyPrefix = "reading.books.read",
                DisplayOrderBase = 100,
                ComputeMetric = async (ctx, ct) => (await ctx.ProgressAsync(ct)).SeriesAggregates.Count,
                ComputeTimeline = async (ctx, ct) => (await ctx.ProgressAsync(ct)).SeriesStartEvents(),
            },
            new AchievementFamily
            {
                CategoryKey = "series_rated",
                Section = UserAchievementSections.Curation,
                DisplayName = "Series Rated",
                Emoji = "⭐",
                MetricType = "series_rated",
                Formatter = new CountFormatter("Series Rated", "series", "series", "Rate", null, false),
                Thresholds = [1, 5, 10, 25, 50, 100, 250, 500],
                KeyPrefix = "reading.ratings.series",
                DisplayOrderBase = 125,
                ComputeMetric = (ctx, ct) => ctx.Kavita.AppUserRatings.AsNoTracking()
                    .Where(rating => rating.AppUserId == ctx.UserId && rating.HasBeenRated)
                    .Select(rating => rating.SeriesId)
                    .Distinct()
                    .CountAsync(ct),
                ComputeTimeline = async (ctx, ct) =>
                {
                    // Filtering and projection run in the database, and only grouping happens in
                    // memory.
                    var ratings = await ctx.Kavita.AppUserRatings.AsNoTracking()
                        .Where(rating => rating.AppUserId == ctx.UserId && rating.HasBeenRated)
                        .Select(rating => new { rating.SeriesId, rating.CreatedUtc })
                        .ToListAsync(ct);
                    // Each rated series counts once, at its earliest rating creation time
                    // normalised with KavitaTime.AsUtc. This matches the distinct SeriesId count
                    // of the metric.
                    return ratings
                        .GroupBy(rating => rating.SeriesId)
                        .Select(series => new MetricEvent(KavitaTime.AsUtc(series.Min(rating => rating.CreatedUtc)), 1))
                        .ToList();
                },
            },
            new AchievementFamily
            {
                CategoryKey = "reviewer",
                Section = UserAchievementSections.Curation,
                DisplayName = "Reviewer",
                Emoji = "📝",
                MetricType = "series_reviewed",
                Formatter = new CountFormatter("Series Reviewed", "review", "reviews", "Write",
                    target => $"Write reviews for {target} series.", false),
                Thresholds = [1, 5, 10, 25, 50, 100, 250, 500],
                KeyPrefix = "reading.reviews.series",
                DisplayOrderBase = 130,
                ComputeMetric = (ctx, ct) => ctx.Kavita.AppUserRatings.AsNoTracking()
                    .Where(rating => rating.AppUserId == ctx.UserId && rating.HasBeenRated
                                     && rating.Review != null && rating.Review != string.Empty)
                    .Select(rating => rating.SeriesId)
                    .Distinct()
                    .CountAsync(ct),
                ComputeTimeline = async (ctx, ct) =>
                {
                    // A review needs HasBeenRated plus Review text that is neither null nor empty,
                    // the same condition as the count above.
                    var reviews = await ctx.Kavita.AppUserRatings.AsNoTracking()
                        .Where(rating => rating.AppUserId == ctx.UserId && rating.HasBeenRated
                                         && rating.Review != null && rating.Review != string.Empty)
                        .Select(rating => new { rating.SeriesId, rating.LastModifiedUtc })
                        .ToListAsync(ct);
                    // Each reviewed series is dated at its earliest LastModifiedUtc rather than
                    // its creation time, giving one event per series to match the distinct count.
                    return reviews
                        .GroupBy(rating => rating.SeriesId)
                        .Select(series => new MetricEvent(KavitaTime.AsUtc(series.Min(rating => rating.LastModifiedUtc)), 1))
                        .ToList();
                },
            },
            new AchievementFamily
            {
                CategoryKey = "annotation_addict",
                Section = UserAchievementSections.Curation,
                DisplayName = "Annotation Addict",
                Emoji = "🖍\uFE0F",
                MetricType = "annotations_created",
                Formatter = new CountFormatter("Annotations Created (Highlights)", "highlight", "highlights", "Highlight",
                    target => $"Highlight {target} passage{Plural(target)}.", false),
                Thresholds = [1, 5, 10, 25, 50, 150, 300, 500],
                KeyPrefix = "reading.annotations.created",
                DisplayOrderBase = 150,
                ComputeMetric = (ctx, ct) => ctx.Kavita.AppUserAnnotations.AsNoTracking()
                    .Where(annotation => annotation.AppUserId == ctx.UserId)
                    .CountAsync(ct),
                ComputeTimeline = async (ctx, ct) =>
                {
                    // Only creation times are fetched, since each annotation counts once.
                    var created = await ctx.Kavita.AppUserAnnotations.AsNoTracking()
                        .Where(annotation => annotation.AppUserId == ctx.UserId)
                        .Select(annotation => annotation.CreatedUtc)
                        .ToListAsync(ct);
                    // One event of weight 1 per annotation, so the timeline total equals the
                    // unfiltered count.
                    return created.Select(createdUtc => new MetricEvent(KavitaTime.AsUtc(createdUtc), 1)).ToList();
                },
            },
            new AchievementFamily
            {
                CategoryKey = "bookmark_collector",
                Section = UserAchievementSections.Curation,
                DisplayName = "Bookmark Collector",
                Emoji = "🔖",
                MetricType = "bookmarks_created",
                Formatter = new CountFormatter("Bookmarks Created", "bookmark", "bookmarks", "Save", null, false),
                Thresholds = [1, 5, 10, 25, 50, 150, 300, 500],
                KeyPrefix = "reading.bookmarks.created",
                DisplayOrderBase = 175,
                ComputeMetric = (ctx, ct) => ctx.Kavita.AppUserBookmarks.AsNoTracking()
                    .Where(bookmark => bookmark.AppUserId == ctx.UserId)
                    .CountAsync(ct),
                ComputeTimeline = async (ctx, ct) =>
                {
                    // Only creation times are fetched, since each bookmark counts once.
                    var created = await ctx.Kavita.AppUserBookmarks.AsNoTracking()
                        .Where(bookmark => bookmark.AppUserId == ctx.UserId)
                        .Select(bookmark => bookmark.CreatedUtc)
                        .ToListAsync(ct);
                    // One event of weight 1 per bookmark, matching the count query's filter.
                    return created.Select(createdUtc => new MetricEvent(KavitaTime.AsUtc(createdUtc), 1)).ToList();
                },
            },
            new AchievementFamily
            {
                CategoryKey = "pages_read",
                Section = UserAchievementSections.Milestones,
                DisplayName = "Pages Read",
                Emoji = "📄",
                MetricType = "pages_read",
                Formatter = new CountFormatter("Pages Read", "page", "pages", "Read", null, true),
                Thresholds = [100, 500, 1000, 2500, 5000, 10000, 25000, 50000, 100000, 250000, 500000],
                KeyPrefix = "reading.pages.read",
                DisplayOrderBase = 200,
                ComputeMetric = async (ctx, ct) => ClampToInt((await ctx.ProgressAsync(ct)).TotalPagesRead),
                ComputeTimeline = async (ctx, ct) =>
                {
                    // Uses the same shared snapshot as the metric, so no extra query is made.
                    var snapshot = await ctx.ProgressAsync(ct);
                    // Each progress row contributes its PagesRead as the event amount at its
                    // last-modified time, so the timeline is weighted by pages rather than by
                    // rows.
                    return snapshot.Rows.Select(row => new MetricEvent(row.LastModifiedUtc, row.PagesRead)).ToList();
                },
            },
            new AchievementFamily
            {
                CategoryKey = "reading_streak_days",
                Section = UserAchievementSections.Dedication,
                DisplayName = "Reading Streak",
                Emoji = "🔥",
                MetricType = "reading_streak_days",
                Formatter = new CountFormatter("Reading Streak (Days)", "day", "days", "Read",
                    target => $"Read on {target} consecutive day{Plural(target)}.", false),
                Thresholds = [2, 4, 7, 12, 18, 24, 31, 60, 90, 120, 180, 240, 300, 365],
                KeyPrefix = "reading.streak.days",
                DisplayOrderBase = 300,
                ComputeMetric = GetReadingStreakDaysAsync,
                ComputeMilestones = GetReadingStreakMilestonesAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "weekend_warrior",
                Section = UserAchievementSections.Dedication,
                DisplayName = "Weekend Warrior",
                Emoji = "🛡\uFE0F",
                MetricType = "weekend_pairs_completed",
                Formatter = new CountFormatter("Weekend Warrior (Completed Weekends)", "weekend", "weekends", "Read",
                    target => $"Read on both Saturday and Sunday for {target} weekend{Plural(target)}.", false),
                Thresholds = [.. Enumerable.Range(1, 52)],
                KeyPrefix = "reading.weekend.pairs",
                DisplayOrderBase = 400,
                ComputeMetric = GetCompletedWeekendPairsAsync,
                ComputeTimeline = GetCompletedWeekendTimelineAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "marathon_reader",
                Section = UserAchievementSections.Dedication,
                DisplayName = "Marathon Reader",
                Emoji = "🏃",
                MetricType = "max_session_minutes",
                Formatter = new MinutesAsHoursFormatter("Longest Session (Hours)",
                    hours => $"Read for {FormatHours(hours)} hour{Plural(hours)} in a single session.", " (single session)"),
                Thresholds = [120],
                KeyPrefix = "reading.session.marathon",
                DisplayOrderBase = 500,
                ComputeMetric = GetMaxSessionMinutesAsync,
                ComputeMilestones = GetMaxSessionMilestonesAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "marathon_month",
                Section = UserAchievementSections.Dedication,
                DisplayName = "Marathon Month",
                Emoji = "🗓\uFE0F",
                MetricType = "pages_read_monthly",
                Formatter = new CountFormatter("Pages This Month", "page", "pages", "Read",
                    target => "Read " + target.ToString("N0", CultureInfo.InvariantCulture) + " pages in a single calendar month.", true),
                Thresholds = [6000],
                KeyPrefix = "reading.monthly.marathon",
                DisplayOrderBase = 550,
                IsRepeatableMonthly = true,
                ComputeMetric = async (ctx, ct) =>
                {
                    // This metric has no timeline. IsRepeatableMonthly marks it as a monthly
                    // challenge measured fresh each month.
                    var snapshot = await ctx.ProgressAsync(ct);
                    // Start of the current month and start of the next one, as UTC instants
                    // computed for the reader's time zone.
                    var (monthStartUtc, nextMonthStartUtc) = KavitaTime.CurrentMonthBoundsUtc(ctx.TimeZone);
                    // The filter is half-open, so a row exactly at the next month's start falls
                    // outside. Pages are attributed to the month of a row's latest update and
                    // summed as long before clamping.
                    return ClampToInt(snapshot.Rows
                        .Where(row => row.LastModifiedUtc >= monthStartUtc && row.LastModifiedUtc < nextMonthStartUtc)
                        .Sum(row => (long)row.PagesRead));
                },
            },
            new AchievementFamily
            {
                CategoryKey = "touch_grass",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Touch Grass",
                Emoji = "🌱",
                MetricType = "touch_grass_day",
                Formatter = new DelegateFormatter("Touch Grass (Missed Return Day)",
                    value => $"{value} day",
                    (current, target) => $"{current} / {target} day",
                    _ => "didn’t open the app for a day 🌱",
                    target => $"{target} day"),
                Thresholds = [1],
                KeyPrefix = "reading.touch.grass",
                DisplayOrderBase = 600,
                IsFeatOfStrength = true,
                ComputeMetric = GetTouchGrassDayAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "completionist",
                Section = UserAchievementSections.Collection,
                DisplayName = "Completionist",
                Emoji = "✅",
                MetricType = "completed_series",
                Formatter = new CountFormatter("Series Completed", "series", "series", "Finish",
                    target => $"Finish {target} series from start to finish.", false),
                Thresholds = [1, 5, 10, 25, 50, 100, 250, 500],
                KeyPrefix = "reading.completed.series",
                DisplayOrderBase = 105,
                ComputeMetric = GetCompletedSeriesCountAsync,
                ComputeTimeline = (ctx, ct) => AchievementMetrics.FinishedSeriesEventsAsync(ctx, ct, null),
            },
            new AchievementFamily
            {
                CategoryKey = "volumes_completed",
                Section = UserAchievementSections.Milestones,
                DisplayName = "Volumes Completed",
                Emoji = "📕",
                MetricType = "completed_volumes",
                Formatter = new CountFormatter("Volumes Completed", "volume", "volumes", "Finish", null, false),
                Thresholds = [1, 5, 10, 25, 50, 100, 250, 500, 1000],
                KeyPrefix = "reading.completed.volumes",
                DisplayOrderBase = 115,
                ComputeMetric = GetCompletedVolumesCountAsync,
                ComputeTimeline = async (ctx, ct) =>
                {
                    // Both are awaited from the same context, and VolumeEvents receives the exact
                    // ids the count metric counts.
                    var snapshot = await ctx.ProgressAsync(ct);
                    var completedVolumeIds = await ctx.CompletedVolumeIdsAsync(ct);
                    // One event per completed volume id, so the timeline total matches
                    // GetCompletedVolumesCountAsync.
                    return snapshot.VolumeEvents(completedVolumeIds);
                },
            },
            new AchievementFamily
            {
                CategoryKey = "chapters_read",
                Section = UserAchievementSections.Milestones,
                DisplayName = "Chapters Read",
                Emoji = "📑",
                MetricType = "chapters_read",
                Formatter = new CountFormatter("Chapters Read", "chapter", "chapters", "Read", null, true),
                Thresholds = [10, 50, 100, 250, 500, 1000, 2500, 5000, 10000, 25000],
                KeyPrefix = "reading.chapters.read",
                DisplayOrderBase = 120,
                ComputeMetric = async (ctx, ct) =>
                {
                    // Uses rows from the shared snapshot, with no database query.
                    var snapshot = await ctx.ProgressAsync(ct);
                    // A chapter counts once if any of its rows has pages read. Rows with zero
                    // pages are ignored, so merely opening a chapter does not count.
                    return snapshot.Rows.Where(row => row.PagesRead > 0).Select(row => row.ChapterId).Distinct().Count();
                },
                ComputeTimeline = async (ctx, ct) =>
                {
                    var snapshot = await ctx.ProgressAsync(ct);
                    // Uses the same filter as the count, with one event per chapter at the
                    // earliest last-modified time among its qualifying rows.
                    return snapshot.Rows
                        .Where(row => row.PagesRead > 0)
                        .GroupBy(row => row.ChapterId)
                        .Select(chapter => new MetricEvent(chapter.Min(row => row.LastModifiedUtc), 1))
                        .ToList();
                },
            },
            new AchievementFamily
            {
                CategoryKey = "words_read",
                Section = UserAchievementSections.Milestones,
                DisplayName = "Words Read",
                Emoji = "📖",
                MetricType = "words_read",
                Formatter = new CountFormatter("Words Read", "word", "words", "Read", null, true),
                Thresholds = [100000, 500000, 1000000, 5000000, 10000000, 25000000, 50000000, 100000000],
                KeyPrefix = "reading.words.read",
                DisplayOrderBase = 210,
                ComputeMetric = GetWordsReadAsync,
                ComputeTimeline = async (ctx, ct) =>
                {
                    // Mirrors GetWordsReadAsync exactly.
                    var snapshot = await ctx.ProgressAsync(ct);
                    // Uses the same completion filter, and each event is weighted by the series'
                    // Words total, so the summed amounts equal the metric before clamping.
                    return snapshot.SeriesFinishEvents(
                        aggregate => AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals),
                        aggregate => snapshot.SeriesTotals[aggregate.SeriesId].Words);
                },
            },
            new AchievementFamily
            {
                CategoryKey = "months_active",
                Section = UserAchievementSections.Dedication,
                DisplayName = "Months Active",
                Emoji = "🌍",
                MetricType = "months_active",
                Formatter = new CountFormatter("Months Active", "month", "months", "Read in",
                    target => $"Read in {target} different calendar month{Plural(target)}.", false),
                Thresholds = [1, 3, 6, 12, 18, 24, 36, 48, 60],
                KeyPrefix = "reading.months.active",
                DisplayOrderBase = 250,
                ComputeMetric = GetMonthsActiveAsync,
                ComputeTimeline = GetMonthsActiveTimelineAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "library_explorer",
                Section = UserAchievementSections.Collection,
                DisplayName = "Library Explorer",
                Emoji = "🗺\uFE0F",
                MetricType = "libraries_explored",
                Formatter = new CountFormatter("Libraries Explored", "library", "libraries", "Read from",
                    target => $"Read from {target} different librar{(target == 1 ? "y" : "ies")}.", false),
                Thresholds = [2, 3, 5, 8, 12],
                KeyPrefix = "reading.libraries.explored",
                DisplayOrderBase = 260,
                ComputeMetric = (ctx, ct) => ctx.Kavita.AppUserProgresses.AsNoTracking()
                    .Where(progress => progress.AppUserId == ctx.UserId)
                    .Join(ctx.Kavita.Series.AsNoTracking(),
                        progress => progress.SeriesId,
                        series => series.Id,
                        (progress, series) => series.LibraryId)
                    .Distinct()
                    .CountAsync(ct),
                ComputeTimeline = async (ctx, ct) =>
                {
                    // Joins progress to series to find each row's library. Only LibraryId and the
                    // progress creation time are fetched.
                    var rows = await ctx.Kavita.AppUserProgresses.AsNoTracking()
                        .Where(progress => progress.AppUserId == ctx.UserId)
                        .Join(ctx.Kavita.Series.AsNoTracking(),
                            progress => progress.SeriesId,
                            series => series.Id,
                            (progress, series) => new { series.LibraryId, progress.CreatedUtc })
                        .ToListAsync(ct);
                    // One event per library, at the earliest progress CreatedUtc seen there,
                    // matching the database-side distinct library count.
                    return rows
                        .GroupBy(row => row.LibraryId)
                        .Select(library => new MetricEvent(KavitaTime.AsUtc(library.Min(row => row.CreatedUtc)), 1))
                        .ToList();
                },
            },
            new AchievementFamily
            {
                CategoryKey = "series_starter",
                Section = UserAchievementSections.Collection,
                DisplayName = "Series Starter",
                Emoji = "🌱",
                MetricType = "first_volumes_finished",
                Formatter = new CountFormatter("First Volumes Finished", "series", "series", "Finish",
                    target => $"Finish the first volume of {target} different series.", false),
                Thresholds = [3, 5, 10, 25, 50, 100],
                KeyPrefix = "reading.series.starter",
                DisplayOrderBase = 900,
                ComputeMetric = GetSeriesStartedCountAsync,
                ComputeTimeline = GetSeriesStartedTimelineAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "shelf_breaker",
                Section = UserAchievementSections.Collection,
                DisplayName = "Shelf Breaker",
                Emoji = "🧱",
                MetricType = "largest_series_volumes",
                Formatter = new CountFormatter("Longest Series Finished (Volumes)", "volume", "volumes", "Finish",
                    target => $"Finish a series {target} volumes long or longer.", false),
                Thresholds = [3, 5, 10, 20, 50, 100],
                KeyPrefix = "reading.shelf.breaker",
                DisplayOrderBase = 910,
                ComputeMetric = GetLargestFinishedSeriesVolumesAsync,
                ComputeMilestones = GetLargestSeriesMilestonesAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "banner_year",
                Section = UserAchievementSections.Dedication,
                DisplayName = "Banner Year",
                Emoji = "🗓\uFE0F",
                MetricType = "best_year_series_finished",
                Formatter = new CountFormatter("Series Finished In One Year", "series", "series", "Finish",
                    target => $"Finish {target} series inside a single calendar year.", false),
                Thresholds = [3, 5, 10, 25, 50, 100],
                KeyPrefix = "reading.banner.year",
                DisplayOrderBase = 920,
                ComputeMetric = GetBestYearSeriesFinishedAsync,
                ComputeMilestones = GetBestYearMilestonesAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "anniversary",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Anniversary",
                Emoji = "🎂",
                MetricType = "anniversary_years",
                Formatter = new CountFormatter("Years Reading", "year", "years", "Spend",
                    target => $"Spend {target} year{Plural(target)} as a reader here.", false),
                Thresholds = [1, 2, 3, 5, 10],
                KeyPrefix = "reading.anniversary.years",
                DisplayOrderBase = 700,
                IsFeatOfStrength = true,
                ComputeMetric = GetAnniversaryYearsAsync,
                ComputeMilestones = GetAnniversaryMilestonesAsync,
                DatingPrecision = EarnedAtPrecision.Inferred,
            },
            new AchievementFamily
            {
                CategoryKey = "seasons_turned",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Turning of the Seasons",
                Emoji = "🍂",
                MetricType = "seasons_turned",
                Formatter = new CountFormatter("Seasons Turned", "season", "seasons", "Read on",
                    target => $"Read on {target} of the four seasonal turning points (solstices & equinoxes).", false),
                Thresholds = [1, 2, 3, 4],
                KeyPrefix = "reading.seasons.turned",
                DisplayOrderBase = 710,
                IsFeatOfStrength = true,
                ComputeMetric = GetSeasonsTurnedAsync,
                ComputeTimeline = GetSeasonsTurnedTimelineAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "leap_day",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Leap Day",
                Emoji = "🐸",
                MetricType = "leap_day",
                Formatter = FeatFormatter("Leap Day Reader", "Read on February 29th — comes around once every four years."),
                Thresholds = [1],
                KeyPrefix = "reading.leap.day",
                DisplayOrderBase = 720,
                IsFeatOfStrength = true,
                ComputeMetric = (ctx, ct) => GetDateMatchFeatAsync(ctx, ct, date => date.Month == 2 && date.Day == 29),
                ComputeTimeline = (ctx, ct) => GetDateMatchTimelineAsync(ctx, ct, date => date.Month == 2 && date.Day == 29),
            },
            new AchievementFamily
            {
                CategoryKey = "friday_thirteenth",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Friday the 13th",
                Emoji = "🐈\u200D⬛",
                MetricType = "friday_thirteenth",
                Formatter = FeatFormatter("Friday the 13th", "Read on a Friday that falls on the 13th."),
                Thresholds = [1],
                KeyPrefix = "reading.friday.thirteenth",
                DisplayOrderBase = 725,
                IsFeatOfStrength = true,
                ComputeMetric = (ctx, ct) => GetDateMatchFeatAsync(ctx, ct,
                    date => date.Day == 13 && date.DayOfWeek == DayOfWeek.Friday),
                ComputeTimeline = (ctx, ct) => GetDateMatchTimelineAsync(ctx, ct,
                    date => date.Day == 13 && date.DayOfWeek == DayOfWeek.Friday),
            },
            new AchievementFamily
            {
                CategoryKey = "first_page_year",
                Section = UserAchievementSections.Moments,
                DisplayName = "First Page of the Year",
                Emoji = "🎆",
                MetricType = "first_page_year",
                Formatter = FeatFormatter("First Page of the Year", "Open a book on January 1st."),
                Thresholds = [1],
                KeyPrefix = "reading.first.page.year",
                DisplayOrderBase = 730,
                IsHidden = true,
                ComputeMetric = (ctx, ct) => GetDateMatchFeatAsync(ctx, ct, date => date.Month == 1 && date.Day == 1),
                ComputeTimeline = (ctx, ct) => GetDateMatchTimelineAsync(ctx, ct, date => date.Month == 1 && date.Day == 1),
            },
            new AchievementFamily
            {
                CategoryKey = "crossing_midnight",
                Section = UserAchievementSections.Moments,
                DisplayName = "Crossing Midnight",
                Emoji = "🕛",
                MetricType = "crossing_midnight",
                Formatter = FeatFormatter("Crossing Midnight", "Read on both December 31st and the January 1st that follows it."),
                Thresholds = [1],
                KeyPrefix = "reading.crossing.midnight",
                DisplayOrderBase = 735,
                IsHidden = true,
                ComputeMetric = GetCrossingMidnightFeatAsync,
                ComputeTimeline = GetCrossingMidnightTimelineAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "night_owl",
                Section = UserAchievementSections.Moments,
                DisplayName = "Night Owl",
                Emoji = "🦉",
                MetricType = "night_owl",
                Formatter = FeatFormatter("Night Owl", "Read in the small hours of the night (midnight to 4am)."),
                Thresholds = [1],
                KeyPrefix = "reading.night.owl",
                DisplayOrderBase = 740,
                IsHidden = true,
                ComputeMetric = (ctx, ct) => GetHourWindowFeatAsync(ctx, ct, hour => hour >= 0 && hour < 4),
                ComputeTimeline = (ctx, ct) => GetHourWindowTimelineAsync(ctx, ct, hour => hour >= 0 && hour < 4),
            },
            new AchievementFamily
            {
                CategoryKey = "early_bird",
                Section = UserAchievementSections.Moments,
                DisplayName = "Early Bird",
                Emoji = "🐦",
                MetricType = "early_bird",
                Formatter = FeatFormatter("Early Bird", "Read in the early morning (5am to 7am)."),
                Thresholds = [1],
                KeyPrefix = "reading.early.bird",
                DisplayOrderBase = 745,
                IsHidden = true,
                ComputeMetric = (ctx, ct) => GetHourWindowFeatAsync(ctx, ct, hour => hour >= 5 && hour < 7),
                ComputeTimeline = (ctx, ct) => GetHourWindowTimelineAsync(ctx, ct, hour => hour >= 5 && hour < 7),
            },
            new AchievementFamily
            {
                CategoryKey = "time_to_make_the_donuts",
                Section = UserAchievementSections.Moments,
                DisplayName = "Time to Make the Donuts",
                Emoji = "🍩",
                MetricType = "time_to_make_the_donuts",
                Formatter = FeatFormatter("Time to Make the Donuts", "Read in the super early morning (3am to 5am)."),
                Thresholds = [1],
                KeyPrefix = "reading.time.to.make.the_donuts",
                DisplayOrderBase = 748,
                IsHidden = true,
                ComputeMetric = (ctx, ct) => GetFreshMorningSessionFeatAsync(ctx, ct, hour => hour >= 3 && hour < 5),
                ComputeTimeline = (ctx, ct) => GetFreshMorningSessionTimelineAsync(ctx, ct, hour => hour >= 3 && hour < 5),
            },
            new AchievementFamily
            {
                CategoryKey = "year_rounder",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Year-Rounder",
                Emoji = "🌻",
                MetricType = "year_rounder",
                Formatter = FeatFormatter("Year-Rounder", "Read at least once in all twelve months of a single calendar year."),
                Thresholds = [1],
                KeyPrefix = "reading.year.rounder",
                DisplayOrderBase = 750,
                IsFeatOfStrength = true,
                ComputeMetric = GetYearRounderFeatAsync,
                ComputeTimeline = (ctx, ct) => DayFeatTimelineAsync(ctx, ct, MetricKernels.FirstYearRounderCompletedOn),
            },
            new AchievementFamily
            {
                CategoryKey = "perfect_month",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Perfect Month",
                Emoji = "📅",
                MetricType = "perfect_month",
                Formatter = FeatFormatter("Perfect Month", "Read on every single day of a calendar month."),
                Thresholds = [1],
                KeyPrefix = "reading.perfect.month",
                DisplayOrderBase = 755,
                IsFeatOfStrength = true,
                ComputeMetric = GetPerfectMonthFeatAsync,
                ComputeTimeline = (ctx, ct) => DayFeatTimelineAsync(ctx, ct, MetricKernels.FirstPerfectMonthCompletedOn),
            },
            new AchievementFamily
            {
                CategoryKey = "lazy_sunday",
                Section = UserAchievementSections.Moments,
                DisplayName = "Lazy Sunday",
                Emoji = "🛋\uFE0F",
                MetricType = "lazy_sunday",
                Formatter = FeatFormatter("Lazy Sunday", "Spend some of a Sunday reading. No rush."),
                Thresholds = [1],
                KeyPrefix = "reading.lazy.sunday",
                DisplayOrderBase = 760,
                IsHidden = true,
                ComputeMetric = (ctx, ct) => GetDateMatchFeatAsync(ctx, ct, date => date.DayOfWeek == DayOfWeek.Sunday),
                ComputeTimeline = (ctx, ct) => GetDateMatchTimelineAsync(ctx, ct, date => date.DayOfWeek == DayOfWeek.Sunday),
            },
            new AchievementFamily
            {
                CategoryKey = "no_rush",
                Section = UserAchievementSections.Moments,
                DisplayName = "No Rush",
                Emoji = "🐢",
                MetricType = "no_rush",
                Formatter = FeatFormatter("No Rush", "Finish a series you first opened more than a year earlier. Slow and steady."),
                Thresholds = [1],
                KeyPrefix = "reading.no.rush",
                DisplayOrderBase = 765,
                IsHidden = true,
                ComputeMetric = GetNoRushFeatAsync,
                ComputeTimeline = GetNoRushTimelineAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "long_haul",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Long Haul",
                Emoji = "🌙",
                MetricType = "long_haul",
                Formatter = FeatFormatter("Long Haul", "Still reading a series you first opened over a year ago — and not done yet."),
                Thresholds = [1],
                KeyPrefix = "reading.long.haul",
                DisplayOrderBase = 770,
                IsFeatOfStrength = true,
                ComputeMetric = GetLongHaulFeatAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "comeback_kid",
                Section = UserAchievementSections.Moments,
                DisplayName = "Comeback Kid",
                Emoji = "🔄",
                MetricType = "comeback_kid",
                Formatter = FeatFormatter("Comeback Kid", "Come back and read again after a break of more than 30 days."),
                Thresholds = [1],
                KeyPrefix = "reading.comeback.kid",
                DisplayOrderBase = 775,
                IsHidden = true,
                ComputeMetric = GetComebackKidFeatAsync,
                ComputeTimeline = (ctx, ct) => DayFeatTimelineAsync(ctx, ct, days => MetricKernels.FirstComebackOn(days, 30)),
            },
            new AchievementFamily
            {
                CategoryKey = "speed_demon",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Speed Demon",
                Emoji = "⚡",
                MetricType = "speed_demon_pages",
                Formatter = new CountFormatter("Pages In A Day", "page", "pages", "Read",
                    target => "Read " + target.ToString("N0", CultureInfo.InvariantCulture) + " pages in a single day.", true),
                Thresholds = [1000],
                KeyPrefix = "reading.speed.demon",
                DisplayOrderBase = 780,
                IsFeatOfStrength = true,
                ComputeMetric = GetMaxPagesInADayAsync,
                ComputeMilestones = GetMaxPagesInADayMilestonesAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "trilogy",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Completionist Junior",
                Emoji = "📗",
                MetricType = "trilogy_finished",
                Formatter = FeatFormatter("Completionist Junior", "Finished a trilogy — all three volumes, start to end."),
                Thresholds = [1],
                KeyPrefix = "reading.trilogy.finished",
                DisplayOrderBase = 785,
                IsFeatOfStrength = true,
                ComputeMetric = GetTrilogyFeatAsync,
                ComputeTimeline = GetTrilogyTimelineAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "acclaimed_series",
                Section = UserAchievementSections.Taste,
                DisplayName = "Good Taste",
                Emoji = "🌟",
                MetricType = "acclaimed_series_finished",
                Formatter = new CountFormatter("Highly Rated Series Finished", "series", "series", "Finish",
                    target => $"Finish {target} series rated {AcclaimedRating} or higher on MangaBaka.", false),
                Thresholds = [1, 5, 10, 25, 50],
                KeyPrefix = "taste.acclaimed.series",
                DisplayOrderBase = 800,
                ComputeMetric = (ctx, ct) => CountFinishedWhereAsync(ctx, facts => facts.Rating >= AcclaimedRating, ct),
                ComputeTimeline = (ctx, ct) => FinishedWhereTimelineAsync(ctx, facts => facts.Rating >= AcclaimedRating, ct),
            },
            new AchievementFamily
            {
                CategoryKey = "chart_toppers",
                Section = UserAchievementSections.Taste,
                DisplayName = "Top of the Charts",
                Emoji = "📈",
                MetricType = "chart_topping_series_finished",
                Formatter = new CountFormatter("Chart-Topping Series Finished", "series", "series", "Finish",
                    target => $"Finish {target} series ranked in MangaBaka's global top {ChartToppingRank:N0}.", false),
                Thresholds = [1, 5, 10, 25, 50],
                KeyPrefix = "taste.chart.toppers",
                DisplayOrderBase = 810,
                ComputeMetric = (ctx, ct) => CountFinishedWhereAsync(ctx, facts => facts.IsRankedWithin(ChartToppingRank), ct),
                ComputeTimeline = (ctx, ct) => FinishedWhereTimelineAsync(ctx, facts => facts.IsRankedWithin(ChartToppingRank), ct),
            },
            new AchievementFamily
            {
                CategoryKey = "chart_bottoms",
                Section = UserAchievementSections.Taste,
                DisplayName = "Bottom of the Charts",
                Emoji = "🗑\uFE0F",
                MetricType = "poorly_rated_series_finished",
                Formatter = new CountFormatter("Poorly Rated Series Finished", "series", "series", "Finish",
                    target => $"Finish {target} series rated below {TrashRating} on MangaBaka. Someone has to.", false),
                Thresholds = [1, 5, 10, 25],
                KeyPrefix = "taste.chart.bottoms",
                DisplayOrderBase = 820,
                ComputeMetric = (ctx, ct) => CountFinishedWhereAsync(ctx, facts => facts.Rating is > 0 and < TrashRating, ct),
                ComputeTimeline = (ctx, ct) => FinishedWhereTimelineAsync(ctx, facts => facts.Rating is > 0 and < TrashRating, ct),
            },
            new AchievementFamily
            {
                CategoryKey = "snubbed_series",
                Section = UserAchievementSections.Taste,
                DisplayName = "Snubbed",
                Emoji = "🎬",
                MetricType = "snubbed_series_finished",
                Formatter = new CountFormatter("Popular, Never Adapted", "series", "series", "Finish",
                    target => $"Finish {target} series in the global top {SnubbedRank:N0} that still have no anime.", false),
                Thresholds = [1, 5, 10, 25],
                KeyPrefix = "taste.snubbed",
                DisplayOrderBase = 830,
                ComputeMetric = (ctx, ct) => CountFinishedWhereAsync(ctx,
                    facts => !facts.HasAnime && facts.IsRankedWithin(SnubbedRank), ct),
                ComputeTimeline = (ctx, ct) => FinishedWhereTimelineAsync(ctx,
                    facts => !facts.HasAnime && facts.IsRankedWithin(SnubbedRank), ct),
            },
            new AchievementFamily
            {
                CategoryKey = "manga_purist",
                Section = UserAchievementSections.Taste,
                DisplayName = "Purist",
                Emoji = "📕",
                MetricType = "unadapted_series_finished",
                Formatter = new CountFormatter("Never-Adapted Series Finished", "series", "series", "Finish",
                    target => $"Finish {target:N0} series that were never made into an anime.", true),
                Thresholds = [100, 250, 500],
                KeyPrefix = "taste.purist",
                DisplayOrderBase = 840,
                ComputeMetric = (ctx, ct) => CountFinishedWhereAsync(ctx, facts => !facts.HasAnime, ct),
                ComputeTimeline = (ctx, ct) => FinishedWhereTimelineAsync(ctx, facts => !facts.HasAnime, ct),
            },
            new AchievementFamily
            {
                CategoryKey = "archivist",
                Section = UserAchievementSections.Taste,
                DisplayName = "Archivist",
                Emoji = "🏺",
                MetricType = "vintage_series_finished",
                Formatter = new CountFormatter("Pre-1990 Series Finished", "series", "series", "Finish",
                    target => $"Finish {target} series that began publishing before {VintageYear}.", false),
                Thresholds = [1, 5, 10, 25],
                KeyPrefix = "taste.archivist",
                DisplayOrderBase = 850,
                ComputeMetric = (ctx, ct) => CountFinishedWhereAsync(ctx,
                    facts => facts.PublishedStartYear is > 0 and < VintageYear, ct),
                ComputeTimeline = (ctx, ct) => FinishedWhereTimelineAsync(ctx,
                    facts => facts.PublishedStartYear is > 0 and < VintageYear, ct),
            },
            new AchievementFamily
            {
                CategoryKey = "short_runs",
                Section = UserAchievementSections.Taste,
                DisplayName = "One and Done",
                Emoji = "⚡",
                MetricType = "short_run_series_finished",
                Formatter = new CountFormatter("Short-Run Series Finished", "series", "series", "Finish",
                    target => $"Finish {target} series whose entire publication ran under a year.", false),
                Thresholds = [25, 50, 100],
                KeyPrefix = "taste.short.runs",
                DisplayOrderBase = 860,
                ComputeMetric = (ctx, ct) => CountFinishedWhereAsync(ctx, facts => facts.PublicationSpanYears == 0, ct),
                ComputeTimeline = (ctx, ct) => FinishedWhereTimelineAsync(ctx, facts => facts.PublicationSpanYears == 0, ct),
            },
            new AchievementFamily
            {
                CategoryKey = "long_running_series",
                Section = UserAchievementSections.Taste,
                DisplayName = "Decades in Print",
                Emoji = "⏳",
                MetricType = "long_running_series_finished",
                Formatter = new CountFormatter("Long-Running Series Finished", "series", "series", "Finish",
                    target => $"Finish {target} series that were in print for {LongRunYears}+ years.", false),
                Thresholds = [1, 3, 5],
                KeyPrefix = "taste.long.running",
                DisplayOrderBase = 870,
                ComputeMetric = (ctx, ct) => CountFinishedWhereAsync(ctx, facts => facts.PublicationSpanYears >= LongRunYears, ct),
                ComputeTimeline = (ctx, ct) => FinishedWhereTimelineAsync(ctx, facts => facts.PublicationSpanYears >= LongRunYears, ct),
            },
            new AchievementFamily
            {
                CategoryKey = "deep_cuts",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Deep Cuts",
                Emoji = "🕳\uFE0F",
                MetricType = "feat_deep_cuts",
                Formatter = FeatFormatter("Deep Cuts",
                    $"Finish {DeepCutCount} series that almost nobody else is reading — ranked outside " +
                    $"MangaBaka's top {ObscureRank:N0}, or unranked entirely."),
                Thresholds = [1],
                KeyPrefix = "taste.feat.deep-cuts",
                DisplayOrderBase = 940,
                IsFeatOfStrength = true,
                ComputeMetric = async (ctx, ct) => await CountFinishedWhereAsync(ctx,
                    facts => !facts.PopularityRank.HasValue || facts.IsRankedBeyond(ObscureRank), ct) >= DeepCutCount ? 1 : 0,
                ComputeTimeline = (ctx, ct) => FinishedWhereFeatTimelineAsync(ctx,
                    facts => !facts.PopularityRank.HasValue || facts.IsRankedBeyond(ObscureRank), DeepCutCount, ct),
            },
            new AchievementFamily
            {
                CategoryKey = "guilty_pleasure",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Guilty Pleasure",
                Emoji = "🙈",
                MetricType = "feat_guilty_pleasure",
                Formatter = FeatFormatter("Guilty Pleasure",
                    $"Finish a series rated below {TrashRating} that is somehow still in the global " +
                    $"top {GuiltyPleasureRank}. Bad, and everybody read it anyway."),
                Thresholds = [1],
                KeyPrefix = "taste.feat.guilty-pleasure",
                DisplayOrderBase = 945,
                IsFeatOfStrength = true,
                ComputeMetric = async (ctx, ct) => await CountFinishedWhereAsync(ctx,
                    facts => facts.Rating is > 0 and < TrashRating && facts.IsRankedWithin(GuiltyPleasureRank), ct) >= 1 ? 1 : 0,
                ComputeTimeline = (ctx, ct) => FinishedWhereFeatTimelineAsync(ctx,
                    facts => facts.Rating is > 0 and < TrashRating && facts.IsRankedWithin(GuiltyPleasureRank), 1, ct),
            },
            new AchievementFamily
            {
                CategoryKey = "cult_following",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Cult Following",
                Emoji = "🔦",
                MetricType = "feat_cult_following",
                Formatter = FeatFormatter("Cult Following",
                    $"Finish {CultFollowingCount} series that got an anime despite sitting outside the " +
                    $"global top {ObscureRank:N0}."),
                Thresholds = [1],
                KeyPrefix = "taste.feat.cult-following",
                DisplayOrderBase = 950,
                IsFeatOfStrength = true,
                ComputeMetric = async (ctx, ct) => await CountFinishedWhereAsync(ctx,
                    facts => facts.HasAnime && facts.IsRankedBeyond(ObscureRank), ct) >= CultFollowingCount ? 1 : 0,
                ComputeTimeline = (ctx, ct) => FinishedWhereFeatTimelineAsync(ctx,
                    facts => facts.HasAnime && facts.IsRankedBeyond(ObscureRank), CultFollowingCount, ct),
            },
            new AchievementFamily
            {
                CategoryKey = "adaptation_magnet",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Adaptation Magnet",
                Emoji = "🍿",
                MetricType = "feat_adaptation_magnet",
                Formatter = FeatFormatter("Adaptation Magnet",
                    $"Have {AdaptationMagnetPercent}% or more of your finished series be ones that got an " +
                    $"anime (at least {TasteRatioMinimum} finished)."),
                Thresholds = [1],
                KeyPrefix = "taste.feat.adaptation-magnet",
                DisplayOrderBase = 955,
                IsFeatOfStrength = true,
                ComputeMetric = (ctx, ct) => FinishedShareFeatAsync(ctx, facts => facts.HasAnime, AdaptationMagnetPercent, ct),
            },
            new AchievementFamily
            {
                CategoryKey = "time_capsule",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Time Capsule",
                Emoji = "🗿",
                MetricType = "feat_time_capsule",
                Formatter = FeatFormatter("Time Capsule",
                    $"Finish a series from {TimeCapsuleDecades} different decades of publishing history."),
                Thresholds = [1],
                KeyPrefix = "taste.feat.time-capsule",
                DisplayOrderBase = 960,
                IsFeatOfStrength = true,
                ComputeMetric = GetTimeCapsuleFeatAsync,
                ComputeTimeline = GetTimeCapsuleTimelineAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "closer",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Closer",
                Emoji = "✅",
                MetricType = "feat_closer",
                Formatter = FeatFormatter("Closer",
                    $"Have {CloserPercent}% or more of your finished series be ones that had already " +
                    $"finished publishing (at least {TasteRatioMinimum} finished). You wait for the whole thing."),
                Thresholds = [1],
                KeyPrefix = "taste.feat.closer",
                DisplayOrderBase = 965,
                IsFeatOfStrength = true,
                ComputeMetric = (ctx, ct) => FinishedShareFeatAsync(ctx, facts => facts.HasStatus("completed"), CloserPercent, ct),
            },
            new AchievementFamily
            {
                CategoryKey = "perpetual_wait",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Perpetual Wait",
                Emoji = "⏰",
                MetricType = "feat_perpetual_wait",
                Formatter = FeatFormatter("Perpetual Wait",
                    $"Have {PerpetualWaitPercent}% or more of the series you are part-way through still " +
                    $"be unfinished works (at least {PerpetualWaitMinimum} of them). You live in the gap " +
                    "between chapters."),
                Thresholds = [1],
                KeyPrefix = "taste.feat.perpetual-wait",
                DisplayOrderBase = 970,
                IsFeatOfStrength = true,
                ComputeMetric = GetPerpetualWaitFeatAsync,
            },
            new AchievementFamily
            {
                CategoryKey = "left_hanging",
                Section = UserAchievementSections.Feats,
                GroupName = "Reading feats",
                DisplayName = "Left Hanging",
                Emoji = "🪝",
                MetricType = "feat_left_hanging",
                Formatter = FeatFormatter("Left Hanging",
                    "Be part-way through a series when it stops publishing — cancelled outright, or put on indefinite hiatus. Nothing you can do about it."),
                Thresholds = [1],
                KeyPrefix = "taste.feat.left-hanging",
                DisplayOrderBase = 975,
                IsFeatOfStrength = true,
                ComputeMetric = (ctx, ct) => GetLeftHangingFeatAsync(ctx, ct),
            },
        };

        // The other catalogs' families are appended after this class's own, in this order. Nothing
        // here removes duplicates, so each catalog must supply distinct families.
        families.AddRange(MangaSeriesFeats.Families);
        families.AddRange(SeriesCollectionFeats.Families);
        families.AddRange(GenreThemes.Families);
        families.AddRange(TitleKeywordFeats.Families);
        families.AddRange(SeasonalGenreFeats.Families);
        families.AddRange(SolitudeFeats.Families);
        families.AddRange(ImpermanenceFeats.Families);

        // The collection expression copies the local list into the static collection, so Families
        // is no longer tied to the local list.
        Families = [.. families];
        // Constructed last, so the engine receives the complete final Families rather than a
        // partial list.
        Engine = new AchievementEngine(Families, "user");
    }
}
