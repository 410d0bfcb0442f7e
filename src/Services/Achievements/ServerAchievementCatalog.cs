/*
 * Builds the server-wide badge wall as a static list of achievement families, each pairing display
 * text, ascending threshold tiers and a ComputeMetric delegate that turns a MetricContext into one
 * integer, then appends the stewardship families and wraps the list in an AchievementEngine for
 * the "server" scope. Metrics read either directly from the Kavita database through ctx.Kavita or
 * from the community progress snapshot returned by ctx.CommunityProgressAsync, which the private
 * helpers reuse for finished-series, volume and per-day counts. MangaBaka-based metrics rely on
 * ctx.MangaBakaFacts and return 0 when it is empty. Forward-only solitude metrics ask
 * ctx.RequireEpoch for a start point keyed by their own MetricType and ignore activity before it.
 */
using System.Globalization;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Server-scope badge catalog that collects community-wide reading, library, voice, rally, together, taste and feat
/// metrics into a single badge wall, followed by the stewardship families.
///
/// Series completion comes from the same <see cref="AchievementMetrics"/> aggregate the personal wall uses, so this
/// wall agrees with the personal completion counts.
///
/// RULEs:
/// - Thresholds and monthly repeat settings are seed values; they bootstrap the badge wall and are freely adjustable.
/// - Forward-only solitude feats count only what was recorded since the metric's epoch, never the library's full
///   history.
/// </summary>
public static class ServerAchievementCatalog
{
    /// <summary>Solitude badge seed values, tunable instruments like the rest; not religion.</summary>
    private const int EmptyRoomAccounts = 3;
    /// <summary>
    /// Reading Room, Empty checks WholeDaysSince(epoch) against this before it runs any query, so
    /// the feat cannot fire until the counting window has been open this many whole days.
    /// </summary>
    private const int EmptyRoomDays = 60;
    /// <summary>
    /// Minimum number of distinct (member, chapter) pairs with pages read since the epoch; one
    /// member reading the same chapter twice counts once toward it.
    /// </summary>
    private const int EmptyRoomChapters = 30;
    /// <summary>
    /// Quiet Wing returns 0 until its epoch is at least this many whole days old, so a library
    /// cannot qualify from a few days of data.
    /// </summary>
    private const int QuietWingMinDays = 90;
    /// <summary>
    /// The sole reader must have opened at least this many distinct series in the library since the
    /// epoch, whatever the library's size.
    /// </summary>
    private const int QuietWingMinSeries = 3;
    /// <summary>
    /// Coverage floor compared by integer cross-multiplication in QuietWingAsync: with 40 series in
    /// a library, 4 opened series (400 against 400) pass and 3 (300 against 400) fail.
    /// </summary>
    private const int QuietWingMinCoveragePercent = 10;

    /// <summary>Taste and feat badge seed values, tunable instruments like the rest; not religion.</summary>
    private const int AcclaimedRating = 80;
    /// <summary>
    /// Exclusive upper bound on a series' start year for The Deep Archive; the predicate also
    /// requires the year to be above 0, so series with no recorded year stay out.
    /// </summary>
    private const int VintageYear = 1990;
    /// <summary>
    /// Minimum number of rated finished reader-series entries before GetCommunityAverageRatingAsync
    /// reports any average; below it the helper returns 0.
    /// </summary>
    private const int TasteAverageMinimum = 50;
    /// <summary>
    /// Inclusive floor for The Server Has Taste: an average of exactly 78.0 earns it.
    /// </summary>
    private const int GoodTasteAverage = 78;
    /// <summary>
    /// Exclusive ceiling for the trash-taste feat: 64.9 earns it, 65.0 does not.
    /// </summary>
    private const int TrashTasteAverage = 65;
    /// <summary>
    /// Number of distinct members who must each finish the same qualifying series for Critical
    /// Mass.
    /// </summary>
    private const int CriticalMassReaders = 5;
    /// <summary>
    /// Inclusive MangaBaka rating floor for the series Critical Mass counts.
    /// </summary>
    private const int CriticalMassRating = 85;
    /// <summary>
    /// Number of distinct members who must each finish the same qualifying series for Studio Bait.
    /// </summary>
    private const int StudioBaitReaders = 3;
    /// <summary>
    /// Rank bound passed to MangaBakaFacts.IsRankedWithin for Studio Bait and shown in its goal
    /// text.
    /// </summary>
    private const int StudioBaitRank = 1000;

    /// <summary>
    /// Returns left on a tie; The Lone Admin uses it so the day count starts at whichever is later,
    /// the epoch or the account's creation.
    /// </summary>
    private static DateTime Max(DateTime left, DateTime right) => left >= right ? left : right;

    /// <summary>
    /// Whole days elapsed since a UTC instant, never negative; the solitude metrics compare it
    /// against day thresholds.
    /// </summary>
    private static int WholeDaysSince(DateTime sinceUtc)
    {
        var span = DateTime.UtcNow - sinceUtc;
        // A future or equal instant yields 0 rather than a negative count; the cast truncates, so
        // 59.9 days becomes 59 and fails a 60-day check.
        return span <= TimeSpan.Zero ? 0 : (int)span.TotalDays;
    }

    /// <summary>
    /// Groups thousands with the invariant culture, so 1000000 renders as "1,000,000" whatever
    /// culture the server runs under; used only in goal text.
    /// </summary>
    private static string Fmt(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Distinct series the community has finished, narrowed by a MangaBaka facts predicate. A series only counts once
    /// <see cref="AchievementMetrics.IsSeriesComplete"/> says so.
    /// </summary>
    private static async Task<int> CountDistinctCommunityFinishedAsync(MetricContext ctx,
        Func<MangaBakaFacts, bool> predicate, CancellationToken ct)
    {
        // No MangaBaka facts means no series could pass the TryGetValue check below, so this
        // returns before loading the community snapshot.
        if (ctx.MangaBakaFacts.Count == 0)
        {
            return 0;
        }

        // Reads holds one aggregate per reader and series, so a series finished by several members
        // appears several times before Distinct.
        var (reads, totals) = await LoadCommunitySeriesAsync(ctx, ct);
        // A series counts only when it is complete for that reader, has MangaBaka facts, and those
        // facts satisfy the predicate; Distinct then counts it once however many members finished
        // it, so five finishers of one acclaimed series add 1.
        return reads
            .Where(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, totals)
                && ctx.MangaBakaFacts.TryGetValue(aggregate.SeriesId, out var facts)
                && predicate(facts))
            .Select(aggregate => aggregate.SeriesId)
            .Distinct()
            .Count();
    }

    /// <summary>
    /// Average community MangaBaka rating across all finished series; 0 when fewer than
    /// <see cref="TasteAverageMinimum"/> finished series are rated. Unrated series sit out of the average.
    /// </summary>
    private static async Task<double> GetCommunityAverageRatingAsync(MetricContext ctx, CancellationToken ct)
    {
        // Same early exit as the counting helper: with no facts, every rating lookup would miss
        // and the list would stay empty.
        if (ctx.MangaBakaFacts.Count == 0)
        {
            return 0;
        }

        var (reads, totals) = await LoadCommunitySeriesAsync(ctx, ct);
        // One rating is taken per finished reader-series entry with no Distinct, so a series
        // finished by three members weighs three times in the average and counts three times
        // toward the minimum; missing facts, null ratings and ratings of 0 or less are dropped by
        // the rating is > 0 pattern.
        var ratings = reads
            .Where(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, totals))
            .Select(aggregate => ctx.MangaBakaFacts.TryGetValue(aggregate.SeriesId, out var facts) ? facts.Rating : null)
            .Where(rating => rating is > 0)
            .Select(rating => rating!.Value)
            .ToList();

