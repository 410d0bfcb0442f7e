/*
 * Defines a fixed roster of manga series and turns each entry into a one-step feat achievement,
 * earned once the user has caught up with that series. Families maps every Roster entry through
 * ToFamily, whose ComputeMetric calls IsCaughtUpAsync with that entry's MangaBakaId.
 * IsCaughtUpAsync looks up catalog stats and a fetch shape for the id on the MetricContext. It
 * counts finished volumes from the user's completed volume ids, and finished loose chapters from
 * summed page progress. IsCaughtUp then accepts either a volume count or a chapter-equivalent
 * count, within a leeway that depends on whether the series is completed.
 */
namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Static initializers run in textual order, so Roster is filled before MangaBakaIds, ByMangaBakaId
/// and Families read it. Moving any of those three above Roster would make them read a null list
/// while the type initializes.
/// </summary>
public static class MangaSeriesFeats
{
    /// <summary>
    /// A series you can finish end-to-end, and the achievement for doing so.
    /// </summary>
    public static readonly IReadOnlyList<SeriesFeat> Roster =
    [
        new("series.feat.one_piece",              "One Piece",                    "🏴‍☠️", "Caught up with One Piece — 1,100+ chapters of pirates, and still sailing.",                           377,   13, 30013),
        new("series.feat.naruto",                 "Naruto",                       "🍥", "Read Naruto from the academy all the way to the end.",                                               270,   11, 30011),
        new("series.feat.bleach",                 "Bleach",                       "💀", "Saw Bleach through to the very last chapter.",                                                      2410, 12, 30012),
        new("series.feat.dragon_ball",            "Dragon Ball",                  "🐉", "Followed Goku across the whole of Dragon Ball.",                                                     997, 42, 30042),
        new("series.feat.gintama",                "Gintama",                      "🍬", "Read all of Gintama — jokes, arcs and all.",                                                         273, 44, 30044),
        new("series.feat.kingdom",                "Kingdom",                      "🏯", "Caught up with Kingdom — 800+ chapters of warring states.",                                          1797, 16765, 46765),
        new("series.feat.fairy_tail",             "Fairy Tail",                   "🧚", "Finished every chapter of Fairy Tail.",                                                              7983, 598, 30598),
        new("series.feat.hunter_x_hunter",        "Hunter × Hunter",              "🎴", "Caught up with Hunter × Hunter — hiatuses and all. Now you wait, like everyone else.",              677, 26, 30026),
        new("series.feat.inuyasha",               "InuYasha",                     "🏹", "Read all 558 chapters of InuYasha.",                                                                 11733, 676, 30676),
        new("series.feat.ranma",                  "Ranma ½",                      "🌊", "Finished Ranma ½ — every splash of it.",                                                              9546, 23, 30023),
        new("series.feat.rurouni_kenshin",        "Rurouni Kenshin",              "⚔️", "Read Rurouni Kenshin to the end of the Meiji era.",                                                  3513, 22, 30022),
        new("series.feat.yu_yu_hakusho",          "Yu Yu Hakusho",                "👻", "Finished Yu Yu Hakusho, ending and all.",                                                            5380, 53, 30053),
        new("series.feat.fist_north_star",        "Fist of the North Star",       "☄️", "Read all of Fist of the North Star. You are already finished.",                                       4059, 1149, 31149),
        new("series.feat.attack_on_titan",        "Attack on Titan",              "🧱", "Read Attack on Titan from the wall to the basement to the end.",                                     4024, 23390, 53390),

        new("series.feat.death_note",             "Death Note",                   "📓", "Finished Death Note. All according to keikaku.",                                                     1824, 21, 30021),
        new("series.feat.fullmetal_alchemist",    "Fullmetal Alchemist",          "⚗️", "Read the whole of Fullmetal Alchemist — equivalent exchange, paid in full.",                          8312, 25, 30025),
        new("series.feat.chainsaw_man",           "Chainsaw Man",                 "🔗", "Caught up with Chainsaw Man.",                                                                       1677, 116778, 105778),
        new("series.feat.jujutsu_kaisen",         "Jujutsu Kaisen",               "🖐️", "Read Jujutsu Kaisen through to the last chapter.",                                                    6199, 113138, 101517),
        new("series.feat.demon_slayer",           "Demon Slayer",                 "🌸", "Finished Demon Slayer, all 200-odd chapters.",                                                      3403, 96792, 87216),
        new("series.feat.my_hero_academia",       "My Hero Academia",             "💥", "Read My Hero Academia to the end. Plus Ultra.",                                                      7423, 75989, 85486),
        new("series.feat.one_punch_man",          "One-Punch Man",                "👊", "Caught up with One-Punch Man — the redraws included.",                                                725, 44347, 74347),
        new("series.feat.tokyo_ghoul",            "Tokyo Ghoul",                  "🩸", "Finished Tokyo Ghoul.",                                                                               2813, 33327, 63327),
        new("series.feat.spy_family",             "Spy × Family",                 "🥜", "Caught up with Spy × Family.",                                                                        1288, 119161, 108556),
        new("series.feat.promised_neverland",     "The Promised Neverland",       "🚪", "Read The Promised Neverland to the very last page.",                                                  5072, 100128, 87423),
        new("series.feat.black_clover",           "Black Clover",                 "🍀", "Caught up with Black Clover.",                                                                      1915, 86337, 86123),
        new("series.feat.dr_stone",               "Dr. Stone",                    "🧪", "Read all of Dr. Stone. Ten billion percent.",                                                         3762, 103897, 98416),
        new("series.feat.fire_force",             "Fire Force",                   "🔥", "Finished Fire Force.",                                                                              22256, 91037, 86310),
        new("series.feat.tokyo_revengers",        "Tokyo Revengers",              "🕰️", "Read Tokyo Revengers to the end of the last loop.",                                                  5391, 104565, 102988),
        new("series.feat.soul_eater",             "Soul Eater",                   "🌙", "Finished Soul Eater.",                                                                                10091, 908, 30908),
        new("series.feat.blue_lock",              "Blue Lock",                    "⚽", "Caught up with Blue Lock.",                                                                           83, 114745, 106130),
        new("series.feat.solo_leveling",          "Solo Leveling",                "🗝️", "Read Solo Leveling to the end.",                                                                     3397, 121496, 105398),
        new("series.feat.berserk",                "Berserk",                      "🗡️", "Caught up with the entire Berserk saga.",                                                            1692, 2, 30002),
        new("series.feat.vagabond",               "Vagabond",                     "🌊", "Read all of Vagabond — as far as it goes.",                                                            1566, 656, 30656),
        new("series.feat.vinland_saga",           "Vinland Saga",                 "⚓", "Caught up with Vinland Saga.",                                                                        3248, 642, 30642),
        new("series.feat.monster",                "Monster",                      "🚂", "Read every chapter of Monster.",                                                                      10748, 1, 30001),
        new("series.feat.20th_century_boys",      "20th Century Boys",           "🎸", "Finished 20th Century Boys and found out who it was.",                                                4792, 3, 30003),
        new("series.feat.pluto",                  "Pluto",                        "🤖", "Read all of Pluto.",                                                                                  11139, 745, 30745),
        new("series.feat.punpun",                 "Goodnight Punpun",             "🐦", "Read all of Goodnight Punpun. Are you all right?",                                                    1357, 4632, 34632),
        new("series.feat.dorohedoro",             "Dorohedoro",                   "🦎", "Finished Dorohedoro, gyoza and all.",                                                                 1331, 1133, 31133),
        new("series.feat.akira",                  "Akira",                        "🏍️", "Read Akira cover to cover.",                                                                          5317, 664, 30664),

        new("series.feat.nausicaa",               "Nausicaä of the Valley of the Wind", "🍃", "Read Miyazaki's Nausicaä — the manga, not the film.",                                             15456, 651, 30651),
        new("series.feat.blame",                  "Blame!",                     "🏗️", "Walked the whole of Blame! Mostly in silence.",                                                      12030, 149, 30149),
        new("series.feat.parasyte",               "Parasyte",                   "🖐️", "Finished Parasyte.",                                                                                 8082, 401, 30401),
        new("series.feat.golden_kamuy",           "Golden Kamuy",               "🐻", "Read all of Golden Kamuy. Hinna, hinna.",                                                             5719, 85968, 86559),
        new("series.feat.claymore",               "Claymore",                   "👁️", "Finished Claymore.",                                                                                 8654, 583, 30583),
        new("series.feat.beastars",               "Beastars",                   "🐺", "Read Beastars to the end.",                                                                          6803, 103701, 98587),
        new("series.feat.uzumaki",                "Uzumaki",                    "🌀", "Read all of Uzumaki. It goes round again.",                                                           6089, 436, 30436),
        new("series.feat.trigun",                 "Trigun",                     "🔫", "Finished Trigun.",                                                                                  10183, 703, 30703),
        new("series.feat.bakuman",                "Bakuman",                    "✏️", "Read all of Bakuman — a manga about making it, made.",                                               9765, 9711, 39711),
        new("series.feat.nana",                   "Nana",                       "🍓", "Read all of Nana that exists.",                                                                       11530, 28, 30028),
        new("series.feat.fruits_basket",          "Fruits Basket",              "🐀", "Finished Fruits Basket.",                                                                             2579, 102, 30102),
        new("series.feat.sailor_moon",            "Sailor Moon",                "🌙", "Read the whole of Sailor Moon.",                                                                      26984, 92, 30092),
        new("series.feat.skip_beat",              "Skip Beat!",                 "🎬", "Caught up with Skip Beat!",                                                                           4885, 610, 30610),
        new("series.feat.chihayafuru",            "Chihayafuru",                "🎴", "Read all 50 volumes of Chihayafuru.",                                                                 3488, 13245, 43245),
        new("series.feat.march_lion",             "March Comes in Like a Lion",  "🦁", "Caught up with March Comes in Like a Lion.",                                                          3347, 1224, 31224),
        new("series.feat.kaguya_sama",            "Kaguya-sama: Love is War",    "🧠", "Read Kaguya-sama to the end of the war.",                                                              7346, 90125, 86635),
        new("series.feat.yotsuba",                "Yotsuba&!",                  "🍀", "Caught up with Yotsuba&!, which is its own reward.",                                                 6766, 104, 30104),
        new("series.feat.made_in_abyss",          "Made in Abyss",              "🕳️", "Caught up with Made in Abyss. You may descend, but you may not return.",                             2553, 91941, 86551),
        new("series.feat.gto",                    "Great Teacher Onizuka",       "🏍️", "Read all of GTO.",                                                                                   3793, 336, 30336),
        new("series.feat.slam_dunk",              "Slam Dunk",                   "🏀", "Read Slam Dunk cover to cover.",                                                                     13074, 51, 30051),
        new("series.feat.haikyuu",                "Haikyu!!",                    "🏐", "Finished Haikyu!! — all 45 volumes.",                                                               8718, 35243, 65243),
        new("series.feat.detective_conan",        "Detective Conan",             "🔍", "Caught up with Detective Conan — 1,100+ chapters, and the boy is still seven.",                      2089, 1061, 31061),
        new("series.feat.hajime_no_ippo",         "Hajime no Ippo",              "🥊", "Caught up with Hajime no Ippo. 1,400 chapters and counting.",                                         206,  7, 30007),
        new("series.feat.kochikame",              "Kochikame",                  "🚓", "Read all 200 volumes of Kochikame. Forty years of it.",                                              15654, 733, 30733),
        new("series.feat.golgo_13",               "Golgo 13",                   "🎯", "Caught up with Golgo 13 — the longest-running manga still going.",                                    2292, 1298, 31298),
    ];

