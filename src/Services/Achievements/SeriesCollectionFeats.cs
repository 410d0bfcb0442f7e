namespace KavitaDiscordWeb.Services.Achievements;

using KavitaDiscordWeb.Models;

/// <summary>
/// Named collections of titles a reader can finish. A collection is a Feat of Strength in the
/// reading catalogue: a single binary tier, earned once every member series is caught up.
///
/// Members are MangaBaka series ids, so completion resolves through the same matcher every
/// series-feat family uses.
/// </summary>
public static class SeriesCollectionFeats
{
    public sealed record Collection(string Key, string Name, string Emoji, string Flavor, IReadOnlyList<int> Members);

    public static readonly IReadOnlyList<Collection> Roster =
    [
        new("collection.big_three", "The Big Three", "🥇",
            "Caught up with One Piece, Naruto and Bleach — the three that defined a generation of Jump.",
            [377, 270, 2410]),

        new("collection.urasawa", "The Urasawa Files", "🕵️",
            "Read Monster, 20th Century Boys and Pluto. Nobody is who they said they were.",
            [10748, 4792, 11139]),

        new("collection.seinen_gauntlet", "The Seinen Gauntlet", "🗡️",
            "Read Berserk, Vagabond and Vinland Saga — three long arguments about violence, two of them unfinished.",
            [1692, 1566, 3248]),

        new("collection.golden_age_jump", "Golden Age of Jump", "📻",
            "Read Dragon Ball, Rurouni Kenshin, Yu Yu Hakusho and Fist of the North Star. You were there, or you have read like you were.",
            [997, 3513, 5380, 4059]),

        new("collection.new_jump", "The New Wave", "⚡",
            "Caught up with Chainsaw Man, Jujutsu Kaisen and Demon Slayer — the shelf built this decade.",
            [1677, 6199, 3403]),

        new("collection.takahashi", "Takahashi's Century", "🌗",
            "Read Ranma ½ and InuYasha — around a thousand chapters of one author's shape-shifting.",
            [9546, 11733]),

        new("collection.tournament_arc", "The Tournament Arc", "🏆",
            "Read Slam Dunk, Haikyu!! and Hajime no Ippo. Every game came down to the last point.",
            [13074, 8718, 206]),

        new("collection.uncomfortable", "Nothing Is Fine", "🫥",
            "Read Goodnight Punpun, Uzumaki and Made in Abyss. We are not going to ask how you are.",
            [1357, 6089, 2553]),

        new("collection.long_haul", "The Long Haul", "⏳",
            "Caught up with Detective Conan, Hajime no Ippo, Kochikame and Golgo 13 — four series that have each been running longer than most readers have been alive.",
            [2089, 206, 15654, 2292])
    ];

    /// <summary>
    /// Declared after Roster so it is initialized first. A Validate failure surfaces as a
    /// TypeInitializationException on first use of this class.
    /// </summary>
    public static IEnumerable<AchievementFamily> Families { get; } = BuildFamilies();

    private static IReadOnlyList<AchievementFamily> BuildFamilies()
    {
        Validate();
        // Display order follows Roster position, e.g. index 3 gives 1900 + 6 = 1906, so reordering
        // Roster reorders the collections.
        return Roster.Select((collection, index) => ToFamily(collection, 1900 + (index * 2))).ToList();
    }

    /// <summary>
    /// A member id that is not a roster series is a typo that would strand a collection forever.
    /// Caught at startup, not at presentation.
    /// </summary>
    public static void Validate()
    {
        // Every unknown member is gathered before throwing, so one startup failure reports all bad
        // ids at once. A series may belong to several collections, as 206 does.
        var unknown = Roster.SelectMany(collection => collection.Members
                .Where(member => !MangaSeriesFeats.ByMangaBakaId.ContainsKey(member))
                .Select(member => $"{collection.Key} → MangaBaka id {member}"))
            .ToList();

        if (unknown.Count > 0)
            throw new InvalidOperationException("Series collection feats reference series that are not in MangaSeriesFeats.Roster: "
                                                + string.Join(", ", unknown));
    }

    private static AchievementFamily ToFamily(Collection collection, int displayOrder) => new()
    {
        CategoryKey = collection.Key,
        Section = UserAchievementSections.Feats,
        GroupName = "Collections",
        DisplayName = collection.Name,
        Emoji = collection.Emoji,
        MetricType = collection.Key,
        // Binary award, so the normal crossing chain yields a single unlocked tier.
        Formatter = new DelegateFormatter(collection.Name, value => value >= 1 ? "Earned" : "Not yet",
            (current, target) => current >= target ? "Earned" : "Not yet",
            _ => collection.Flavor, _ => "Earned"),
        Thresholds = new[] { 1 },
        KeyPrefix = collection.Key,
        DisplayOrderBase = displayOrder,
        IsFeatOfStrength = true,
        ComputeMetric = (ctx, ct) => ComputeAsync(ctx, collection, ct),
    };

    private static async Task<int> ComputeAsync(MetricContext ctx, Collection collection, CancellationToken ct)
    {
        // Members are checked one at a time, in list order, and the check stops at the first that
        // is not caught up. A collection with no members would score 1.
        foreach (int memberId in collection.Members)
        {
            bool caughtUp = await MangaSeriesFeats.IsCaughtUpAsync(ctx, memberId, ct);
            if (!caughtUp) return 0;
        }

        return 1;
    }
}
