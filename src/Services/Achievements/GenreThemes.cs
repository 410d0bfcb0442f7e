/*
 * Maps free-form series tag names onto a fixed roster of genre themes and builds one shelf
 * achievement family per theme. Each theme owns one bit of a 64-bit mask. MaskFor folds a tag to
 * lowercase letters and digits, then ORs together the bits of every theme whose patterns occur in
 * it and whose excludes do not. Each family's metric and timeline delegates check a series'
 * ThemeMask against that theme's bit. Bits follow roster position, so reordering or inserting
 * entries in Roster changes which bit each theme holds.
 */
using System.Text;

namespace KavitaDiscordWeb.Services.Achievements;

public static class GenreThemes
{
    /// <summary>
    /// Bit is not a positional parameter, so it stays 0 until AssignBits sets it with a copy made
    /// through a with expression.
    /// </summary>
    public sealed record GenreTheme(string Key, string DisplayName, string GoalNoun, string Emoji,
        IReadOnlyList<string> Patterns, IReadOnlyList<string> Excludes)
    {
        public long Bit { get; init; }

        /// <summary>
        /// Expects an already folded tag, and compares it ordinally, so patterns must also be
        /// lowercase and unspaced. For example, "Mechanical" folds to "mechanical", which contains
        /// "mecha" but also the exclude "mechanic", so mecha does not match.
        /// </summary>
        public bool Matches(string foldedTag) =>
            Patterns.Any(pattern => foldedTag.Contains(pattern, StringComparison.Ordinal))
            && !Excludes.Any(exclude => foldedTag.Contains(exclude, StringComparison.Ordinal));
    }

    /// <summary>
    /// A null excludes argument becomes an empty array, so Matches never enumerates null.
    /// </summary>
    private static GenreTheme Theme(string key, string displayName, string goalNoun, string emoji, string[] patterns,
        string[]? excludes = null) => new(key, displayName, goalNoun, emoji, patterns, excludes ?? Array.Empty<string>());

    private static IReadOnlyList<GenreTheme> AssignBits(IReadOnlyList<GenreTheme> themes)
    {
        // C# masks a long shift count to its low six bits, so a 65th theme would get 1L << 64 == 1
        // and share the first theme's bit.
        if (themes.Count > 64) throw new InvalidOperationException(
            $"{themes.Count} genre themes declared, but the theme mask is a 64-bit long.");
        // Bit is 1 shifted by roster index: action at index 0 gets 1, and drama at index 3 gets 8.
        return themes.Select((theme, index) => theme with { Bit = 1L << index }).ToList();
    }

    /// <summary>
    /// The genre roster. Each entry is matched as a substring against a folded
    /// series tag name, so "Shounen" and "Shounen Ai" are deliberately distinct
    /// rows: "Shounen Ai" contains "shounen", hence the exclusion list.
    /// </summary>
    public static readonly IReadOnlyList<GenreTheme> Roster = AssignBits(new[]
    {
        Theme("action", "Fight Scene Enjoyer", "action", "💥", new[] { "action" }),
        Theme("adventure", "Wanderer", "adventure", "🧭", new[] { "adventure" }),
        Theme("comedy", "Comic Relief", "comedy", "😂", new[] { "comedy", "humor", "humour" }),
        Theme("drama", "Emotional Damage", "drama", "🎭", new[] { "drama" }),
        Theme("fantasy", "Sword & Sorcery", "fantasy", "🐉", new[] { "fantasy", "magic", "sorcery" }),
        Theme("horror", "Nightmare Fuel", "horror", "🩸", new[] { "horror", "zombie" }),
        Theme("mystery", "Armchair Detective", "mystery", "🔍", new[] { "mystery", "detective" }),
        Theme("romance", "Hopeless Romantic", "romance", "💕", new[] { "romance", "romantic" }),
        Theme("scifi", "Interstellar", "sci-fi", "🚀",
            new[] { "scifi", "sciencefict", "cyberpunk", "spaceopera", "dystopi", "apocalyp", "speculativefiction" }),
        Theme("sliceoflife", "Everyday Magic", "slice-of-life", "☕", new[] { "sliceoflife" }),
        Theme("supernatural", "Things That Go Bump", "supernatural", "👻",
            new[] { "supernatural", "paranormal", "occult", "vampire", "werewolf", "ghost" }),
        Theme("thriller", "Edge of the Seat", "thriller", "🔪", new[] { "thriller", "suspense" }),
        Theme("historical", "Time Traveller", "historical", "🏛\uFE0F", new[] { "historical", "history" }),
        Theme("psychological", "Mind Games", "psychological", "🧠", new[] { "psychological", "psychology" }),
        Theme("superhero", "Cape Enthusiast", "superhero", "🦸", new[] { "superhero" }),
        Theme("sports", "Team Player", "sports", "🏅", new[] { "sport" }),
        Theme("mecha", "Cockpit Hours", "mecha", "🤖", new[] { "mecha" }, excludes: new[] { "mechanic" }),
        Theme("isekai", "Frequent Flyer", "isekai", "🌀", new[] { "isekai", "reincarnation", "portalfantasy" }),
        Theme("crime", "Rap Sheet", "crime", "🕵\uFE0F", new[] { "crime", "noir", "gangster", "yakuza" }),
        Theme("tragedy", "Tearjerker", "tragedy", "🥀", new[] { "tragedy", "tragic" }),
        Theme("shounen", "Power of Friendship", "shounen", "🔥", new[] { "shounen", "shonen" },
            excludes: new[] { "shounenai", "shonenai" }),
        Theme("seinen", "The Grown-Ups' Table", "seinen", "🍶", new[] { "seinen" }),
        Theme("shoujo", "Sparkle Eyes", "shoujo", "🎀", new[] { "shoujo", "shojo" }, excludes: new[] { "shoujoai", "shojoai" }),
        Theme("josei", "Adult Problems", "josei", "🍷", new[] { "josei" }),
        Theme("ecchi", "Fan Service", "ecchi", "🌶\uFE0F", new[] { "ecchi" }),
        Theme("blgl", "Love Wins", "BL/GL", "🌈",
            new[] { "yaoi", "yuri", "shounenai", "shonenai", "shoujoai", "shojoai", "boyslove", "girlslove", "danmei" }),
    });