    /// <summary>
    /// Fraction of a series allowed as a round-up "leeway" for series still in publication.
    /// In the volume branch: 5% rounded up, capped at one volume.
    /// </summary>
    private const double CurrencyLeewayFraction = 0.05;

    /// <summary>
    /// Hard cap on the chapter branch's leeway for series still in publication.
    /// </summary>
    private const int CurrencyLeewayChapterCap = 10;

    /// <summary>
    /// Chapter leeway for completed series: 2% rounded up, capped at five chapters.
    /// </summary>
    private const double CompletedNoiseFraction = 0.02;

    /// <summary>
    /// Cap paired with CompletedNoiseFraction. For a completed series of 1,000 chapters, 2% rounds
    /// up to 20, and this cap cuts the leeway to 5, so 995 chapter-equivalents are needed.
    /// </summary>
    private const int CompletedNoiseChapterCap = 5;

    /// <summary>
    /// Builds one single-threshold family per feat. feat.Key serves as CategoryKey, MetricType and
    /// KeyPrefix alike. The lambdas capture this feat, so each family's ComputeMetric checks only
    /// its own MangaBakaId and its goal text is the feat's Flavor. displayOrder comes from Families
    /// and spaces entries two apart.
    /// </summary>
    private static AchievementFamily ToFamily(SeriesFeat feat, int displayOrder)
    {
        // Thresholds holds only 1, matching a metric that is only ever 0 or 1. Value and Progress
        // therefore read "Earned" at 1 or more and "Not yet" below.
        return new AchievementFamily
        {
            CategoryKey     = feat.Key,
            Section         = UserAchievementSections.Feats,
            GroupName       = "Caught up",
            DisplayName     = $"Caught Up: {feat.Name}",
            Emoji           = feat.Emoji,
            MetricType      = feat.Key,
            Formatter       = new DelegateFormatter(
                DisplayName:         $"Caught Up With {feat.Name}",
                Value:               value => value >= 1 ? "Earned" : "Not yet",
                Progress:            (current, target) => current >= target ? "Earned" : "Not yet",
                Goal:                _ => feat.Flavor,
                Milestone:           _ => "Earned"),
            Thresholds      = new[] { 1 },
            KeyPrefix       = feat.Key,
            DisplayOrderBase = displayOrder,
            IsFeatOfStrength = true,
            ComputeMetric   = (ctx, ct) => ComputeCaughtUpAsync(ctx, feat.MangaBakaId, ct),
        };
    }

