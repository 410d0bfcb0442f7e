using System;
using System.Collections.Generic;
using System.Linq;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Pure derivations consumed by the timeline providers — no I/O, so every
/// rule can be pinned without the database or the catalog.
/// </summary>
public static class MetricKernels
{
    /// <summary>
    /// Consecutive active days ending today OR yesterday — both count as
    /// "still on." Anything older breaks the streak.
    /// </summary>
    public static int ComputeCurrentStreakDays(IReadOnlyList<DateOnly> activeDaysDescending, DateOnly todayLocal)
    {
        if (activeDaysDescending.Count == 0)
            return 0;

        // The most recent active day must be today or yesterday to still be
        // "on" a streak — otherwise the streak already broke.
        if (activeDaysDescending[0] < todayLocal.AddDays(-1))
            return 0;

        int count = 1;

        for (int index = 1; index < activeDaysDescending.Count; index++)
        {
            // Repeated entries for the same day are skipped, so duplicates neither break nor
            // lengthen the streak. With today the 10th, days 10, 9, 9, 8, 6 give 3.
            if (activeDaysDescending[index] == activeDaysDescending[index - 1])
                continue;

            // Count only when the next most-recent active day sits exactly
            // one day before the last one — the streak holds.
            if (activeDaysDescending[index - 1].AddDays(-1) != activeDaysDescending[index])
                break;

            count += 1;
        }

        return count;
    }

    /// <summary>
    /// Each new longest streak as it is reached: the day and the streak
    /// length, ordered by time.
    /// </summary>
    public static IReadOnlyList<(DateOnly At, int Streak)> LongestStreakMilestones(IReadOnlyList<DateOnly> activeDaysAscending)
    {
        var milestones = new List<(DateOnly At, int Streak)>();
        int maxStreak = 0;
        int runningStreak = 0;

        for (int index = 0; index < activeDaysAscending.Count; index++)
        {
            // A run grows only when the previous day is exactly one day earlier. Any other step
            // restarts it at 1.
            runningStreak = index > 0 && activeDaysAscending[index - 1].AddDays(1) == activeDaysAscending[index]
                ? runningStreak + 1
                : 1;

            // Only a strictly longer run is recorded, so a run that ties the record adds nothing.
            // Days 1, 2, 3, 5, 6, 7, 8 yield (1,1), (2,2), (3,3), (8,4).
            if (runningStreak <= maxStreak)
                continue;

            maxStreak = runningStreak;
            milestones.Add((activeDaysAscending[index], runningStreak));
        }

        return milestones;
    }

    /// <summary>A gap between events longer than 45 minutes ends a session.</summary>
    public static readonly TimeSpan SessionGapThreshold = TimeSpan.FromMinutes(45);

    /// <summary>A gap of at least three hours before an event starts a fresh session.</summary>
    public static readonly TimeSpan WakeGapThreshold = TimeSpan.FromHours(3);

    /// <summary>
    /// A session's length, in minutes: first to last event in each
    /// session, paired with the EndAt of the session's last event.
    /// </summary>
    public static IReadOnlyList<(DateTime EndAt, int Minutes)> SessionLengths(IReadOnlyList<(DateTime Timestamp, DateTime EndAt)> timestampsAscending)
    {
        if (timestampsAscending.Count == 0)
            return Array.Empty<(DateTime EndAt, int Minutes)>();

        var sessions = new List<(DateTime EndAt, int Minutes)>();
        (DateTime Timestamp, DateTime EndAt) current = timestampsAscending[0];
        (DateTime Timestamp, DateTime EndAt) previous = timestampsAscending[0];

        // The loop runs one past the end so the last open session is flushed on that final pass.
        for (int index = 1; index <= timestampsAscending.Count; index++)
        {
            // The gap test reads Timestamp only and is strict: events exactly 45 minutes apart
            // stay in one session.
            bool isSessionEnd = index == timestampsAscending.Count
                || (timestampsAscending[index].Timestamp - previous.Timestamp) > SessionGapThreshold;

            if (isSessionEnd)
            {
                // Length is whole minutes, floored, from first to last Timestamp, so a lone event
                // scores 0. Events at 10:00, 10:30 and 11:20 give (EndAt of 10:30, 30) and (EndAt
                // of 11:20, 0).
                sessions.Add((previous.EndAt, Math.Max(0, (int)Math.Floor((previous.Timestamp - current.Timestamp).TotalMinutes))));

                // The event that broke the gap opens the next session.
                if (index < timestampsAscending.Count)
                    current = timestampsAscending[index];
            }

            if (index < timestampsAscending.Count)
                previous = timestampsAscending[index];
        }

        return sessions;
    }