    /// <summary>
    /// Every string key is derived from theme.Key, and ordering steps by ten per roster index, so
    /// comedy at index 2 gets DisplayOrderBase 1020.
    /// </summary>
    public static IEnumerable<AchievementFamily> Families { get; } = Roster
        .Select((theme, index) => new AchievementFamily
        {
            CategoryKey = "genre." + theme.Key,
            Section = UserAchievementSections.Shelves,
            DisplayName = theme.DisplayName,
            Emoji = theme.Emoji,
            MetricType = "genre_" + theme.Key + "_series",
            Formatter = new CountFormatter(theme.DisplayName + " (" + theme.GoalNoun + " series finished)", "series", "series",
                "Finish", target => $"Finish {target} {theme.GoalNoun} series.", false),
            Thresholds = new[] { 1, 3, 5, 10, 25, 50 },
            KeyPrefix = "reading.genre." + theme.Key,
            DisplayOrderBase = 1000 + index * 10,
            ComputeMetric = (ctx, ct) => CountFinishedWithThemeAsync(ctx, theme.Bit, ct),
            ComputeTimeline = (ctx, ct) => FinishedWithThemeTimelineAsync(ctx, theme.Bit, ct),
        })
        .ToList();

    /// <summary>
    /// Epoch marks only the series' own completion moment, so the days of
    /// reading that completed it earn nothing. Matches CountFinishedWithThemeAsync's
    /// current snapshot, which counts the whole series the same instant.
    /// </summary>
    private static Task<IReadOnlyList<MetricEvent>> FinishedWithThemeTimelineAsync(MetricContext ctx, long bit, CancellationToken ct) =>
        ctx.SeriesFacts.Count > 0
            ? AchievementMetrics.FinishedSeriesEventsAsync(ctx, ct, aggregate =>
                ctx.SeriesFacts.TryGetValue(aggregate.SeriesId, out var facts) && (facts.ThemeMask & bit) != 0)
            : Task.FromResult<IReadOnlyList<MetricEvent>>(Array.Empty<MetricEvent>());

    /// <summary>Derived from current chapter totals, like <c>series_completed</c>, with which it stays consistent.</summary>
    private static async Task<int> CountFinishedWithThemeAsync(MetricContext ctx, long bit, CancellationToken ct)
    {
        // With no series facts no series can carry a theme, so the progress snapshot is never
        // loaded.
        if (ctx.SeriesFacts.Count == 0) return 0;
        var snapshot = await ctx.ProgressAsync(ct);
        // A series counts only if it is complete against the snapshot totals and also has facts
        // whose mask includes this bit. A completed series absent from SeriesFacts is not counted.
        return snapshot.SeriesAggregates.Count(aggregate =>
            AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals)
            && ctx.SeriesFacts.TryGetValue(aggregate.SeriesId, out var facts)
            && (facts.ThemeMask & bit) != 0);
    }

    /// <summary>
    /// Does a linear scan over the roster, and an unknown key throws instead of returning null.
    /// </summary>
    public static GenreTheme ByKey(string key) =>
        Roster.FirstOrDefault(theme => theme.Key == key)
        ?? throw new InvalidOperationException($"Unknown genre theme '{key}'.");

    /// <summary>
    /// Folds a tag name to letters and digits only, then matches. Kavita tags
    /// arrive as humanised display names rather than machine identifiers, so
    /// matching has to be insensitive to spaces, case and punctuation.
    /// </summary>
    public static long MaskFor(string tagName)
    {
        // Folding makes the tags "Sci-Fi", "sci fi" and "SCIFI" all become "scifi".
        var folded = Fold(tagName);
        // A tag with no letters or digits, such as "!!!", gets an empty mask without testing any
        // theme.
        if (folded.Length == 0) return 0;

        long mask = 0;
        foreach (var theme in Roster)
        {
            // One tag can set several bits: "Romantic Comedy" folds to "romanticcomedy" and sets
            // both romance and comedy.
            if (theme.Matches(folded)) mask |= theme.Bit;
        }
        return mask;
    }

    public static string Fold(string value)
    {
        // Null, empty and whitespace-only input all return an empty string, which MaskFor treats
        // as no match.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits, which are kept and
            // lowercased with invariant culture rules.
            if (char.IsLetterOrDigit(ch)) builder.Append(char.ToLowerInvariant(ch));
        }
        return builder.ToString();
    }
}