    /// <summary>
    /// Turns the boolean check into the integer metric the family expects: 1 meets the single
    /// threshold of 1, and 0 leaves it unearned.
    /// </summary>
    private static async Task<int> ComputeCaughtUpAsync(MetricContext ctx, int mangaBakaId, CancellationToken ct)
    {
        // Any cancellation or failure from the context's lookups propagates from here unchanged,
        // because nothing in this chain catches exceptions.
        bool caughtUp = await IsCaughtUpAsync(ctx, mangaBakaId, ct);
        return caughtUp ? 1 : 0;
    }

    /// <summary>
    /// Checks whether the user has caught up with the series with the given MangaBaka id, from the
    /// volumes they completed and the pages they read in loose chapters.
    /// </summary>
    internal static async Task<bool> IsCaughtUpAsync(MetricContext ctx, int mangaBakaId, CancellationToken ct)
    {
        // Without catalog stats for the id, or with stats whose HasBar is false, the feat cannot
        // be earned. It returns false before any per-user data is fetched.
        if (!ctx.SeriesCatalogStats.TryGetValue(mangaBakaId, out var stats) || !stats.HasBar)
            return false;

        // The shape lists which of the user's volume and chapter ids belong to this series. A
        // missing or empty shape means nothing could count toward it, so the check stops here.
        if (!ctx.SeriesFeatShapes.TryGetValue(mangaBakaId, out var shape) || shape.IsEmpty)
            return false;

        // Only volumes that are both in the shape's RealVolumeIds and in the user's completed set
        // are counted. Completed volumes from other series are ignored.
        var completedVolumes = await ctx.CompletedVolumeIdsAsync(ct);
        int finishedVolumes = shape.RealVolumeIds.Count(completedVolumes.Contains);

        // Stays 0 when the series has no loose chapters, so IsCaughtUp then judges on volumes
        // alone.
        int finishedLooseChapters = 0;
        // Progress rows are fetched only when the shape has loose chapters, which skips that call
        // for volume-only series.
        if (shape.LooseChapterPages.Count > 0)
        {
            var progress = await ctx.ProgressAsync(ct);
            // One chapter may have several progress rows. Their PagesRead values are summed per
            // chapter before being compared with the chapter's page count.
            var pagesReadByChapter = new Dictionary<int, int>();
            foreach (var row in progress.Rows)
            {
                // Rows for chapters outside this series' loose chapters are skipped, so the
                // dictionary holds only relevant chapters.
                if (!shape.LooseChapterPages.ContainsKey(row.ChapterId))
                    continue;
                // For example, rows of 12 and 8 pages read for the same 20-page chapter sum to 20,
                // which later counts as finished.
                pagesReadByChapter[row.ChapterId] = pagesReadByChapter.GetValueOrDefault(row.ChapterId) + row.PagesRead;
            }
            // A loose chapter counts as finished when its summed pages read reach its page count.
            // Chapters with a page count of 0 or less never count, even if read.
            finishedLooseChapters = shape.LooseChapterPages.Count(entry =>
                entry.Value > 0 && pagesReadByChapter.TryGetValue(entry.Key, out int read) && read >= entry.Value);
        }

        // Both counts are passed to the pure criterion, which needs no context and can be called
        // directly with plain numbers.
        return IsCaughtUp(stats, finishedVolumes, finishedLooseChapters);
    }

