/*
 * Stateless helpers that turn raw activity rows into the numbers behind solitude-themed
 * achievements: runs of days with a single active reader, gaps between active days, the delay
 * before a second reader arrives, a crowded month followed by a lone reader, and how often a user
 * read a series first. Each method deduplicates, groups or orders its own input, so callers can
 * pass unsorted rows with repeats. HeldTheDoorAlone, Contracted and Trailblazes take their window
 * or crowd size as parameters and never read the public constants themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KavitaDiscordWeb.Services.Achievements;

public static class SolitudeMetrics
{
    public static readonly TimeSpan FoundingWindow = TimeSpan.FromDays(90);

    public static readonly TimeSpan TrailWindow = TimeSpan.FromDays(30);

    public static readonly TimeSpan LastOutWindow = TimeSpan.FromDays(180);

    public const int CrowdedMonthReaders = 5;

    /// <summary>
    /// Deduplicates rows, groups them by day and sorts the days, then counts consecutive calendar
    /// days on which exactly one user, and the same user, was active. Example: user 7 alone on days
    /// 1 and 2, users 7 and 8 on day 3, user 7 alone on day 4 gives runs of 2 and 1, so the result
    /// is 2.
    /// </summary>
    public static int LongestSoloRun(IEnumerable<(DateOnly Day, int UserId)> activity)
    {
        var perDayByUser = activity
            .Distinct()
            .GroupBy(entry => entry.Day)
            .Select(group => (
                Day: group.Key,
                Users: group.Select(entry => entry.UserId).Distinct().ToList()))
            .OrderBy(entry => entry.Day)
            .ToList();

        var longest = 0;
        var current = 0;
        DateOnly? lastDay = null;
        int? soloUser = null;

        foreach (var entry in perDayByUser)
        {
            // A shared day ends the run, and clearing lastDay makes the next solo day start again
            // at 1.
            if (entry.Users.Count != 1)
            {
                current = 0;
                lastDay = null;
                soloUser = null;
                continue;
            }

            var user = entry.Users[0];
            // A day with no activity has no group at all, so it shows up as a break in DayNumber
            // and also restarts the count at 1.
            current = lastDay.HasValue
                        && entry.Day.DayNumber == lastDay.Value.DayNumber + 1
                        && soloUser == user
                ? current + 1
                : 1;
            lastDay = entry.Day;
            soloUser = user;
            longest = Math.Max(longest, current);
        }

        return longest;
    }

    /// <summary>
    /// Returns the largest number of empty days lying between two active days. Time before the
    /// first or after the last active day is never counted. Example: days 1, 2 and 6 give 6 - 2 - 1
    /// = 3. Fewer than two distinct days, or only consecutive days, give 0.
    /// </summary>
    public static int LongestClosedSilence(IEnumerable<DateOnly> activeDays)
    {
        var days = activeDays.Distinct().OrderBy(day => day).ToList();
        var longest = 0;
        for (var i = 1; i < days.Count; i++)
        {
            longest = Math.Max(longest, days[i].DayNumber - days[i - 1].DayNumber - 1);
        }

        return longest;
    }

    /// <summary>
    /// Only the two earliest first-read times matter. The check is true when the second reader
    /// arrived at least window after the first, with equality counting. It is false when there are
    /// fewer than two readers.
    /// </summary>
    public static bool HeldTheDoorAlone(IEnumerable<DateTime> firstReadPerReader, TimeSpan window)
    {
        var ordered = firstReadPerReader.Order().Take(2).ToList();
        return ordered.Count == 2 && (ordered[1] - ordered[0]) >= window;
    }

    /// <summary>
    /// True if any month with at least crowdSize readers is directly followed by a calendar month
    /// with exactly one reader. A month missing from the dictionary never matches.
    /// </summary>
    public static bool Contracted(IReadOnlyDictionary<(int Year, int Month), int> readersByMonth, int crowdSize)
    {
        foreach (var (period, count) in readersByMonth)
        {
            if (count < crowdSize)
            {
                continue;
            }

            // December rolls over to January of the next year, so (2023, 12) is checked against
            // (2024, 1).
            var next = period.Month == 12 ? (period.Year + 1, 1) : (period.Year, period.Month + 1);
            if (readersByMonth.TryGetValue(next, out var soloReaders) && soloReaders == 1)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Counts the distinct days on which userId was the only active user. Days with no rows for
    /// that user are never counted.
    /// </summary>
    public static int SoloDays(IEnumerable<(DateOnly Day, int UserId)> activity, int userId)
    {
        return activity
            .Distinct()
            .GroupBy(entry => entry.Day)
            .Count(group =>
            {
                var usersThatDay = group.Select(entry => entry.UserId).Distinct().ToList();
                return usersThatDay.Count == 1 && usersThatDay[0] == userId;
            });
    }

    /// <summary>
    /// For each series, sorts its first reads by time and counts the series where userId came first
    /// and a second reader followed within window, inclusive. Series with a single reader are
    /// skipped. For equal timestamps, OrderBy is stable, so input order decides who is first.
    /// </summary>
    public static int Trailblazes(
        IEnumerable<(int SeriesId, int UserId, DateTime OpenedUtc)> firstReads,
        int userId,
        TimeSpan window)
    {
        var trailblazed = 0;
        foreach (var series in firstReads.GroupBy(entry => entry.SeriesId))
        {
            var ordered = series.OrderBy(entry => entry.OpenedUtc).ToList();
            if (ordered.Count < 2 || ordered[0].UserId != userId)
            {
                continue;
            }

            if ((ordered[1].OpenedUtc - ordered[0].OpenedUtc) <= window)
            {
                trailblazed++;
            }
        }

        return trailblazed;
    }
}
