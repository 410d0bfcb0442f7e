using NodaTime;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// The "Read Together" figures of the server catalogue, each computed from one
/// <see cref="CommunityProgressSnapshot"/>: members overlapping on a series, on a shelf, or on a
/// finishing day.
/// </summary>
public static class TogetherMetrics
{
    /// <summary>How close two members' reading must be to count as reading together.</summary>
    public static readonly TimeSpan TogetherWindow = TimeSpan.FromDays(7);

    /// <summary>How soon after a finish another member must start for a hand-off.</summary>
    public static readonly TimeSpan BatonWindow = TimeSpan.FromDays(14);

    /// <summary>
    /// The most members reading one series within a week of each other, and the number of series
    /// that at least two members read within a week of each other.
    /// </summary>
    public static (int PeakReaders, int SharedSeries) ConcurrentReading(CommunityProgressSnapshot community)
    {
        var peak = 0;
        var shared = 0;
        foreach (var series in community.Rows.Where(row => row.PagesRead > 0).GroupBy(row => row.SeriesId))
        {
            var readers = PeakReadersInWindow(series
                .Select(row => (row.LastModifiedUtc, row.UserId))
                .OrderBy(entry => entry.LastModifiedUtc)
                .ToList());
            peak = Math.Max(peak, readers);
            if (readers >= 2) shared++;
        }
        return (peak, shared);
    }

    // Sliding seven-day window over one series' reads, counting distinct members inside it.
    private static int PeakReadersInWindow(IReadOnlyList<(DateTime AtUtc, int UserId)> readsAscending)
    {
        var inWindow = new Dictionary<int, int>();
        var peak = 0;
        var start = 0;
        for (var end = 0; end < readsAscending.Count; end++)
        {
            var (atUtc, userId) = readsAscending[end];
            inWindow[userId] = inWindow.GetValueOrDefault(userId) + 1;
            while (atUtc - readsAscending[start].AtUtc > TogetherWindow)
            {
                var leaving = readsAscending[start++].UserId;
                if (--inWindow[leaving] == 0) inWindow.Remove(leaving);
            }
            peak = Math.Max(peak, inWindow.Count);
        }
        return peak;
    }

    /// <summary>
    /// The most members who finished a series from the same genre shelf within one local calendar
    /// month.
    /// </summary>
    public static int BiggestGenreNight(
        CommunityProgressSnapshot community, IReadOnlyDictionary<int, SeriesFacts> facts, DateTimeZone zone)
    {
        var membersByShelfMonth = new Dictionary<(long Shelf, int Year, int Month), HashSet<int>>();
        foreach (var finish in community.Completed)
        {
            if (!facts.TryGetValue(finish.SeriesId, out var seriesFacts)) continue;
            var day = KavitaTime.ToLocalDate(finish.LastReadUtc, zone);
            foreach (var shelf in ShelfBits(seriesFacts.ThemeMask))
            {
                var key = (shelf, day.Year, day.Month);
                if (!membersByShelfMonth.TryGetValue(key, out var members))
                    membersByShelfMonth[key] = members = new HashSet<int>();
                members.Add(finish.UserId);
            }
        }
        return membersByShelfMonth.Count == 0 ? 0 : membersByShelfMonth.Values.Max(members => members.Count);
    }

    /// <summary>The number of series the two members with the most finishes in common share.</summary>
    public static int ClosestPairSharedFinishes(CommunityProgressSnapshot community)
    {
        var finishedByMember = community.Completed
            .GroupBy(entry => entry.UserId)
            .Select(group => group.Select(entry => entry.SeriesId).ToHashSet())
            .ToList();
        var best = 0;
        for (var first = 0; first < finishedByMember.Count; first++)
        {
            for (var second = first + 1; second < finishedByMember.Count; second++)
            {
                best = Math.Max(best, finishedByMember[first].Count(finishedByMember[second].Contains));
            }
        }
        return best;
    }

    /// <summary>
    /// The number of series that another member started within a fortnight after someone
    /// finished them.
    /// </summary>
    public static int BatonPasses(CommunityProgressSnapshot community)
    {
        var startsBySeries = community.ReaderSeries.ToLookup(entry => entry.SeriesId);
        return community.Completed
            .Where(finish => startsBySeries[finish.SeriesId].Any(next =>
                next.UserId != finish.UserId
                && next.StartedUtc > finish.LastReadUtc
                && next.StartedUtc - finish.LastReadUtc <= BatonWindow))
            .Select(finish => finish.SeriesId)
            .Distinct()
            .Count();
    }

    /// <summary>Whether two members ever finished the same series on the same local day.</summary>
    public static bool AnySameDayFinish(CommunityProgressSnapshot community, DateTimeZone zone) =>
        community.Completed
            .GroupBy(finish => (finish.SeriesId, Day: KavitaTime.ToLocalDate(finish.LastReadUtc, zone)))
            .Any(group => group.Select(finish => finish.UserId).Distinct().Count() >= 2);

    /// <summary>The most members who have each finished at least one series from one genre shelf.</summary>
    public static int BiggestShelfTurnout(CommunityProgressSnapshot community, IReadOnlyDictionary<int, SeriesFacts> facts)
    {
        var membersByShelf = new Dictionary<long, HashSet<int>>();
        foreach (var finish in community.Completed)
        {
            if (!facts.TryGetValue(finish.SeriesId, out var seriesFacts)) continue;
            foreach (var shelf in ShelfBits(seriesFacts.ThemeMask))
            {
                if (!membersByShelf.TryGetValue(shelf, out var members))
                    membersByShelf[shelf] = members = new HashSet<int>();
                members.Add(finish.UserId);
            }
        }
        return membersByShelf.Count == 0 ? 0 : membersByShelf.Values.Max(members => members.Count);
    }

    private static IEnumerable<long> ShelfBits(long mask)
    {
        for (var bit = 0; bit < 64; bit++)
        {
            var value = 1L << bit;
            if ((mask & value) != 0) yield return value;
        }
    }
}