    /// <summary>The two-branch finish criterion itself — deliberately not strict equality.</summary>
    internal static bool IsCaughtUp(SeriesCatalogStat stats, int finishedVolumes, int finishedLooseChapters)
    {
        // Volume branch. It runs only when the catalog knows a final volume and the user has
        // finished at least one volume of the shape; otherwise control falls to the chapter
        // branch.
        if (stats.FinalVolume > 0 && finishedVolumes > 0)
        {
            // A completed series needs every volume. A series still in publication gets ceil(5%)
            // of its volumes, but the cap of 1 makes that exactly one volume for any FinalVolume
            // of 1 or more. With 40 volumes, ceil(2) = 2, capped to 1, so 39 finished volumes are
            // enough.
            int volumeLeeway = stats.IsCompleted
                ? 0
                : Math.Min((int)Math.Ceiling(stats.FinalVolume * CurrencyLeewayFraction), 1);
            if (finishedVolumes >= stats.FinalVolume - volumeLeeway)
                return true;
        }

        // Chapter branch. It is tried whenever the volume branch did not return true, including
        // when no volume is finished but loose chapters are.
        if (stats.TotalChapters > 0)
        {
            // A completed series gets 2% rounded up, capped at 5; one still running gets 5%
            // rounded up, capped at 10. For example, a completed 120-chapter series gets ceil(2.4)
            // = 3. A running 1,100-chapter series gets 55, capped to 10, so it needs 1,090.
            int chapterLeeway = stats.IsCompleted
                ? Math.Min((int)Math.Ceiling(stats.TotalChapters * CompletedNoiseFraction), CompletedNoiseChapterCap)
                : Math.Min((int)Math.Ceiling(stats.TotalChapters * CurrencyLeewayFraction), CurrencyLeewayChapterCap);
            // Finished volumes are converted to chapters using the series' average chapters per
            // volume. When FinalVolume is 0, volumes count for nothing here and only loose
            // chapters matter.
            double chaptersPerVolume = stats.FinalVolume > 0
                ? (double)stats.TotalChapters / stats.FinalVolume
                : 0.0;
            // Trace for a running series of 100 chapters in 10 volumes, with 8 volumes and 15
            // loose chapters finished. The volume branch needs 9 and fails. Here 8 × 10 + 15 = 95,
            // and 95 ≥ 100 − 5 holds, so the user has caught up.
            double effectiveFinished = finishedVolumes * chaptersPerVolume + finishedLooseChapters;
            // The comparison is done in double, so a fractional chapters-per-volume value is not
            // truncated before it is checked.
            if (effectiveFinished >= stats.TotalChapters - chapterLeeway)
                return true;
        }

        // Reached when neither branch applies or neither count is high enough, including when both
        // the final volume and the total chapters are unknown.
        return false;
    }