    /// <summary>
    /// The number of weekends with both Saturday and Sunday active.
    /// </summary>
    public static int ComputeCompletedWeekendPairs(IEnumerable<DateOnly> activeDays)
        => CompletedWeekendSundays(activeDays).Count;

    /// <summary>
    /// The longest session in minutes: first to last event across an
    /// unbroken run of events.
    /// </summary>
    public static int ComputeMaxSessionMinutes(IReadOnlyList<DateTime> timestampsAscending)
    {
        var sessions = SessionLengths(Paired(timestampsAscending));
        // No timestamps means no sessions, reported as 0.
        return sessions.Count == 0 ? 0 : sessions.Max(session => session.Minutes);
    }

    /// <summary>Each timestamp paired with itself as its end.</summary>
    private static IReadOnlyList<(DateTime Timestamp, DateTime EndAt)> Paired(IReadOnlyList<DateTime> timestamps)
        => timestamps.Select(timestamp => (Timestamp: timestamp, EndAt: timestamp)).ToList();

    /// <summary>
    /// Every Sunday closing a full active Saturday–Sunday pair, in order.
    /// </summary>
    public static IReadOnlyList<DateOnly> CompletedWeekendSundays(IEnumerable<DateOnly> activeDays)
    {
        // The set drops repeated days, so each Sunday is listed once.
        HashSet<DateOnly> days = activeDays.ToHashSet();
        return days
            .Where(day => day.DayOfWeek == DayOfWeek.Sunday && days.Contains(day.AddDays(-1)))
            .OrderBy(day => day)
            .ToList();
    }

    /// <summary>
    /// The earliest active day inside each season-turn window, in order.
    /// </summary>
    public static IReadOnlyList<DateOnly> FirstDayPerSeasonTurn(IEnumerable<DateOnly> activeDays)
    {
        // Days outside every window get a null index and are dropped.
        IEnumerable<(DateOnly Day, int? Index)> seasonIndexed = activeDays.Select(day => (day, SeasonTurnIndex(day)));

        return seasonIndexed
            .Where(entry => entry.Index.HasValue)
            .GroupBy(entry => entry.Index!.Value)
            .Select(group => group.Min(entry => entry.Day))
            .OrderBy(day => day)
            .ToList();
    }

    /// <summary>The first active day of each active month, in order.</summary>
    public static IReadOnlyList<DateOnly> FirstDayPerActiveMonth(IEnumerable<DateOnly> activeDays)
        => activeDays
            .GroupBy(day => (day.Year, day.Month))
            .Select(month => month.Min())
            .OrderBy(day => day)
            .ToList();

    /// <summary>The first month with every day active, as its last active day.</summary>
    public static DateOnly? FirstPerfectMonthCompletedOn(IEnumerable<DateOnly> activeDays)
        => activeDays
            .GroupBy(day => (day.Year, day.Month))
            .Where(month => month.Select(day => day.Day).Distinct().Count() == DateTime.DaysInMonth(month.Key.Year, month.Key.Month))
            .OrderBy(month => month.Key.Year)
            .ThenBy(month => month.Key.Month)
            .Select(month => (DateOnly?)month.Max())
            .FirstOrDefault();

