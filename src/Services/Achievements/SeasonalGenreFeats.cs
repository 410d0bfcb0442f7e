/*
 * Builds one single-tier Feat of Strength family per roster entry, earned by reading at least one
 * page of a series whose theme mask carries the entry's genre bit, in a progress row whose local
 * last-modified month equals the entry's month. The metric returns 0 or 1, while the timeline
 * lists matching rows so the award can be dated. Both paths return nothing before loading progress
 * when there are no series facts.
 */
namespace KavitaDiscordWeb.Services.Achievements;

using KavitaDiscordWeb.Models;

/// <summary>
/// Calendar-month genre feats: read a given genre inside its month. Each month contributes a
/// single-tier Feat of Strength.
/// </summary>
public static class SeasonalGenreFeats
{
    /// <summary>
    /// Month is compared against DateTime.Month, so it is 1 to 12.
    /// </summary>
    public sealed record SeasonalFeat(string Key, string DisplayName, string Emoji, string Goal, string ThemeKey, int Month);

    public static readonly IReadOnlyList<SeasonalFeat> Roster =
    [
        new("spooky_season", "Spooky Season", "🎃", "Read horror during October. Correct behaviour.", "horror", 10),
        new("season_of_love", "Season of Love", "💘", "Read romance during February.", "romance", 2),
        new("scifi_september", "Sci-Fi September", "🛰️", "Read sci-fi during September.", "scifi", 9),
        new("noirvember", "Noirvember", "🕯️", "Read a mystery during November.", "mystery", 11),
        new("midwinter_tales", "Midwinter Tales", "🎄", "Read fantasy during December — the long nights are for long stories.", "fantasy", 12),
        new("blossom_season", "Blossom Season", "🌸", "Read slice-of-life during April.", "sliceoflife", 4),
        new("beach_episode", "Beach Episode", "🏖️", "Read comedy during July.", "comedy", 7),
        new("ghost_month", "Ghost Month", "🏮", "Read something supernatural during August.", "supernatural", 8),
    ];

    /// <summary>
    /// ToList builds the families once, so the GenreThemes lookup runs once per entry. The index
    /// spaces display order by 5: Noirvember, at index 3, gets 1400 + 15 = 1415.
    /// </summary>
    public static IEnumerable<AchievementFamily> Families { get; } = Roster.Select((feat, index) =>
    {
        // The bit is captured by both compute closures below.
        long bit = GenreThemes.ByKey(feat.ThemeKey).Bit;
        return new AchievementFamily
        {
            CategoryKey = "seasonal." + feat.Key,
            Section = UserAchievementSections.Feats,
            GroupName = "Seasonal",
            DisplayName = feat.DisplayName,
            Emoji = feat.Emoji,
            MetricType = "seasonal_" + feat.Key,
            Formatter = new DelegateFormatter(feat.DisplayName, value => value >= 1 ? "Earned" : "Not yet",
                (current, target) => current >= target ? "Earned" : "Not yet",
                _ => feat.Goal, _ => "Earned"),
            Thresholds = new[] { 1 },
            KeyPrefix = "reading.seasonal." + feat.Key,
            DisplayOrderBase = 1400 + (index * 5),
            IsFeatOfStrength = true,
            ComputeMetric = (ctx, ct) => ReadThemeInMonthAsync(ctx, bit, feat.Month, ct),
            ComputeTimeline = (ctx, ct) => ReadThemeInMonthTimelineAsync(ctx, bit, feat.Month, ct),
        };
    }).ToList();

    private static async Task<IReadOnlyList<MetricEvent>> ReadThemeInMonthTimelineAsync(
        MetricContext ctx,
        long bit,
        int month,
        CancellationToken ct)
    {
        // With no series facts no row can pass the theme test, so progress is never loaded.
        if (ctx.SeriesFacts.Count == 0)
            return Array.Empty<MetricEvent>();

        var snapshot = await ctx.ProgressAsync(ct);
        // The month test uses local time, but each event carries the UTC time. Each matching row
        // gives an event of value 1, handed to MetricTimeline.Once with target 1.
        return MetricTimeline.Once(snapshot.Rows
            .Where(row => row.LocalLastModified.Month == month
                          && row.PagesRead > 0
                          && ctx.SeriesFacts.TryGetValue(row.SeriesId, out var facts)
                          && (facts.ThemeMask & bit) != 0)
            .Select(row => new MetricEvent(row.LastModifiedUtc, 1)), 1);
    }

    private static async Task<int> ReadThemeInMonthAsync(
        MetricContext ctx,
        long bit,
        int month,
        CancellationToken ct)
    {
        if (ctx.SeriesFacts.Count == 0) return 0;

        // The month is taken from the local last-modified time of each progress row.
        var snapshot = await ctx.ProgressAsync(ct);
        // Only the month is compared, so a matching row from any year's month counts. This
        // predicate must match the timeline's, or the award and its date would disagree.
        return snapshot.Rows.Any(row =>
            row.LocalLastModified.Month == month
            && row.PagesRead > 0
            && ctx.SeriesFacts.TryGetValue(row.SeriesId, out var facts)
            && (facts.ThemeMask & bit) != 0)
            ? 1 : 0;
    }
}
