namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// A themed section of the achievement catalogue and its matching top-of-page dashboard tile.
/// </summary>
/// <param name="Key">
/// Stable identifier. <see cref="UserAchievementCatalog"/> and <see cref="ServerAchievementCatalog"/> tag every achievement, burst tier and
/// server achievement with one of these keys, so adding a section here and tagging its members is
/// all it takes.
/// </param>
/// <param name="Title">Display title, used for both the dashboard tile and the page's section heading.</param>
/// <param name="Emoji">Emoji drawn next to the title.</param>
/// <param name="Blurb">Short subtitle under the title; also appears on the collapsed dashboard tile.</param>
/// <param name="DisplayOrder">Sort position on both the gallery page and the dashboard.</param>
/// <param name="IsFeats">
/// True for the separate, opt-in Feats section: feats sit outside the tier ladders and are excluded
/// from the points total and the overall-completion denominator.
/// </param>
public sealed record AchievementSection(
    string Key, string Title, string Emoji, string Blurb, int DisplayOrder, bool IsFeats = false);

/// <summary>
/// The catalogue sections for the per-user gallery. Every group in <see cref="UserAchievementCatalog"/>
/// carries one of these keys.
/// </summary>
public static class UserAchievementSections
{
    /// <summary>
    /// Orders step by 10, leaving gaps so a section can be slotted between two others without
    /// renumbering, as Stewardship does at 45.
    /// </summary>
    public static readonly AchievementSection Milestones = new(
        Key: "milestones", Title: "Milestones", Emoji: "📖",
        Blurb: "The running totals — books, pages, chapters and words, added up over everything you have read.",
        DisplayOrder: 10);

    public static readonly AchievementSection Dedication = new(
        Key: "dedication", Title: "Dedication", Emoji: "🔥",
        Blurb: "Streaks, marathons, and the months you kept showing up.",
        DisplayOrder: 20);

    /// <summary>
    /// The trailing U+FE0F is the emoji variation selector, asking for the colour emoji glyph
    /// rather than a plain text symbol for the preceding character.
    /// </summary>
    public static readonly AchievementSection Collection = new(
        Key: "collection", Title: "Collection", Emoji: "🗂\uFE0F",
        Blurb: "Breadth and completion — series finished, libraries explored, shelves cleared.",
        DisplayOrder: 30);

    /// <summary>
    /// Key and title differ here. The catalogue tags by key, so the title can change freely, but
    /// changing the key means retagging every member.
    /// </summary>
    public static readonly AchievementSection Curation = new(
        Key: "curation", Title: "Notes & Ratings", Emoji: "⭐",
        Blurb: "Ratings, reviews, annotations and bookmarks — the marks you leave behind.",
        DisplayOrder: 40);

    public static readonly AchievementSection Moments = new(
        Key: "moments", Title: "Moments", Emoji: "🕰\uFE0F",
        Blurb: "One-off moments: the odd hours and particular days you happened to be reading.",
        DisplayOrder: 50);

    public static readonly AchievementSection Shelves = new(
        Key: "shelves", Title: "Genre Shelves", Emoji: "🎭",
        Blurb: "One shelf per genre, filled by the series you finish. A series counts on every shelf " +
               "it belongs to — a horror mystery lands on both.",
        DisplayOrder: 60);

    public static readonly AchievementSection Taste = new(
        Key: "taste", Title: "Taste & Trends", Emoji: "📈",
        Blurb: "What the wider manga world makes of your shelf — how well rated it is, how obscure, how old, " +
               "and how much of it is still being written.",
        DisplayOrder: 70);

    /// <summary>
    /// Placed at 90, after every tiered section, and flagged IsFeats so its members stay out of the
    /// points total and the completion denominator.
    /// </summary>
    public static readonly AchievementSection Feats = new(
        Key: "feats", Title: "Feats of Strength", Emoji: "🏆", IsFeats: true,
        Blurb: "Rare, hidden moments — discovered, not grinded. Unearned feats stay invisible, so there is " +
               "no checklist to complete. They don't count toward the tiers above.",
        DisplayOrder: 90);

    /// <summary>
    /// Listed in ascending DisplayOrder, so walking the list gives page order without sorting.
    /// </summary>
    public static readonly IReadOnlyList<AchievementSection> All =
    [
        Milestones, Dedication, Collection, Curation, Moments, Shelves, Taste, Feats
    ];
}

/// <summary>
/// The catalogue sections for the server-wide gallery, where everything measures the collective
/// reading rather than one person.
/// </summary>
public static class ServerAchievementSections
{
    public static readonly AchievementSection Community = new(
        Key: "community", Title: "Community", Emoji: "👥",
        Blurb: "How many readers are here, and how much shelf space they share.",
        DisplayOrder: 10);

    public static readonly AchievementSection Collective = new(
        Key: "collective", Title: "Collective Reading", Emoji: "📚",
        Blurb: "Everything this server has read, added together.",
        DisplayOrder: 20);

    /// <summary>
    /// Server achievements are tagged with the key "voice", not with anything derived from the
    /// title.
    /// </summary>
    public static readonly AchievementSection Voice = new(
        Key: "voice", Title: "Ratings & Notes", Emoji: "⭐",
        Blurb: "What the community has said about what it read.",
        DisplayOrder: 30);

    public static readonly AchievementSection Library = new(
        Key: "library", Title: "The Library", Emoji: "🗄\uFE0F",
        Blurb: "How thoroughly the shelves themselves have been worked through.",
        DisplayOrder: 40);

    /// <summary>
    /// 45 puts this between The Library at 40 and Rallies at 50.
    /// </summary>
    public static readonly AchievementSection Stewardship = new(
        Key: "stewardship", Title: "Stewardship", Emoji: "🧰",
        Blurb: "The shelves as physical objects — how much disk they take up, what has been " +
               "corrected by hand, and what has been handed out to read.",
        DisplayOrder: 45);

    public static readonly AchievementSection Rallies = new(
        Key: "rallies", Title: "Rallies", Emoji: "📣",
        Blurb: "Days and months when the whole server turned up at once.",
        DisplayOrder: 50);

    public static readonly AchievementSection Together = new(
        Key: "together", Title: "Read Together", Emoji: "🫂",
        Blurb: "Readers overlapping on purpose or by accident — the same series in the same week, " +
               "the same shelf in the same month, and the pairs whose shelves look alike.",
        DisplayOrder: 60);

    /// <summary>
    /// Title and emoji repeat the per-user Taste section, but the key carries a "server-" prefix so
    /// it never collides with the user key "taste". Feats below does the same.
    /// </summary>
    public static readonly AchievementSection Taste = new(
        Key: "server-taste", Title: "Taste & Trends", Emoji: "📈",
        Blurb: "What this server collectively reads, measured against how the rest of the " +
               "world rates it.",
        DisplayOrder: 70);

    public static readonly AchievementSection Feats = new(
        Key: "server-feats", Title: "Feats of Strength", Emoji: "🏆", IsFeats: true,
        Blurb: "Server-wide moments that only count once they actually happen.",
        DisplayOrder: 90);

    /// <summary>
    /// Also listed in ascending DisplayOrder.
    /// </summary>
    public static readonly IReadOnlyList<AchievementSection> All =
    [
        Community, Collective, Voice, Library, Stewardship, Rallies, Together, Taste, Feats
    ];
}