    /// <summary>Manga-Baka ids across the whole roster that need its catalog fetch-shape resolved.</summary>
    public static IReadOnlyList<int> MangaBakaIds { get; } =
        Roster.Select(feat => feat.MangaBakaId).Where(id => id > 0).Distinct().ToList();

    /// <summary>
    /// MangaBaka id → <see cref="SeriesFeat"/>, built from the same <see cref="Roster"/> the
    /// achievement families are, so the two can't drift.
    /// </summary>
    public static IReadOnlyDictionary<int, SeriesFeat> ByMangaBakaId { get; } =
        Roster.ToDictionary(feat => feat.MangaBakaId);

    /// <summary>
    /// Display order follows Roster position: the first feat gets 2000, the next 2002, and so on.
    /// Reordering Roster reorders the displayed feats. The list is materialized once, so every read
    /// sees the same family instances.
    /// </summary>
    public static IEnumerable<AchievementFamily> Families { get; } =
        Roster.Select((feat, index) => ToFamily(feat, 2000 + index * 2)).ToList();

    /// <summary>
    /// Holds three ids per series. MalId and AniListId default to 0 when omitted. Lookups key on
    /// MangaBakaId, which must be unique across Roster: ByMangaBakaId uses ToDictionary, which
    /// throws on a repeated key while the type initializes.
    /// </summary>
    public sealed record SeriesFeat(string Key, string Name, string Emoji, string Flavor, int MangaBakaId, int MalId = 0, int AniListId = 0);
}
