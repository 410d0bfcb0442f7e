namespace KavitaDiscordWeb.Services;

/// <summary>
///     The MangaBaka content-rating ladder, kept here rather than as string literals scattered across
///     endpoints and views. The order reads from milder to more explicit.
/// </summary>
public static class ContentRatingLadder
{
	// The tiers, in the order they read from "all ages" to "explicit".
	public const string Safe = "safe";
	public const string Suggestive = "suggestive";
	public const string Erotica = "erotica";
	public const string Pornographic = "pornographic";

	// The ceiling an account that has never chosen one starts at.
	public const string DefaultCeiling = Safe;

	// The loosest ceiling an account can pick. Pornographic is deliberately not selectable.
	public const string LoosestSelectableCeiling = Erotica;

	// Mild to extreme.
	private static readonly string[] Ordered = [Safe, Suggestive, Erotica, Pornographic];
	/// <summary>
	/// This comes from Ordered, so reordering the ladder keeps the clamp in step. Today it is 2.
	/// </summary>
	private static readonly int LoosestSelectableRank = Array.IndexOf(Ordered, Erotica);

	/// <summary>
	///     Human copy for each of the three selectable ratings. "Pornographic" is deliberately not among them.
	/// </summary>
	public static IReadOnlyList<ContentRatingTier> SelectableTiers { get; } =
	[
		new ContentRatingTier(Safe,
			"Only what's rated safe",
			"The strictest setting. Note that MangaBaka files mild violence under \"suggestive\", so this hides a " +
			"fair amount of ordinary action and shonen along with everything else."),
		new ContentRatingTier(Suggestive,
			"Allow mild content",
			"Adds everything MangaBaka rates suggestive — mostly violence, fanservice and innuendo. Still hides " +
			"anything sexually explicit."),
		new ContentRatingTier(Erotica,
			"Allow erotica",
			"The loosest setting. Adds sexually explicit series; the most graphic tier stays hidden whenever Safe " +
			"Mode is on, as do libraries an admin marked NSFW. To see everything, turn Safe Mode off.")
	];

	/// <summary>
	///     The rank of a tier value, or null for anything that isn't one of the known tiers (including an empty value
	///     or "unrated"). Callers should treat null as unknown rather than as "safe".
	/// </summary>
	public static int? RankOf(string? contentRating)
	{
		// Blank or whitespace input stops here, so Trim never runs on null.
		if (string.IsNullOrWhiteSpace(contentRating))
			return null;

		// Ordered is tiny and the comparison is cheap, so this isn't worth caching; it also keeps the tiers authoritative in one place.
		var index = Array.FindIndex(Ordered, tier => string.Equals(tier, contentRating.Trim(), StringComparison.OrdinalIgnoreCase));
		// FindIndex gives -1 for no match, which becomes null rather than a rank.
		return index >= 0 ? index : null;
	}

	/// <summary>
	///     The rank of an account's chosen content-rating ceiling. An unrecognised value reads as the strictest tier,
	///     and anything looser than <see cref="LoosestSelectableCeiling"/> is clamped to it.
	/// </summary>
	public static int CeilingRankOf(string? ceiling)
	{
		// Unknown values rank 0, the strictest tier, and anything past Erotica drops to it:
		// "pornographic" ranks 3 and becomes 2, and "unrated" becomes 0.
		return Math.Min(RankOf(ceiling) ?? 0, LoosestSelectableRank);
	}

	/// <summary>
	///     Maps a ceiling preference onto a recognised, selectable value, defaulting to the strictest tier for anything
	///     unrecognised.
	/// </summary>
	public static string NormalizeCeiling(string? ceiling)
	{
		// CeilingRankOf only returns 0 to LoosestSelectableRank, so this index is always in range.
		return Ordered[CeilingRankOf(ceiling)];
	}

	/// <summary>Human copy for whatever value is already stored there, falling back to the same default as above.</summary>
	public static string DescribeCeiling(string? ceiling)
	{
		var normalized = NormalizeCeiling(ceiling);
		// First cannot throw here, because the normalized value is always Safe, Suggestive or
		// Erotica, and each has an entry. A selectable rank without a matching entry would throw.
		return SelectableTiers.First(tier => tier.Value == normalized).Label;
	}
}

/// <summary>
///     One of the three ratings an account can choose between.
/// </summary>
/// <param name="Value">The stored tier string.</param>
/// <param name="Label">The short name shown for this ceiling.</param>
/// <param name="Description">What this ceiling actually means, in up to two sentences.</param>
public sealed record ContentRatingTier(string Value, string Label, string Description);
