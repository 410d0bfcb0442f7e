/*
 * Defines the four Solitude feat families, each pairing display text and thresholds with a
 * ComputeMetric delegate that returns a count for the context user. Every delegate first counts
 * Kavita users and returns 0 below two, since with a single account every opened series or reading
 * day would trivially count as solitary. Two delegates narrow the progress snapshot's series
 * aggregates to a set of series ids and then strip series other readers reached. The other two
 * pull raw progress rows and leave the counting to SolitudeMetrics.SoloDays and
 * SolitudeMetrics.Trailblazes. Three delegates read an epoch from RequireEpoch under their own
 * metric type to bound which rows count.
 */
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;
namespace KavitaDiscordWeb.Services.Achievements;
/// <summary>
/// Feat-of-strength track for readers who go it alone: series nobody else opened, days nobody
/// else read, series others followed them into, and series only they ever finished.
/// Most of these are forward-only - their conditions hinge on the rest of the server,
/// which may not exist yet, so they are not awarded retroactively.
/// </summary>
public static class SolitudeFeats
{
    /// <summary>
    /// Built once as a static list; entries are ordered to match DisplayOrderBase 1_100 to 1_130 in
    /// steps of 10.
    /// </summary>
    public static readonly IReadOnlyList<AchievementFamily> Families =
    [
        new()
        {
            CategoryKey = "off_the_beaten_path",
            Section = UserAchievementSections.Feats, GroupName = "Solitude",
            DisplayName = "Off the Beaten Path", Emoji = "🌘",
            MetricType = "solo_series_explorer",
            Formatter = new CountFormatter("Series Nobody Else Opened", "series", "series", "Find", target =>
                $"Pick up {target} series that nobody else on the server has ever opened.", false),
            Thresholds = [5, 25, 100],
            KeyPrefix = "solitude.feat.off-the-beaten-path",
            DisplayOrderBase = 1_100,
            IsFeatOfStrength = true, IsForwardOnly = true,
            ComputeMetric = static async (ctx, ct) =>
            {
                // Counts every account, not just readers, so two accounts pass even if only one
                // has ever read.
                var userCount = await ctx.Kavita.Users.AsNoTracking().CountAsync(ct);
                if (userCount < 2)
                {
                    return 0;
                }

                var epoch = ctx.RequireEpoch("solo_series_explorer");
                var snapshot = await ctx.ProgressAsync(ct);
                // Only aggregates first created on or after the epoch qualify; a HashSet lets
                // ExceptWith and Remove work by series id.
                var mine = snapshot.SeriesAggregates
                    .Where(aggregate => aggregate.FirstCreated >= epoch)
                    .Select(aggregate => aggregate.SeriesId)
                    .ToHashSet();
                // Skipping the server-wide query when nothing qualifies saves a scan of all
                // progress rows.
                if (mine.Count == 0)
                {
                    return 0;
                }

                // Subtract every series some other account has touched, whenever it happened.
                var shared = await ctx.Kavita.AppUserProgresses.AsNoTracking()
                    .Select(progress => new { progress.SeriesId, progress.AppUserId })
                    .Distinct()
                    .GroupBy(entry => entry.SeriesId)
                    .Where(group => group.Count() > 1)
                    .Select(group => group.Key)
                    .ToListAsync(ct);

                // The shared list has no epoch filter and groups distinct series and user pairs,
                // so a series is shared once any second account has a row. For example, series 7
                // with rows from users 3 and 5 forms a group of 2 and is removed, while rows only
                // from the current user form a group of 1 and stay.
                mine.ExceptWith(shared);
                return mine.Count;
            },
        },
        new()
        {
            CategoryKey = "night_watch",
            Section = UserAchievementSections.Feats, GroupName = "Solitude",
            DisplayName = "Night Watch", Emoji = "🌙",
            MetricType = "solo_reading_days",
            Formatter = new CountFormatter("Days You Were The Only One Reading", "day", "days", "Keep", target =>
                $"Be the only person on the server who read anything, on {target} different days.", false),
            Thresholds = [5, 25, 100],
            KeyPrefix = "solitude.feat.night-watch",
            DisplayOrderBase = 1_110,
            IsFeatOfStrength = true, IsForwardOnly = true,
            ComputeMetric = static async (ctx, ct) =>
            {
                var userCount = await ctx.Kavita.Users.AsNoTracking().CountAsync(ct);
                if (userCount < 2)
                {
                    return 0;
                }

                var epoch = ctx.RequireEpoch("solo_reading_days");
                // Requires PagesRead above zero and a LastModifiedUtc on or after the epoch. Each
                // progress row contributes only its latest modification time. Distinct collapses
                // repeated user and timestamp pairs.
                var progress = await ctx.Kavita.AppUserProgresses.AsNoTracking()
                    .Where(progress => progress.PagesRead > 0 && progress.LastModifiedUtc >= epoch)
                    .Select(progress => new { progress.AppUserId, progress.LastModifiedUtc })
                    .Distinct()
                    .ToListAsync(ct);

                // Timestamps become local dates in ctx.TimeZone before SoloDays sees them, so day
                // boundaries follow that zone. UserId must be set, or Value throws.
                return SolitudeMetrics.SoloDays(
                    progress.Select(entry => (
                        KavitaTime.ToLocalDate(KavitaTime.AsUtc(entry.LastModifiedUtc), ctx.TimeZone),
                        entry.AppUserId)),
                    ctx.UserId!.Value);
            },
        },
        new()
        {
            CategoryKey = "trailblazer",
            Section = UserAchievementSections.Feats, GroupName = "Solitude",
            DisplayName = "Trailblazer", Emoji = "🧭",
            MetricType = "trailblazer_series",
            Formatter = new CountFormatter("Series You Led Someone Into", "series", "series", "Lead",
                target => $"Be the first person on the server to open {target} series that somebody else then " +
                    $"picked up within a month.", false),
            Thresholds = [1, 5, 25],
            KeyPrefix = "solitude.feat.trailblazer",
            DisplayOrderBase = 1_120,
            IsFeatOfStrength = true,
            ComputeMetric = static async (ctx, ct) =>
            {
                // Unlike the other families, this one is not forward-only and reads no epoch, so
                // the whole progress history is scanned.
                var userCount = await ctx.Kavita.Users.AsNoTracking().CountAsync(ct);
                if (userCount < 2)
                {
                    return 0;
                }

                // The earliest CreatedUtc per series and user pair serves as that user's
                // first-read time, covering every user and series.
                var entries = await ctx.Kavita.AppUserProgresses.AsNoTracking()
                    .GroupBy(progress => new { progress.SeriesId, progress.AppUserId })
                    .Select(group => new { group.Key.SeriesId, group.Key.AppUserId, FirstRead = group.Min(progress => progress.CreatedUtc) })
                    .ToListAsync(ct);

                return SolitudeMetrics.Trailblazes(
                    entries.Select(entry => (entry.SeriesId, entry.AppUserId, KavitaTime.AsUtc(entry.FirstRead))),
                    ctx.UserId!.Value,
                    SolitudeMetrics.TrailWindow);
            },
        },
        new()
        {
            CategoryKey = "last_one_out",
            Section = UserAchievementSections.Feats, GroupName = "Solitude",
            DisplayName = "Last One Out", Emoji = "🔦",
            MetricType = "last_one_out",
            Formatter = new CountFormatter("Series Only You Ever Finished", "series", "series", "Finish", target =>
                $"Finish {target} series that, six months later, nobody else has finished.", false),
            Thresholds = [1, 3, 10],
            KeyPrefix = "solitude.feat.last-one-out",
            DisplayOrderBase = 1_130,
            IsFeatOfStrength = true, IsForwardOnly = true,
            ComputeMetric = static async (ctx, ct) =>
            {
                // No epoch or totals lookup happens until at least two accounts exist.
                var userCount = await ctx.Kavita.Users.AsNoTracking().CountAsync(ct);
                if (userCount < 2)
                {
                    return 0;
                }

                var epoch = ctx.RequireEpoch("last_one_out");
                var snapshot = await ctx.ProgressAsync(ct);
                // Captured once so every aggregate is measured against the same instant.
                var nowUtc = DateTime.UtcNow;
                // A series qualifies when IsSeriesComplete holds, its last modification is on or
                // after the epoch, and at least LastOutWindow has passed since then.
                var mine = snapshot.SeriesAggregates
                    .Where(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals)
                                        && aggregate.LastModified >= epoch
                                        && nowUtc - aggregate.LastModified >= SolitudeMetrics.LastOutWindow)
                    .Select(aggregate => aggregate.SeriesId)
                    .ToHashSet();
                if (mine.Count == 0)
                {
                    return 0;
                }

                // Drop every series another reader has read all the way through.
                var userId = ctx.UserId!.Value;
                // Sums PagesRead per other user and series, limited to series still in mine, so a
                // reader's rows for a series add up to one total.
                var otherReaderPages = await ctx.Kavita.AppUserProgresses.AsNoTracking()
                    .Where(progress => progress.AppUserId != userId && mine.Contains(progress.SeriesId))
                    .GroupBy(progress => new { progress.SeriesId, progress.AppUserId })
                    .Select(group => new { group.Key.SeriesId, Pages = group.Sum(progress => progress.PagesRead) })
                    .ToListAsync(ct);
                foreach (var entry in otherReaderPages)
                {
                    // A series is dropped only when totals exist, the total is positive, and one
                    // other reader's sum reaches it. For example, with a total of 200 pages, rows
                    // of 120 and 80 give 200 and remove it, while 199 keeps it. A series with no
                    // totals entry, or a total of zero, always stays.
                    if (snapshot.SeriesTotals.TryGetValue(entry.SeriesId, out var totals)
                        && totals.Pages > 0 && entry.Pages >= totals.Pages)
                    {
                        mine.Remove(entry.SeriesId);
                    }
                }

                // The remaining series are those the user completed that no other single reader
                // has summed through.
                return mine.Count;
            },
        },
    ];
}