        // 0 doubles as "not enough data": 49 rated completions give 0 even if every rating is 90,
        // while 50 ratings of 80 give 80.0. Callers that test for a low average must exclude 0
        // themselves.
        return ratings.Count < TasteAverageMinimum ? 0 : ratings.Average();
    }

    /// <summary>
    /// 1 if at least <paramref name="requiredReaders"/> distinct community members each finished the same series
    /// matching the MangaBaka <paramref name="predicate"/>, otherwise 0.
    /// </summary>
    private static async Task<int> SharedSeriesFeatAsync(MetricContext ctx, Func<MangaBakaFacts, bool> predicate,
        int requiredReaders, CancellationToken ct)
    {
        // With no facts the predicate can never be evaluated, so the feat is 0 without touching
        // the snapshot.
        if (ctx.MangaBakaFacts.Count == 0)
        {
            return 0;
        }

        var community = await ctx.CommunityProgressAsync(ct);
        // Filters completed entries to series whose facts pass the predicate, groups the finishing
        // user ids by series, and keeps groups with at least requiredReaders distinct users; Any
        // is true once one such series exists. Example: four members finishing a series rated 90
        // fail Critical Mass's five-reader bar; a fifth finisher makes it 1.
        var feat = (from entry in community.Completed
                   where ctx.MangaBakaFacts.TryGetValue(entry.SeriesId, out var facts) && predicate(facts)
                   group entry.UserId by entry.SeriesId into seriesGroup
                   where seriesGroup.Distinct().Count() >= requiredReaders
                   select seriesGroup is not null).Any();
        return feat ? 1 : 0;
    }

    /// <summary>Invariant <c>0.##</c> rendering for a fractional-hour threshold.</summary>
    private static string FormatHours(double hours) =>
        Math.Round(hours, 2).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Floored integer percentage, capped at 100: whole percentages read more cleanly than fractional ones
    /// for the coverage badges.</summary>
    private static int AsPercent(int part, int whole) => whole <= 0 ? 0 : (int)Math.Floor(Math.Min(100d, (double)part * 100 / whole));

    /// <summary>
    /// Shared formatter for feats that record only achieved or not: current strictly below the (always 1) target reads
    /// "Not yet", anything at or past it reads "Earned".
    /// </summary>
    private static MetricFormatter FeatFormatter(string displayName, string goal) => new DelegateFormatter(
        displayName,
        current => current >= 1 ? "Earned" : "Not yet",
        (current, target) => current >= target ? "Earned" : "Not yet",
        _ => goal,
        _ => "Earned");

    /// <summary>
    /// Server-wide sum over a progress query, capped at <see cref="int.MaxValue"/>.
    /// </summary>
    private static async Task<int> SumLongCappedAsync(IQueryable<AppUserProgress> query,
        System.Linq.Expressions.Expression<Func<AppUserProgress, long?>> selector, CancellationToken ct)
    {
        // The selector yields a nullable long, so the query sums as a 64-bit value; an empty set,
        // which SQL sums to NULL, becomes 0 through GetValueOrDefault.
        var total = (await query.SumAsync(selector, ct)).GetValueOrDefault();
        // Badge metrics are int, so a total of 3,000,000,000 is clamped to 2,147,483,647 rather
        // than wrapping negative.
        return (int)Math.Min(int.MaxValue, total);
    }

    /// <summary>
    /// Community series reads plus the per-series totals used for "series finished" aggregations.
    /// </summary>
    private static async Task<(List<AchievementMetrics.SeriesReadAggregate> Reads,
        Dictionary<int, (int Pages, int WordCount)> Totals)> LoadCommunitySeriesAsync(MetricContext ctx, CancellationToken ct)
    {
        // Every finished-series metric goes through this helper, so they all judge completion from
        // the same snapshot entries and totals.
        var community = await ctx.CommunityProgressAsync(ct);

        // Each ReaderSeries entry carries one member's Read aggregate for one series; the member
        // and series ids on the entry itself are not used here.
        var readerSeries = community.ReaderSeries.Select(entry => entry.Read);
        // ToList materialises the aggregates so callers can enumerate them more than once; Totals
        // is handed back as the snapshot's own dictionary keyed by series id, holding (Pages,
        // WordCount).
        return (readerSeries.ToList(), community.SeriesTotals);
    }

    /// <summary>
    /// Community-wide finished volumes: a reader's pages read within a volume count once they reach that volume's
    /// total page count, summed from its chapters.
    /// </summary>
    private static async Task<int> GetCommunityCompletedVolumesAsync(MetricContext ctx, CancellationToken ct)
    {
        var progress = await ctx.CommunityProgressAsync(ct);

        // Rows with VolumeId 0 are skipped; the rest are summed into pages read per (member,
        // volume), so one member's rows across a volume's chapters add up to a single figure.
        var pagesReadPerUserVolume = progress.Rows.Where(row => row.VolumeId != 0)
            .GroupBy(row => new { row.UserId, row.VolumeId })
            .ToDictionary(group => (group.Key.UserId, group.Key.VolumeId), group => group.Sum(row => row.PagesRead));
        // Nobody has read inside a volume, so the chapter query is skipped; an empty id list would
        // find nothing anyway.
        if (pagesReadPerUserVolume.Count == 0)
        {
            return 0;
        }

        // Only volumes someone has read are looked up, keeping the chapter query to the volumes
        // that can count.
        var volumeIds = pagesReadPerUserVolume.Keys.Select(key => key.VolumeId).Distinct().ToList();
        // The Contains call becomes an IN filter over the collected volume ids, and only VolumeId
        // and Pages are fetched for each chapter.
        var chapterPages = await ctx.Kavita.Chapters.AsNoTracking()
            .Where(chapter => volumeIds.Contains(chapter.VolumeId))
            .Select(chapter => new { chapter.VolumeId, chapter.Pages })
            .ToListAsync(ct);
        // A volume's page total is the sum of its chapters' page counts.
        var volumePageTotals = chapterPages.GroupBy(row => row.VolumeId)
            .ToDictionary(group => group.Key, group => group.Sum(row => row.Pages));

        // Each (member, volume) pair counts once when the member's pages reach the volume total: a
        // volume of chapters with 20 and 25 pages needs 45, so a reader at 45 or more counts and
        // one at 44 does not. Volumes with no chapters or a zero total never count, and two
        // members finishing the same volume add 2.
        return pagesReadPerUserVolume.Count(entry =>
            volumePageTotals.TryGetValue(entry.Key.VolumeId, out var total) && total > 0 && entry.Value >= total);
    }

    /// <summary>
    /// Best number of distinct community readers on any one local day.
    /// </summary>
    private static async Task<int> GetMaxDistinctReadersPerDayAsync(MetricContext ctx, CancellationToken ct)
    {
        var progress = await ctx.CommunityProgressAsync(ct);
        // Max below throws on an empty sequence, so an empty snapshot returns 0 first.
        if (progress.IsEmpty)
        {
            return 0;
        }

        // Rows are bucketed by the local calendar day stored on each row; each bucket is scored by
        // distinct member ids, so one member with ten rows that day counts once.
        return progress.Rows.GroupBy(row => row.LocalDay)
            .Select(dayGroup => dayGroup.Select(row => row.UserId).Distinct().Count())
            .Max();
    }

    /// <summary>
    /// Best number of distinct community readers within any one ISO week.
    /// </summary>
    private static async Task<int> GetMaxDistinctReadersPerWeekAsync(MetricContext ctx, CancellationToken ct)
    {
        var progress = await ctx.CommunityProgressAsync(ct);
        // Same empty guard as the per-day helper, for the same Max call.
        if (progress.IsEmpty)
        {
            return 0;
        }

        // Each local day becomes midnight of that date and is keyed by ISO week-year and week
        // number; late-December days can belong to week 1 of the next ISO year, so pairing the ISO
        // year with the week keeps those days in the week they fall in. Each week is scored by
        // distinct members and the best week is returned.
        return progress.Rows
            .Select(row => new { row.UserId, Week = row.LocalDay.ToDateTime(TimeOnly.MinValue) })
            .GroupBy(row => (Year: ISOWeek.GetYear(row.Week), Week: ISOWeek.GetWeekOfYear(row.Week)))
            .Select(weekGroup => weekGroup.Select(row => row.UserId).Distinct().Count())
            .Max();
    }


    /// <summary>Server-scope family registry with multi-conditional thresholds and monthly repeatable metadata.</summary>
    public static readonly IReadOnlyList<AchievementFamily> Families =
    [
        new()
        {
            // Each family below gives its Thresholds in ascending order and a ComputeMetric
            // delegate returning the current value the tiers are compared against. Feats of
            // strength use a single threshold of 1 with a 0 or 1 metric and FeatFormatter, which
            // shows "Earned" once the value reaches 1 and "Not yet" below it. This first family
            // counts every row in the Series table, whatever its library.
            CategoryKey = "library_series",
            Section = ServerAchievementSections.Community,
            DisplayName = "Library Curator",
            Emoji = "📚",
            MetricType = "total_series",
            Formatter = new CountFormatter("Library Size (Series)", "series", "series", "Grow", target => "Grow the library to " + Fmt(target) + " total series."),
            Thresholds = [10, 25, 50, 100, 200, 300, 400, 500, 750, 1000, 2000, 5000, 10000, 25000, 50000],
            KeyPrefix = "server.library.series",
            DisplayOrderBase = 100,
            ComputeMetric = async (ctx, ct) => await ctx.Kavita.Series.AsNoTracking().CountAsync(ct),
        },
        new()
        {
            CategoryKey = "community_growth",
            Section = ServerAchievementSections.Community,
            DisplayName = "Community Builder",
            Emoji = "👥",
            MetricType = "total_users",
            Formatter = new CountFormatter("Community Size (Users)", "user", "users", "Reach", target => "Reach " + Fmt(target) + " users in the server."),
            Thresholds = [1, 2, 3, 4, 5, 10, 20, 50, 100, 250],
            KeyPrefix = "server.community.users",
            DisplayOrderBase = 200,
            ComputeMetric = async (ctx, ct) => await ctx.Kavita.Users.AsNoTracking().CountAsync(ct),
        },
        new()
        {
            CategoryKey = "community_pages_read",
            Section = ServerAchievementSections.Collective,
            DisplayName = "Collective Page Turner",
            Emoji = "📖",
            MetricType = "total_pages_read",
            Formatter = new CountFormatter("Pages Read (Server Total)", "pages", "pages",
                "Reach", target => "Reach " + Fmt(target) + " total pages read across the server.",
                true),
            Thresholds = [1000, 5000, 25000, 100000, 250000, 500000, 1000000, 2500000, 5000000, 10000000, 25000000, 50000000],
            KeyPrefix = "server.community.pages-read",
            DisplayOrderBase = 300,
            ComputeMetric = async (ctx, ct) => await SumLongCappedAsync(ctx.Kavita.AppUserProgresses.AsNoTracking(),
                progress => ((long)progress.PagesRead), ct),
        },
        new()
        {
            CategoryKey = "collective_chapters",
            Section = ServerAchievementSections.Collective,
            DisplayName = "Collective Chapters",
            Emoji = "📑",
            MetricType = "total_chapters_read",
            Formatter = new CountFormatter("Chapters Read (Server Total)", "chapter", "chapters", "Read", target => "Read " + Fmt(target) + " chapters across the whole server.", true),
            Thresholds = [100, 500, 1000, 5000, 10000, 25000, 50000, 100000, 250000, 500000],
            KeyPrefix = "server.library.chapters-read",
            DisplayOrderBase = 310,
            ComputeMetric = async (ctx, ct) =>
            {
                // Distinct (member, chapter) pairs with any page read: a member rereading a
                // chapter counts once, while two members reading the same chapter count twice.
                var pairs = ctx.Kavita.AppUserProgresses.AsNoTracking()
                    .Where(progress => progress.PagesRead > 0)
                    .Select(progress => new { progress.AppUserId, progress.ChapterId })
                    .Distinct();
                return await pairs.CountAsync(ct);
            },
        },
        new()
        {
            CategoryKey = "collective_volumes",
            Section = ServerAchievementSections.Collective,
            DisplayName = "Collective Volumes",
            Emoji = "📕",
            MetricType = "total_volumes_completed",
            Formatter = new CountFormatter("Volumes Completed (Server Total)", "volume", "volumes", "Finish", target => "Finish " + Fmt(target) + " volumes across the community.", true),
            Thresholds = [25, 100, 250, 1000, 2500, 5000, 10000, 25000, 50000],
            KeyPrefix = "server.library.volumes-completed",
            DisplayOrderBase = 320,
            ComputeMetric = GetCommunityCompletedVolumesAsync,
        },
        new()
        {
            CategoryKey = "collective_completions",
            Section = ServerAchievementSections.Collective,
            DisplayName = "Collective Completions",
            Emoji = "✅",
            MetricType = "total_series_completed",
            Formatter = new CountFormatter("Series Completed (Server Total)", "series", "series", "Complete", target => "Complete " + Fmt(target) + " series across the community.", true),
            Thresholds = [10, 25, 50, 100, 250, 500, 1000, 2500, 5000],
            KeyPrefix = "server.library.series-completed",
            DisplayOrderBase = 330,
            ComputeMetric = async (ctx, ct) =>
            {
                // Unlike Well-Read Shelf, this counts every complete reader-series aggregate with
                // no Distinct, so a series finished by three members adds 3.
                var (reads, totals) = await LoadCommunitySeriesAsync(ctx, ct);
                return reads.Count(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, totals));
            },
        },
        new()
        {
            CategoryKey = "collective_words",
            Section = ServerAchievementSections.Collective,
            DisplayName = "Collective Words",
            Emoji = "🔤",
            MetricType = "total_words_read",
            Formatter = new CountFormatter("Words Read (Server Total)", "word", "words", "Read", target => "Read " + Fmt(target) + " words across the server.", true),
            Thresholds = [1000000, 5000000, 25000000, 100000000, 500000000, 1000000000, 2000000000],
            KeyPrefix = "server.library.words-read",
            DisplayOrderBase = 340,
            ComputeMetric = async (ctx, ct) =>
            {
                var (reads, totals) = await LoadCommunitySeriesAsync(ctx, ct);
                // Sums the word count of each finished series' entry in totals; the indexer
                // throws if a finished series is missing from totals.
                long wordsRead = reads
                    .Where(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, totals))
                    .Sum(aggregate => (long)totals[aggregate.SeriesId].WordCount);
                // Word totals are summed as long and clamped to int.MaxValue, so the top threshold
                // of 2,000,000,000 stays reachable without overflow.
                return (int)Math.Min(int.MaxValue, wordsRead);
            },
        },
        new()
        {
            CategoryKey = "collective_volume_of_reading",
            Section = ServerAchievementSections.Collective,
            DisplayName = "Collective Volume of Reading",
            Emoji = "📄",
            MetricType = "total_pages_turned",
            Formatter = new CountFormatter("Pages Turned (Server Total)", "page", "pages", "Turn", target => "Turn " + Fmt(target) + " pages as a community.", true),
            Thresholds = [3000, 15000, 60000, 150000, 600000, 1500000, 6000000, 15000000, 60000000],
            KeyPrefix = "server.library.pages-turned",
            DisplayOrderBase = 350,
            ComputeMetric = async (ctx, ct) => await SumLongCappedAsync(ctx.Kavita.AppUserProgresses.AsNoTracking(),
                progress => ((long)progress.PagesRead), ct),
        },
        new()
        {
            CategoryKey = "critics_circle",
            Section = ServerAchievementSections.Voice,
            DisplayName = "The Critics' Circle",
            Emoji = "⭐",
            MetricType = "total_ratings",
            Formatter = new CountFormatter("Ratings (Server Total)", "rating", "ratings", "Submit", target => "Submit " + Fmt(target) + " ratings server-wide."),
            Thresholds = [10, 25, 50, 100, 250, 500, 1000, 2500],
            KeyPrefix = "server.community.ratings",
            DisplayOrderBase = 360,
            ComputeMetric = async (ctx, ct) => await ctx.Kavita.AppUserRatings.AsNoTracking()
                .CountAsync(rating => rating.HasBeenRated, ct),
        },
        new()
        {
            CategoryKey = "community_reviews",
            Section = ServerAchievementSections.Voice,
            DisplayName = "Community Reviews",
            Emoji = "🖊️",
            MetricType = "total_reviews",
            Formatter = new CountFormatter("Reviews (Server Total)", "review", "reviews", "Write", target => "Write " + Fmt(target) + " reviews server-wide."),
            Thresholds = [5, 25, 50, 100, 250, 500, 1000],
            KeyPrefix = "server.community.reviews",
            DisplayOrderBase = 370,
            ComputeMetric = async (ctx, ct) => await ctx.Kavita.AppUserRatings.AsNoTracking().CountAsync(
                rating => rating.HasBeenRated && rating.Review != null && rating.Review != string.Empty, ct),
        },
        new()
        {
            CategoryKey = "annotated_library",
            Section = ServerAchievementSections.Voice,
            DisplayName = "Annotated Library",
            Emoji = "🖍️",
            MetricType = "total_annotations",
            Formatter = new CountFormatter("Highlights (Server Total)", "highlight", "highlights", "Create", target => "Create " + Fmt(target) + " highlights server-wide.", true),
            Thresholds = [25, 100, 500, 1000, 5000, 10000, 25000],
            KeyPrefix = "server.community.annotations",
            DisplayOrderBase = 380,
            ComputeMetric = async (ctx, ct) => await ctx.Kavita.AppUserAnnotations.AsNoTracking().CountAsync(ct),
        },
        new()
        {
            CategoryKey = "well_read_shelf",
            Section = ServerAchievementSections.Library,
            DisplayName = "Well-Read Shelf",
            Emoji = "📐",
            MetricType = "series_finished_distinct",
            Formatter = new CountFormatter("Distinct Series Finished", "series", "series", "Finish", target => "Finish " + Fmt(target) + " different series as a community.", true),
            Thresholds = [10, 25, 50, 100, 250, 500, 1000],
            KeyPrefix = "server.coverage.series-finished",
            DisplayOrderBase = 400,
            ComputeMetric = async (ctx, ct) =>
            {
                // Distinct on the series id makes each finished series count once, however many
                // members finished it.
                var (reads, totals) = await LoadCommunitySeriesAsync(ctx, ct);
                return reads.Where(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, totals))
                    .Select(aggregate => aggregate.SeriesId).Distinct().Count();
            },
        },
        new()
        {
            CategoryKey = "no_stone_unturned",
            Section = ServerAchievementSections.Library,
            DisplayName = "No Stone Unturned",
            Emoji = "🗺️",
            MetricType = "series_opened_percent",
            Formatter = new PercentFormatter("Library Opened",
                target => $"Open {target}% of the library's series, server-wide.", string.Empty),
            Thresholds = [10, 25, 50, 75, 90, 100],
            KeyPrefix = "server.coverage.series-opened-pct",
            DisplayOrderBase = 410,
            ComputeMetric = async (ctx, ct) =>
            {
                // An empty library returns 0 here, so the percentage is never computed against a
                // zero total.
                var totalSeries = await ctx.Kavita.Series.AsNoTracking().CountAsync(ct);
                if (totalSeries == 0)
                {
                    return 0;
                }
                // A series counts as opened once any member has a progress row with pages read in
                // it; Distinct counts each series once server-wide.
                var opened = await ctx.Kavita.AppUserProgresses.AsNoTracking()
                    .Where(progress => progress.PagesRead > 0)
                    .Select(progress => progress.SeriesId).Distinct().CountAsync(ct);
                // AsPercent floors the ratio and caps it at 100: 37 of 200 series is 18.5 and
                // reads 18, so the 25% tier needs 50 series.
                return AsPercent(opened, totalSeries);
            },
        },
        new()
        {
            CategoryKey = "cleared_shelves",
            Section = ServerAchievementSections.Library,
            DisplayName = "Cleared the Shelves",
            Emoji = "🧹",
            MetricType = "series_completed_percent",
            Formatter = new PercentFormatter("Library Completed",
                target => $"Finish {target}% of the library's series as a community.", string.Empty),
            Thresholds = [10, 25, 50, 75, 90, 100],
            KeyPrefix = "server.coverage.series-completed-pct",
            DisplayOrderBase = 420,
            ComputeMetric = async (ctx, ct) =>
            {
                // Same zero-library guard as No Stone Unturned, and it also skips loading the
                // community snapshot.
                var totalSeries = await ctx.Kavita.Series.AsNoTracking().CountAsync(ct);
                if (totalSeries == 0)
                {
                    return 0;
                }
                var (reads, totals) = await LoadCommunitySeriesAsync(ctx, ct);
                // Distinct series that at least one member has finished, using the same completion
                // check as the other finished-series metrics.
                var completed = reads.Where(aggregate => AchievementMetrics.IsSeriesComplete(aggregate, totals))
                    .Select(aggregate => aggregate.SeriesId).Distinct().Count();
                // Floored like the opened percentage: 99 finished of 100 series gives 99 and
                // misses the 100% tier.
                return AsPercent(completed, totalSeries);
            },
        },
        new()
        {
            CategoryKey = "daily_quorum",
            Section = ServerAchievementSections.Rallies,
            DisplayName = "Quorum",
            Emoji = "🧑‍🤝‍🧑",
            MetricType = "daily_quorum_max",
            Formatter = new CountFormatter("Most Readers In A Day", "member", "members", "Gather", target => $"Have {target} members reading on the same day."),
            Thresholds = [2, 3, 5, 10, 20],
            KeyPrefix = "server.participation.daily-quorum",
            DisplayOrderBase = 500,
            ComputeMetric = GetMaxDistinctReadersPerDayAsync,
        },
        new()
        {
            CategoryKey = "readathon",
            Section = ServerAchievementSections.Rallies,
            DisplayName = "Read-a-thon",
            Emoji = "🔥",
            MetricType = "monthly_pages_read",
            Formatter = new CountFormatter("Pages This Month (Server Total)", "page", "pages", "Read", target => "Read " + Fmt(target) + " pages together this month.", true),
            Thresholds = [15000],
            KeyPrefix = "server.monthly.pages",
            DisplayOrderBase = 600,
            IsRepeatableMonthly = true,
            IsHidden = true,
            ComputeMetric = async (ctx, ct) =>
            {
                // The month is taken in the server's time zone and returned as UTC bounds, so a
                // read just after local midnight on the 1st belongs to the new month even when UTC
                // still shows the old one.
                var (monthStartUtc, nextMonthStartUtc) = KavitaTime.CurrentMonthBoundsUtc(ctx.TimeZone);
                // Half-open window: rows last modified at or after the month start and strictly
                // before the next month start, so a boundary instant falls in only one month. The
                // PagesRead of each such row goes into the capped sum.
                return await SumLongCappedAsync(
                    ctx.Kavita.AppUserProgresses.AsNoTracking()
                        .Where(progress => progress.LastModifiedUtc >= monthStartUtc && progress.LastModifiedUtc < nextMonthStartUtc),
                    progress => ((long)progress.PagesRead), ct);
            },
        },
        new()
        {
            CategoryKey = "chapter_drive",
            Section = ServerAchievementSections.Rallies,
            DisplayName = "Chapter Drive",
            Emoji = "📚",
            MetricType = "monthly_chapters_read",
            Formatter = new CountFormatter("Chapters This Month (Server Total)", "chapter", "chapters", "Read", target => "Read " + Fmt(target) + " chapters together this month.", true),
            Thresholds = [300],
            KeyPrefix = "server.monthly.chapters",
            DisplayOrderBase = 610,
            IsRepeatableMonthly = true,
            IsHidden = true,
            ComputeMetric = async (ctx, ct) =>
            {
                var (monthStartUtc, nextMonthStartUtc) = KavitaTime.CurrentMonthBoundsUtc(ctx.TimeZone);
                // Like Collective Chapters, but limited to rows last modified inside the current
                // local month; distinct (member, chapter) pairs make a chapter reread within the
                // month count once per member.
                return await ctx.Kavita.AppUserProgresses.AsNoTracking()
                    .Where(progress => progress.PagesRead > 0 && progress.LastModifiedUtc >= monthStartUtc && progress.LastModifiedUtc < nextMonthStartUtc)
                    .Select(progress => new { progress.AppUserId, progress.ChapterId })
                    .Distinct().CountAsync(ct);
            },
        },
        new()
        {
            CategoryKey = "monthly_quorum",
            Section = ServerAchievementSections.Rallies,
            DisplayName = "Monthly Quorum",
            Emoji = "🗳️",
            MetricType = "monthly_active_users",
            Formatter = new CountFormatter("Active Members This Month", "member", "members", "Rally", target => $"Get {target} members reading this month."),
            Thresholds = [5],
            KeyPrefix = "server.monthly.quorum",
            DisplayOrderBase = 620,
            IsRepeatableMonthly = true,
            IsHidden = true,
            ComputeMetric = async (ctx, ct) =>
            {
                var (monthStartUtc, nextMonthStartUtc) = KavitaTime.CurrentMonthBoundsUtc(ctx.TimeZone);
                // Any progress row touched this month marks its member as active, even one with no
                // pages read; members are counted once each.
                return await ctx.Kavita.AppUserProgresses.AsNoTracking()
                    .Where(progress => progress.LastModifiedUtc >= monthStartUtc && progress.LastModifiedUtc < nextMonthStartUtc)
                    .Select(progress => progress.AppUserId).Distinct().CountAsync(ct);
            },
        },
        new()
        {
            CategoryKey = "book_club",
            Section = ServerAchievementSections.Together,
            DisplayName = "Book Club",
            Emoji = "🫂",
            MetricType = "together_series_peak_readers",
            Formatter = new CountFormatter("Most Readers On One Series In A Week", "member", "members", "Gather",
                target => $"Have {target} members reading the same series within a week of each other."),
            Thresholds = [2, 3, 4, 5, 8],
            KeyPrefix = "server.together.book-club",
            DisplayOrderBase = 700,
            ComputeMetric = async (ctx, ct) =>
            {
                var community = await ctx.CommunityProgressAsync(ct);
                // ConcurrentReading yields a pair; Book Club uses the first value as its metric
                // and Side by Side uses the second, both from the same snapshot.
                var (atPeak, _) = TogetherMetrics.ConcurrentReading(community);
                return atPeak;
            },
        },
        new()
        {
            CategoryKey = "side_by_side",
            Section = ServerAchievementSections.Together,
            DisplayName = "Side by Side",
            Emoji = "👯",
            MetricType = "together_shared_series",
            Formatter = new CountFormatter("Series Read Side By Side", "series", "series", "Share",
                target => "Have two or more members reading the same series within a week of each other, on " + Fmt(target) + " different series.",
                true),
            Thresholds = [1, 3, 5, 10, 25, 50, 100],
            KeyPrefix = "server.together.side-by-side",
            DisplayOrderBase = 710,
            ComputeMetric = async (ctx, ct) =>
            {
                var community = await ctx.CommunityProgressAsync(ct);
                // Second value of the same ConcurrentReading pair that Book Club reads its peak
                // from.
                var (_, sharedSeries) = TogetherMetrics.ConcurrentReading(community);
                return sharedSeries;
            },
        },
        new()
        {
            CategoryKey = "genre_night",
            Section = ServerAchievementSections.Together,
            DisplayName = "Genre Night",
            Emoji = "🌃",
            MetricType = "together_genre_night",
            Formatter = new CountFormatter("Most Members On One Shelf In A Month", "member", "members", "Get",
                target => $"Get {target} members finishing series from the same genre shelf in one month."),
            Thresholds = [2, 3, 5, 8],
            KeyPrefix = "server.together.genre-night",
            DisplayOrderBase = 720,
            ComputeMetric = async (ctx, ct) =>
            {
                var community = await ctx.CommunityProgressAsync(ct);
                // Genre grouping comes from ctx.SeriesFacts and month boundaries from the server
                // time zone, both handed through to TogetherMetrics.
                return TogetherMetrics.BiggestGenreNight(community, ctx.SeriesFacts, ctx.TimeZone);
            },
        },
        new()
        {
            CategoryKey = "kindred_spirits",
            Section = ServerAchievementSections.Together,
            DisplayName = "Kindred Spirits",
            Emoji = "🧬",
            MetricType = "together_closest_pair",
            Formatter = new CountFormatter("Series Shared By The Closest Pair", "series", "series", "Reach",
                target => "Have two members who have both finished " + Fmt(target) + " of the same series."),
            Thresholds = [1, 5, 10, 25, 50, 100],
            KeyPrefix = "server.together.kindred-spirits",
            DisplayOrderBase = 730,
            ComputeMetric = async (ctx, ct) =>
            {
                var community = await ctx.CommunityProgressAsync(ct);
                // The shared-finish count is computed entirely by TogetherMetrics from the
                // snapshot; this family only exposes it.
                return TogetherMetrics.ClosestPairSharedFinishes(community);
            },
        },
        new()
        {
            CategoryKey = "passing_the_baton",
            Section = ServerAchievementSections.Together,
            DisplayName = "Passing the Baton",
            Emoji = "🏃",
            MetricType = "together_baton_passes",
            Formatter = new CountFormatter("Hand-Offs", "hand-off", "hand-offs", "Complete",
                target => "Have " + Fmt(target) + " series picked up by another member within a fortnight of someone finishing them.",
                true),
            Thresholds = [1, 5, 10, 25, 50, 100],
            KeyPrefix = "server.together.baton",
            DisplayOrderBase = 740,
            ComputeMetric = async (ctx, ct) =>
            {
                var community = await ctx.CommunityProgressAsync(ct);
                // Hand-off counting is left to TogetherMetrics; the value is used as returned.
                return TogetherMetrics.BatonPasses(community);
            },
        },
        new()
        {
            CategoryKey = "every_wing",
            Section = ServerAchievementSections.Feats,
            DisplayName = "Every Wing of the Library",
            Emoji = "🏛️",
            MetricType = "feat_every_wing",
            Formatter = FeatFormatter("Every Wing of the Library", "Read at least one series from every library on the server."),
            Thresholds = [1],
            KeyPrefix = "server.feat.every-wing",
            DisplayOrderBase = 900,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) =>
            {
                // Only libraries that contain at least one series are counted, so an empty library
                // is never required for the feat.
                var totalLibraries = await ctx.Kavita.Series.AsNoTracking().Select(series => series.LibraryId).Distinct().CountAsync(ct);
                if (totalLibraries == 0)
                {
                    // No series anywhere means there is no library to cover, and the feat stays 0
                    // instead of comparing 0 with 0.
                    return 0;
                }
                // Joins progress rows with pages read to their series and counts distinct library
                // ids; progress whose series id has no matching Series row drops out of the inner
                // join.
                var librariesRead = await ctx.Kavita.AppUserProgresses.AsNoTracking().Where(progress => progress.PagesRead > 0)
                    .Join(ctx.Kavita.Series.AsNoTracking(), progress => progress.SeriesId, series => series.Id, (_, series) => series.LibraryId).Distinct().CountAsync(ct);
                // Earned once the read libraries reach the number of libraries that hold series;
                // further libraries added later make the value drop back to 0 until they are read
                // too.
                return librariesRead >= totalLibraries ? 1 : 0;
            },
        },
        new()
        {
            CategoryKey = "full_house",
            Section = ServerAchievementSections.Feats,
            DisplayName = "Full House",
            Emoji = "🏠",
            MetricType = "feat_full_house",
            Formatter = FeatFormatter("Full House", "Get every single member reading on the same day."),
            Thresholds = [1],
            KeyPrefix = "server.feat.full-house",
            DisplayOrderBase = 910,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) =>
            {
                var totalUsers = await ctx.Kavita.Users.AsNoTracking().CountAsync(ct);
                // On a one-account server any day with a read would match the user count, so the
                // feat stays 0 until there are at least two accounts.
                if (totalUsers < 2)
                {
                    return 0;
                }
                var maxDailyReaders = await GetMaxDistinctReadersPerDayAsync(ctx, ct);
                // Distinct readers on the best local day are compared with every account on the
                // server, including accounts that have never read.
                return maxDailyReaders >= totalUsers ? 1 : 0;
            },
        },
        new()
        {
            CategoryKey = "all_hands",
            Section = ServerAchievementSections.Feats,
            DisplayName = "All Hands",
            Emoji = "🤝",
            MetricType = "feat_all_hands",
            Formatter = FeatFormatter("All Hands", "Get every single member reading within the same week."),
            Thresholds = [1],
            KeyPrefix = "server.feat.all-hands",
            DisplayOrderBase = 920,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) =>
            {
                var totalUsers = await ctx.Kavita.Users.AsNoTracking().CountAsync(ct);
                // Same two-account floor as Full House, for the same reason.
                if (totalUsers < 2)
                {
                    return 0;
                }
                var maxWeeklyReaders = await GetMaxDistinctReadersPerWeekAsync(ctx, ct);
                // Uses the best ISO week's distinct readers, so members reading on different days
                // of one week all count together.
                return maxWeeklyReaders >= totalUsers ? 1 : 0;
            },
        },
        new()
        {
            CategoryKey = "acclaimed_shelf",
            Section = ServerAchievementSections.Taste,
            DisplayName = "Acclaimed Shelf",
            Emoji = "🌟",
            MetricType = "acclaimed_series_community_finished",
            Formatter = new CountFormatter("Highly Rated Series Finished (Server)", "series", "series", "Finish", target => $"Have the community finish {target} different series rated {AcclaimedRating}+ on MangaBaka."),
            Thresholds = [5, 10, 25, 50, 100],
            KeyPrefix = "server.taste.acclaimed",
            DisplayOrderBase = 700,
            ComputeMetric = async (ctx, ct) =>
                await CountDistinctCommunityFinishedAsync(ctx, facts => facts.Rating is >= AcclaimedRating, ct),
        },
        new()
        {
            CategoryKey = "deep_archive",
            Section = ServerAchievementSections.Taste,
            DisplayName = "The Deep Archive",
            Emoji = "🏺",
            MetricType = "vintage_series_community_finished",
            Formatter = new CountFormatter("Pre-1990 Series Finished (Server)", "series", "series", "Finish", target => $"Have the community finish {target} different series that began publishing before {VintageYear}."),
            Thresholds = [1, 5, 10, 25],
            KeyPrefix = "server.taste.deep-archive",
            DisplayOrderBase = 710,
            ComputeMetric = async (ctx, ct) => await CountDistinctCommunityFinishedAsync(
                ctx, facts => facts.PublishedStartYear is > 0 and < VintageYear, ct),
        },
        new()
        {
            CategoryKey = "server_good_taste",
            Section = ServerAchievementSections.Feats,
            DisplayName = "The Server Has Taste",
            Emoji = "🎩",
            MetricType = "feat_server_good_taste",
            Formatter = FeatFormatter("The Server Has Taste",
                "Hold an average MangaBaka rating of " + Fmt(GoodTasteAverage) + "+ across everything the "
                + "community has finished (at least " + TasteAverageMinimum + " completions)."),
            Thresholds = [1],
            KeyPrefix = "server.feat.good-taste",
            DisplayOrderBase = 940,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) =>
            {
                var average = await GetCommunityAverageRatingAsync(ctx, ct);
                // A return of 0 for too few ratings can never reach 78, so no separate data check
                // is needed here.
                return average >= GoodTasteAverage ? 1 : 0;
            },
        },
        new()
        {
            CategoryKey = "server_trash_taste",
            Section = ServerAchievementSections.Feats,
            DisplayName = "The Server Has (Trash) Taste",
            Emoji = "🗑️",
            MetricType = "feat_server_trash_taste",
            Formatter = FeatFormatter("The Server Has (Trash) Taste",
                "Hold an average MangaBaka rating below " + Fmt(TrashTasteAverage) + " across everything the "
                + "community has finished (at least " + TasteAverageMinimum + " completions). No notes."),
            Thresholds = [1],
            KeyPrefix = "server.feat.trash-taste",
            DisplayOrderBase = 950,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) =>
            {
                var average = await GetCommunityAverageRatingAsync(ctx, ct);
                // The average > 0 test keeps the 0 that means "too few ratings" from passing the
                // below-65 check and earning the feat on a server with little data.
                return average > 0 && average < TrashTasteAverage ? 1 : 0;
            },
        },
        new()
        {
            CategoryKey = "critical_mass",
            Section = ServerAchievementSections.Feats,
            DisplayName = "Critical Mass",
            Emoji = "💥",
            MetricType = "feat_critical_mass",
            Formatter = FeatFormatter("Critical Mass",
                "Get " + CriticalMassReaders + " different readers to each finish the same series, rated "
                + CriticalMassRating + "+ on MangaBaka. Everyone read the good one."),
            Thresholds = [1],
            KeyPrefix = "server.feat.critical-mass",
            DisplayOrderBase = 960,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) => await SharedSeriesFeatAsync(
                ctx, facts => facts.Rating is >= CriticalMassRating, CriticalMassReaders, ct),
        },
        new()
        {
            CategoryKey = "studio_bait",
            Section = ServerAchievementSections.Feats,
            DisplayName = "Studio Bait",
            Emoji = "🎬",
            MetricType = "feat_studio_bait",
            Formatter = FeatFormatter("Studio Bait",
                "Get " + StudioBaitReaders + " different readers to each finish the same top-"
                + StudioBaitRank.ToString("N0") + " series that still has no anime. Somebody adapt it already."),
            Thresholds = [1],
            KeyPrefix = "server.feat.studio-bait",
            DisplayOrderBase = 970,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) => await SharedSeriesFeatAsync(
                ctx, facts => !facts.HasAnime && facts.IsRankedWithin(StudioBaitRank), StudioBaitReaders, ct),
        },
        new()
        {
            CategoryKey = "year_rounder_together",
            Section = ServerAchievementSections.Feats,
            DisplayName = "Year-Rounder, Together",
            Emoji = "🌍",
            MetricType = "feat_year_rounder_together",
            Formatter = FeatFormatter("Year-Rounder, Together",
                "As a community, read in all twelve months of a single calendar year."),
            Thresholds = [1],
            KeyPrefix = "server.feat.year-rounder",
            DisplayOrderBase = 930,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) =>
            {
                // Every progress row's LastModifiedUtc is loaded into memory, because local-date
                // conversion happens in code rather than in the query.
                var activityTimes = await ctx.Kavita.AppUserProgresses.AsNoTracking().Select(progress => progress.LastModifiedUtc).ToListAsync(ct);
                // Timestamps become local dates in the server time zone, are grouped by local
                // year, and the feat holds when any one year shows all twelve distinct months;
                // months spread across two years do not combine.
                var hasFullYear = activityTimes.Select(timestamp => KavitaTime.ToLocalDate(timestamp, ctx.TimeZone))
                    .GroupBy(date => date.Year).Any(yearGroup => yearGroup.Select(date => date.Month).Distinct().Count() == 12);
                return hasFullYear ? 1 : 0;
            },
        },
        new()
        {
            CategoryKey = "in_lockstep",
            Section = ServerAchievementSections.Feats,
            DisplayName = "In Lockstep",
            Emoji = "👣",
            MetricType = "feat_in_lockstep",
            Formatter = FeatFormatter("In Lockstep", "Have two members finish the same series on the same day."),
            Thresholds = [1],
            KeyPrefix = "server.feat.in-lockstep",
            DisplayOrderBase = 940,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) =>
            {
                var community = await ctx.CommunityProgressAsync(ct);
                // Same-day matching uses the server time zone, so two finishes on either side of
                // UTC midnight can still share a local day.
                return TogetherMetrics.AnySameDayFinish(community, ctx.TimeZone) ? 1 : 0;
            },
        },
        new()
        {
            CategoryKey = "full_table",
            Section = ServerAchievementSections.Feats,
            DisplayName = "Full Table",
            Emoji = "🍽️",
            MetricType = "feat_full_table",
            Formatter = FeatFormatter("Full Table", "Have every member finish at least one series from the same genre shelf."),
            Thresholds = [1],
            KeyPrefix = "server.feat.full-table",
            DisplayOrderBase = 950,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) =>
            {
                var totalUsers = await ctx.Kavita.Users.AsNoTracking().CountAsync(ct);
                // Without a second account, one member finishing anything would already cover
                // every member.
                if (totalUsers < 2)
                {
                    return 0;
                }
                var community = await ctx.CommunityProgressAsync(ct);
                // BiggestShelfTurnout reports the largest member turnout on one genre shelf from
                // ctx.SeriesFacts, and the feat needs it to reach the full account count.
                var biggestShelf = TogetherMetrics.BiggestShelfTurnout(community, ctx.SeriesFacts);
                return biggestShelf >= totalUsers ? 1 : 0;
            },
        },
        new()
        {
            CategoryKey = "lone_admin",
            Section = ServerAchievementSections.Feats,
            GroupName = "Solitude",
            DisplayName = "The Lone Admin",
            Emoji = "🗝️",
            MetricType = "feat_lone_admin",
            Formatter = new CountFormatter("Days As The Only Account", "day", "days", "Keep",
                target => $"Be the only account on the server for {target} days."),
            Thresholds = [30, 90, 365, 730],
            KeyPrefix = "server.solitude.lone-admin",
            DisplayOrderBase = 1000,
            IsFeatOfStrength = true,
            IsForwardOnly = true,
            ComputeMetric = async (ctx, ct) =>
            {
                var accountCount = await ctx.Kavita.Users.AsNoTracking().CountAsync(ct);
                // Any count other than exactly one, including an empty server, returns 0; adding a
                // second account drops the metric to 0.
                if (accountCount != 1)
                {
                    return 0;
                }
                // With a single account, the minimum Created value is that account's creation
                // time.
                var firstCreatedUtc = await ctx.Kavita.Users.AsNoTracking().MinAsync(user => user.Created, ct);
                // The count starts at the later of the epoch and the account's creation, converted
                // to UTC: an epoch 100 days ago and an account 400 days old give 100 days, which
                // meets the 30 and 90 tiers but not 365.
                var begunUtc = Max(ctx.RequireEpoch("feat_lone_admin"), KavitaTime.AsUtc(firstCreatedUtc));
                // Elapsed whole days, truncated, so 29.9 days still misses the 30-day tier.
                return WholeDaysSince(begunUtc);
            },
        },
        new()
        {
            CategoryKey = "long_watch",
            Section = ServerAchievementSections.Feats,
            GroupName = "Solitude",
            DisplayName = "The Long Watch",
            Emoji = "🕯️",
            MetricType = "feat_long_watch",
            Formatter = new CountFormatter("Longest Solo Stretch", "day", "days", "Hold",
                target => $"Have one member be the only person reading, {target} days running, on a server "
                    + "with other members on it."),
            Thresholds = [7, 14, 30, 90],
            KeyPrefix = "server.solitude.long-watch",
            DisplayOrderBase = 1010,
            IsFeatOfStrength = true,
            IsForwardOnly = true,
            ComputeMetric = async (ctx, ct) =>
            {
                var accountCount = await ctx.Kavita.Users.AsNoTracking().CountAsync(ct);
                // A single-account server has nobody else who could read, so a solo run there
                // counts for nothing and the metric is 0.
                if (accountCount < 2)
                {
                    return 0;
                }

                // The epoch key matches this family's MetricType, as with every RequireEpoch call
                // in this catalog.
                var epoch = ctx.RequireEpoch("feat_long_watch");
                var community = await ctx.CommunityProgressAsync(ct);
                // Only snapshot rows last modified on or after the epoch become (local day,
                // member) pairs for LongestSoloRun.
                return SolitudeMetrics.LongestSoloRun(community.Rows.Where(row => row.LastModifiedUtc >= epoch)
                    .Select(row => (row.LocalDay, row.UserId)));
            },
        },
        new()
        {
            CategoryKey = "ghost_town",
            Section = ServerAchievementSections.Feats,
            GroupName = "Solitude",
            DisplayName = "Ghost Town",
            Emoji = "🏚️",
            MetricType = "feat_ghost_town",
            Formatter = new CountFormatter("Longest Silence Broken", "day", "days", "Survive",
                target => $"Go {target} days with nobody reading at all — and then have somebody come back."),
            Thresholds = [14, 30, 60, 180],
            KeyPrefix = "server.solitude.ghost-town",
            DisplayOrderBase = 1020,
            IsFeatOfStrength = true,
            IsForwardOnly = true,
            ComputeMetric = async (ctx, ct) =>
            {
                var epoch = ctx.RequireEpoch("feat_ghost_town");
                var community = await ctx.CommunityProgressAsync(ct);
                // Only the local days of rows since the epoch are passed on; LongestClosedSilence
                // measures the gaps between them.
                return SolitudeMetrics.LongestClosedSilence(community.Rows.Where(row => row.LastModifiedUtc >= epoch)
                    .Select(row => row.LocalDay));
            },
        },
        new()
        {
            CategoryKey = "quiet_wing",
            Section = ServerAchievementSections.Feats,
            GroupName = "Solitude",
            DisplayName = "Quiet Wing",
            Emoji = "🚪",
            MetricType = "feat_quiet_wing",
            Formatter = FeatFormatter("Quiet Wing",
                "Have one member work substantially through a whole library that nobody else opens — while the others"
                + " are demonstrably reading elsewhere."),
            Thresholds = [1],
            KeyPrefix = "server.solitude.quiet-wing",
            DisplayOrderBase = 1030,
            IsFeatOfStrength = true,
            IsForwardOnly = true,
            ComputeMetric = async (ctx, ct) => await QuietWingAsync(ctx, ct),
        },
        new()
        {
            CategoryKey = "unshared_shelf",
            Section = ServerAchievementSections.Feats,
            GroupName = "Solitude",
            DisplayName = "Unshared Shelf",
            Emoji = "📕",
            MetricType = "feat_unshared_shelf",
            Formatter = new CountFormatter("Series Only One Member Opened", "series", "series", "Collect",
                target => $"Have {target} series picked up since we started counting that exactly one member "
                    + "has ever opened.",
                true),
            Thresholds = [5, 25, 100, 500],
            KeyPrefix = "server.solitude.unshared-shelf",
            DisplayOrderBase = 1040,
            IsFeatOfStrength = true,
            IsForwardOnly = true,
            ComputeMetric = async (ctx, ct) =>
            {
                // The epoch bounds both the reader check and which series may count below.
                var epoch = ctx.RequireEpoch("feat_unshared_shelf");
                var community = await ctx.CommunityProgressAsync(ct);

                // A server with fewer than two readers has no community to share a series within.
                if (community.Rows.Where(row => row.LastModifiedUtc >= epoch).Select(row => row.UserId).Distinct().Count() < 2)
                {
                    return 0;
                }

                // Groups reader-series entries by series and counts series whose earliest start by
                // anyone is on or after the epoch and that have exactly one distinct member; a
                // series first opened before the epoch stays out even if only one member ever read
                // it.
                return community.ReaderSeries.GroupBy(entry => entry.SeriesId)
                    .Count(seriesGroup => seriesGroup.Min(entry => entry.StartedUtc) >= epoch
                        && seriesGroup.Select(entry => entry.UserId).Distinct().Count() == 1);
            },
        },
        new()
        {
            CategoryKey = "held_the_door",
            Section = ServerAchievementSections.Feats,
            GroupName = "Solitude",
            DisplayName = "Held the Door",
            Emoji = "🚪",
            MetricType = "feat_held_the_door",
            Formatter = FeatFormatter("Held the Door",
                "Have the server's first reader keep the place going alone for its first 90 days, and then have "
                + "somebody else arrive."),
            Thresholds = [1],
            KeyPrefix = "server.solitude.held-the-door",
            DisplayOrderBase = 1050,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) =>
            {
                // Held the Door is not forward-only, so it looks at the whole snapshot rather than
                // rows since an epoch.
                var community = await ctx.CommunityProgressAsync(ct);
                // The earliest CreatedUtc on each member's rows stands in for that member's
                // creation time; members with no snapshot rows do not appear.
                var accountCreatedUtc = community.Rows.GroupBy(row => row.UserId)
                    .Select(group => group.Min(row => row.CreatedUtc));
                // The creation times and SolitudeMetrics.FoundingWindow go to HeldTheDoorAlone,
                // which decides the feat.
                return SolitudeMetrics.HeldTheDoorAlone(accountCreatedUtc, SolitudeMetrics.FoundingWindow) ? 1 : 0;
            },
        },
        new()
        {
            CategoryKey = "the_contraction",
            Section = ServerAchievementSections.Feats,
            GroupName = "Solitude",
            DisplayName = "The Contraction",
            Emoji = "🌘",
            MetricType = "feat_contraction",
            Formatter = FeatFormatter("The Contraction",
                "Go from a month with 5 or more members reading "
                + "straight into a month with exactly one."),
            Thresholds = [1],
            KeyPrefix = "server.solitude.contraction",
            DisplayOrderBase = 1060,
            IsFeatOfStrength = true,
            ComputeMetric = async (ctx, ct) =>
            {
                var community = await ctx.CommunityProgressAsync(ct);
                // Distinct members per (local year, month) from the rows' local days, so one
                // member with many rows in a month counts once.
                var readersByMonth = community.Rows.GroupBy(row => (row.LocalDay.Year, row.LocalDay.Month))
                    .ToDictionary(group => group.Key, group => group.Select(row => row.UserId).Distinct().Count());
                // The crowded-month threshold comes from SolitudeMetrics.CrowdedMonthReaders and
                // is applied inside Contracted.
                return SolitudeMetrics.Contracted(readersByMonth, SolitudeMetrics.CrowdedMonthReaders) ? 1 : 0;
            },
        },
        new()
        {
            CategoryKey = "reading_room_empty",
            Section = ServerAchievementSections.Feats,
            GroupName = "Solitude",
            DisplayName = "Reading Room, Empty",
            Emoji = "🪑",
            MetricType = "feat_reading_room_empty",
            Formatter = FeatFormatter("Reading Room, Empty",
                "Invite people. Have " + EmptyRoomAccounts + "+ accounts on the server and, for " + EmptyRoomDays
                + " days, be the only one who ever reads anything."),
            Thresholds = [1],
            KeyPrefix = "server.solitude.reading-room-empty",
            DisplayOrderBase = 1070,
            IsFeatOfStrength = true,
            IsForwardOnly = true,
            ComputeMetric = async (ctx, ct) =>
            {
                var epoch = ctx.RequireEpoch("feat_reading_room_empty");
                // This is checked before any query, so a young epoch costs no database work.
                if (WholeDaysSince(epoch) < EmptyRoomDays)
                {
                    return 0;
                }

                // Among accounts that still exist: an account deleted mid-window is a departure, not company.
                var allAccounts = await ctx.Kavita.Users.AsNoTracking().CountAsync(ct);
                // Fewer than three accounts fails even if the window and reading conditions would
                // hold.
                if (allAccounts < EmptyRoomAccounts)
                {
                    return 0;
                }

                // Distinct (member, chapter) pairs with pages read since the epoch, fetched into
                // memory so reader and chapter counts come from one list.
                var reads = await ctx.Kavita.AppUserProgresses.AsNoTracking()
                    .Where(progress => progress.PagesRead > 0 && progress.LastModifiedUtc >= epoch)
                    .Select(progress => new { progress.AppUserId, progress.ChapterId })
                    .Distinct().ToListAsync(ct);
                // True only when exactly one member read since the epoch; no reads at all gives
                // false.
                var soleReader = reads.Select(entry => entry.AppUserId).Distinct().Count() == 1;

                // Example: three accounts, an epoch 61 days old, and one member who read 30
                // distinct chapters in that time gives 1; with 29 chapters, or a second reader, it
                // gives 0.
                return soleReader && reads.Count >= EmptyRoomChapters ? 1 : 0;
            },
        },
        .. StewardshipAchievements.Families,
    ];

    /// <summary>
    /// C# runs static field initializers in textual order, so Families is already assigned when
    /// this engine is built from it; moving this field above Families would hand the engine null.
    /// </summary>
    public static readonly AchievementEngine Engine = new(Families, "server");

    /// <summary>
    /// True if at least one library is read, since the epoch, by exactly one member who has it to themselves: at
    /// least one other member can access it, every other member with access is reading elsewhere, and the sole reader
    /// has opened enough of its series.
    ///
    /// FORWARD-ONLY: only reads on or after <see cref="MetricContext.RequireEpoch"/> count, and the epoch must be at
    /// least <see cref="QuietWingMinDays"/> days old.
    /// </summary>
    private static async Task<int> QuietWingAsync(MetricContext ctx, CancellationToken ct)
    {
        var epoch = ctx.RequireEpoch("feat_quiet_wing");
        // Before QuietWingMinDays whole days have passed since the epoch, the feat stays 0 without
        // querying.
        if (WholeDaysSince(epoch) < QuietWingMinDays)
        {
            return 0;
        }

        // Reads with pages since the epoch are joined to their series to attach the library id,
        // then reduced to distinct (library, member, series) triples in the query.
        var readsSinceEpoch = await ctx.Kavita.AppUserProgresses.AsNoTracking()
            .Where(progress => progress.PagesRead > 0 && progress.LastModifiedUtc >= epoch)
            .Join(ctx.Kavita.Series.AsNoTracking(), progress => progress.SeriesId, series => series.Id,
                (progress, series) => new { series.LibraryId, progress.AppUserId, progress.SeriesId })
            .Distinct().ToListAsync(ct);
        // No reads since the epoch means no library can have a sole reader.
        if (readsSinceEpoch.Count == 0)
        {
            return 0;
        }

        // Every member with any read since the epoch in any library; used to confirm that the
        // other members with access are reading elsewhere.
        var readingSomewhere = readsSinceEpoch.Select(read => read.AppUserId).ToHashSet();
        // Series counted per library across the whole table, not only those read, so coverage is
        // measured against the full library.
        var totalSeriesPerLibrary = await ctx.Kavita.Series.AsNoTracking()
            .GroupBy(series => series.LibraryId)
            .Select(group => new { LibraryId = group.Key, Series = group.Count() })
            .ToDictionaryAsync(entry => entry.LibraryId, entry => entry.Series, ct);

        // Which members have access to each library.
        var libraryAccess = await ctx.Kavita.AppUserLibraries.AsNoTracking()
            .Select(access => new { access.LibraryId, access.UserId })
            .ToListAsync(ct);
        // Library-access rows grouped into a distinct member list per library.
        var accessByLibrary = libraryAccess.GroupBy(access => access.LibraryId)
            .ToDictionary(group => group.Key, group => group.Select(access => access.UserId).Distinct().ToList());

        // Libraries are checked one at a time and the first that passes every condition returns 1;
        // later libraries are not examined.
        foreach (var libraryGroup in readsSinceEpoch.GroupBy(read => read.LibraryId))
        {
            var readers = libraryGroup.Select(read => read.AppUserId).Distinct().ToList();
            // Exactly one distinct member may have read in this library since the epoch.
            if (readers.Count != 1)
            {
                continue;
            }

            var soleReader = readers[0];
            // A library with no access rows, or with only one member allowed in, cannot count.
            if (!accessByLibrary.TryGetValue(libraryGroup.Key, out var accessors) || accessors.Count < 2)
            {
                continue; // Not a shared library at all.
            }

            // Every other member with access must appear in readingSomewhere; one idle member
            // makes this library fail.
            if (accessors.Any(userId => userId != soleReader && !readingSomewhere.Contains(userId)))
            {
                continue; // Someone else with access is not reading anywhere.
            }

            // Distinct series the sole reader opened here since the epoch, checked against the
            // fixed minimum of 3.
            var distinctSeries = libraryGroup.Select(read => read.SeriesId).Distinct().Count();
            if (distinctSeries < QuietWingMinSeries)
            {
                continue;
            }

            // GetValueOrDefault yields 0 for a library missing from the per-library counts, and
            // such a library is skipped.
            var totalSeries = totalSeriesPerLibrary.GetValueOrDefault(libraryGroup.Key);
            if (totalSeries == 0)
            {
                continue;
            }

            // Integer cross-multiplication avoids division: 3 series in a 40-series library gives
            // 300 against 400 and is skipped, while 4 gives 400 against 400 and passes.
            if (distinctSeries * 100 < totalSeries * QuietWingMinCoveragePercent)
            {
                continue;
            }

            return 1;
        }

        // No library met every condition.
        return 0;
    }
}
