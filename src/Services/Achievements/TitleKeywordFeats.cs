/*
 * Declares a fixed roster of title-word feats and gives each a distinct power-of-two bit by its
 * roster position. Families turns every roster entry into a single-threshold feat family whose
 * metric is 0 or 1. MaskFor folds a series title into a bitmask of matching feats, and the metric
 * and timeline functions test that mask on the reader's finished series through HasKeyword. Roster
 * order therefore fixes both the bits and the display order.
 */
namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Feats for finishing a series whose title carries a given word. Each feat takes one bit of the
/// series' <see cref="SeriesFacts.TitleKeywordMask"/>, set once per sweep by
/// <see cref="SeriesFactsIndex"/> through <see cref="MaskFor"/>.
/// </summary>
public static class TitleKeywordFeats
{
    /// <summary>
    /// Words holds the lowercase words MaskFor compares against; Bit is zero until AssignBits sets
    /// it.
    /// </summary>
    public sealed record TitleKeywordFeat(string Key, string DisplayName, string Emoji, string Goal, IReadOnlyList<string> Words)
    {
        /// <summary>Set by AssignBits from roster position.</summary>
        public int Bit { get; init; }
    }

    /// <summary>
    /// Words are matched whole against the title's folded words, so "Dragon Ball" matches
    /// "dragon" but "Dragonfly" does not.
    /// </summary>
    public static readonly IReadOnlyList<TitleKeywordFeat> Roster = AssignBits(
    [
        new("dragon", "Here Be Dragons", "🐲", "Finish a series with a dragon in its title.", ["dragon", "dragons"]),
        new("demon", "Speak of the Devil", "😈", "Finish a series with a demon or devil in its title.", ["demon", "demons", "devil", "devils"]),
        new("king", "Long Live the King", "👑", "Finish a series with a king or queen in its title.", ["king", "kings", "queen", "queens"]),
        new("love", "Says So on the Cover", "💌", "Finish a series with love in its title.", ["love", "lovers"]),
        new("death", "Memento Mori", "💀", "Finish a series with death in its title.", ["death", "dead"]),
        new("girl", "Girl Next Door", "👧", "Finish a series with a girl in its title.", ["girl", "girls"]),
        new("world", "Whole Wide World", "🌍", "Finish a series with a world in its title.", ["world", "worlds"]),
        new("night", "After Dark", "🌙", "Finish a series with night in its title.", ["night", "nights", "midnight"]),
        new("sword", "Sharp Titles", "⚔️", "Finish a series with a sword or blade in its title.", ["sword", "swords", "blade", "blades"]),
        new("hero", "Titular Hero", "🦸", "Finish a series with a hero in its title.", ["hero", "heroes"]),
    ]);

    /// <summary>
    /// Built once from Roster; for "dragon" the keys are "title.dragon", "title_dragon" and
    /// "reading.title.dragon", and DisplayOrderBase runs 1300 for dragon, 1305 for demon, up to
    /// 1345 for hero at index 9. With the threshold at 1, a metric of 1 earns the feat.
    /// </summary>
    public static IEnumerable<AchievementFamily> Families { get; } = Roster.Select((feat, index) => new AchievementFamily
    {
        CategoryKey = "title." + feat.Key,
        Section = UserAchievementSections.Feats,
        GroupName = "Title words",
        DisplayName = feat.DisplayName,
        Emoji = feat.Emoji,
        MetricType = "title_" + feat.Key,
        Formatter = new DelegateFormatter(feat.DisplayName, value => value >= 1 ? "Earned" : "Not yet",
            (current, target) => current >= target ? "Earned" : "Not yet",
            _ => feat.Goal, _ => "Earned"),
        Thresholds = new[] { 1 },
        KeyPrefix = "reading.title." + feat.Key,
        DisplayOrderBase = 1300 + (index * 5),
        IsFeatOfStrength = true,
        ComputeMetric = (ctx, ct) => FinishedWithKeywordAsync(ctx, feat.Bit, ct),
        ComputeTimeline = (ctx, ct) => FinishedWithKeywordTimelineAsync(ctx, feat.Bit, ct),
    }).ToList();

    /// <summary>The bits of every feat whose words appear in the title; 0 for a blank title.</summary>
    public static int MaskFor(string? seriesName)
    {
        if (string.IsNullOrWhiteSpace(seriesName)) return 0;

        // Every non-letter, non-digit becomes a space: "Dragon-Ball Z!" folds to "dragon ball z "
        // and "King's Quest" to "king s quest", so "king" matches.
        var folded = new string(seriesName.Select(ch => char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ').ToArray());
        var words = folded.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);

        var mask = 0;
        foreach (var feat in Roster)
        {
            // One title can set several bits: "Demon King" sets demon (2) and king (4), giving a
            // mask of 6.
            if (feat.Words.Any(words.Contains)) mask |= feat.Bit;
        }
        return mask;
    }

    private static IReadOnlyList<TitleKeywordFeat> AssignBits(IReadOnlyList<TitleKeywordFeat> feats)
    {
        // At most 31 feats, so the highest bit is 1 << 30 and the sign bit of the int is never
        // used.
        if (feats.Count > 31) throw new InvalidOperationException(
            $"{feats.Count} title keyword feats declared, but the title keyword mask is a 32-bit int.");
        // with copies each record with its bit: index 0 gets 1, index 3 (love) gets 8.
        return feats.Select((feat, index) => feat with { Bit = 1 << index }).ToList();
    }

    private static async Task<int> FinishedWithKeywordAsync(MetricContext ctx, int bit, CancellationToken ct)
    {
        // With no series facts no series can carry a bit, so progress is not loaded.
        if (ctx.SeriesFacts.Count == 0) return 0;
        var snapshot = await ctx.ProgressAsync(ct);
        // 1 when any completed series in the snapshot has this feat's bit, otherwise 0, matching
        // the single threshold.
        return snapshot.SeriesAggregates.Any(aggregate =>
            AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals)
            && HasKeyword(ctx, aggregate.SeriesId, bit))
            ? 1 : 0;
    }

    private static async Task<IReadOnlyList<MetricEvent>> FinishedWithKeywordTimelineAsync(MetricContext ctx, int bit, CancellationToken ct)
    {
        if (ctx.SeriesFacts.Count == 0) return Array.Empty<MetricEvent>();
        // Uses the same HasKeyword test as the metric, so the timeline and the current value count
        // the same series.
        var finishes = await AchievementMetrics.FinishedSeriesEventsAsync(ctx, ct, aggregate => HasKeyword(ctx, aggregate.SeriesId, bit));
        return MetricTimeline.Once(finishes);
    }

    /// <summary>
    /// A series missing from SeriesFacts counts as having no keyword.
    /// </summary>
    private static bool HasKeyword(MetricContext ctx, int seriesId, int bit) =>
        ctx.SeriesFacts.TryGetValue(seriesId, out var facts) && (facts.TitleKeywordMask & bit) != 0;
}