    /// <summary>The first year with every month active, as the day the twelfth month was reached.</summary>
    public static DateOnly? FirstYearRounderCompletedOn(IEnumerable<DateOnly> activeDays)
    {
        foreach (var yearGroup in activeDays.GroupBy(day => day.Year).OrderBy(group => group.Key))
        {
            HashSet<int> months = new();
            foreach (DateOnly day in yearGroup.OrderBy(day => day))
            {
                // Only a month's first active day can raise the count. Days run in date order, so
                // the twelfth new month is always December, and the result is the first active
                // December day of the earliest full year.
                if (!months.Add(day.Month))
                    continue;

                if (months.Count == 12)
                    return day;
            }
        }

        return null;
    }

    /// <summary>
    /// The first day back after a break of more than <paramref name="breakDays"/>
    /// days (30 by default). At least one active day must come before the break.
    /// </summary>
    public static DateOnly? FirstComebackOn(IEnumerable<DateOnly> activeDays, int breakDays = 30)
    {
        var days = activeDays.OrderBy(date => date).ToList();

        for (int index = 1; index < days.Count; index++)
        {
            // The gap is strict, in whole days. At the default of 30, Jan 1 then Feb 1 (31 days)
            // is a comeback, but Jan 1 then Jan 31 (30 days) is not. Repeated days give 0 and
            // never count.
            if (days[index].DayNumber - days[index - 1].DayNumber > breakDays)
                return days[index];
        }

        return null;
    }

    /// <summary>
    /// The first fresh session start (the first event, or one 3+ hours after
    /// the previous event) whose hour matches the predicate, returned as
    /// that event's end.
    /// </summary>
    public static DateTime? FirstFreshSessionStartInWindow(IReadOnlyList<(DateTime Timestamp, DateTime EndAt)> timestampsAscending, Func<int, bool> startHourPredicate)
    {
        for (int index = 0; index < timestampsAscending.Count; index++)
        {
            // Unlike the session gap, this one is inclusive: an event exactly three hours after
            // the previous one starts fresh. The hour is read from Timestamp as given.
            bool isFreshSession = index == 0 || timestampsAscending[index].Timestamp - timestampsAscending[index - 1].Timestamp >= WakeGapThreshold;
            if (isFreshSession && startHourPredicate(timestampsAscending[index].Timestamp.Hour))
                return timestampsAscending[index].EndAt;
        }

        return null;
    }

    /// <summary>Whether any fresh session starts in the hour window.</summary>
    public static bool HasFreshSessionStartInWindow(IReadOnlyList<DateTime> timestampsAscending, Func<int, bool> startHourPredicate)
        => FirstFreshSessionStartInWindow(Paired(timestampsAscending), startHourPredicate) is not null;

    /// <summary>Whether some year has every month active.</summary>
    public static bool IsYearRounder(IEnumerable<DateOnly> activeDays)
        => FirstYearRounderCompletedOn(activeDays) is not null;

    /// <summary>Whether some month has every day active.</summary>
    public static bool HasPerfectMonth(IEnumerable<DateOnly> activeDays)
        => FirstPerfectMonthCompletedOn(activeDays) is not null;

    /// <summary>Whether the reader came back after a break of more than <paramref name="breakDays"/> days.</summary>
    public static bool HasComeback(IEnumerable<DateOnly> activeDays, int breakDays)
        => FirstComebackOn(activeDays, breakDays) is not null;

    /// <summary>Distinct season-turn windows covered.</summary>
    public static int SeasonTurnCount(IEnumerable<DateOnly> activeDays)
        => FirstDayPerSeasonTurn(activeDays).Count;

    /// <summary>
    /// 1-based index of the season whose first-day window contains this
    /// date, or null outside every window.
    /// </summary>
    private static int? SeasonTurnIndex(DateOnly date)
        => (date.Month, date.Day) switch
        {
            (3, >= 19 and <= 21) => 1,
            (6, >= 20 and <= 22) => 2,
            (9, >= 21 and <= 23) => 3,
            (12, >= 20 and <= 23) => 4,
            _ => null
        };
}
