namespace KavitaDiscordWeb.Services;

/// <summary>
/// Result of a recommendation generation attempt. When no groups are
/// returned, <see cref="Status"/> tells why: no library access
/// (<see cref="NoLibraryAccess"/>), no seedable history
/// (<see cref="NoReadingHistory"/>) or no matches (<see cref="NoRecommendations"/>).
/// </summary>
public sealed record RecommendationResult(
    IReadOnlyList<SeedGroup> Groups,
    RecommendationStatus Status)
{
    /// <summary>
    /// Groups are not checked here, so an empty list still reports Ok. Callers wanting a reason
    /// must use one of the shared results below.
    /// </summary>
    public static RecommendationResult Ok(IReadOnlyList<SeedGroup> groups) =>
        new(groups, RecommendationStatus.Ok);

    /// <summary>
    /// These shared results all carry no groups, so only Status tells them apart.
    /// </summary>
    public static readonly RecommendationResult NoLibraryAccess = new(
        Array.Empty<SeedGroup>(), RecommendationStatus.NoLibraryAccess);

    public static readonly RecommendationResult NoReadingHistory = new(
        Array.Empty<SeedGroup>(), RecommendationStatus.NoReadingHistory);

    /// <summary>
    /// Access and history were present, but no series matched.
    /// </summary>
    public static readonly RecommendationResult NoRecommendations = new(
        Array.Empty<SeedGroup>(), RecommendationStatus.NoRecommendations);
}

/// <summary>
/// Recommendations grouped by the seed series that produced them, so the UI
/// can explain "because you read X" instead of showing a single flat feed.
/// </summary>
public sealed record SeedGroup(
    int SeedSeriesId,
    string SeedName,
    string? SeedCoverImage,
    string? SeedLibraryAccentColor,
    IReadOnlyList<RecommendedSeries> Recommendations);

/// <summary>
/// One row in the recommendation list, with the library name and accent
/// colour used to display it.
///
/// SeedHitCount: how many seed series' recommender output included this
/// series.
/// </summary>
public sealed record RecommendedSeries(
    int SeriesId,
    string Name,
    string? CoverImage,
    string? LibraryName,
    string? LibraryAccentColor,
    double Score,
    int SeedHitCount);

/// <summary>
/// A single series card used by the discovery surface
/// (<see cref="DiscoveryShelf"/>). Carries the same library-accent
/// context as <see cref="RecommendedSeries"/>.
///
/// Unlike <see cref="RecommendedSeries"/> this has no <c>Score</c> or
/// <c>SeedHitCount</c>; discovery shelves are not ranked by similarity.
/// </summary>
public sealed record DiscoveryCard(
    int SeriesId,
    string Name,
    string? CoverImage,
    string? LibraryName,
    string? LibraryAccentColor,
    double? Rating,
    int? Year);

/// <summary>
/// A labelled row of <see cref="DiscoveryCard"/>s. One shelf corresponds to
/// one <see cref="DiscoveryShelfKind"/>.
/// </summary>
public sealed record DiscoveryShelf(
    DiscoveryShelfKind Kind,
    string Title,
    IReadOnlyList<DiscoveryCard> Cards);

/// <summary>
/// Inclusive band of displayed ratings. <see cref="Maximum"/> is <c>null</c>
/// for an open-ended band.
/// </summary>
public sealed record RatingBand(
    string Key,
    int Minimum,
    int? Maximum)
{
    /// <summary>
    /// Both ends are inclusive, and a null Maximum means no upper limit. With Minimum 4 and Maximum
    /// 5, ratings 4 and 5 fit but 6 does not. With Minimum 4 and no Maximum, any rating of 4 or
    /// more fits. If Minimum is above Maximum, no rating fits.
    /// </summary>
    public bool Contains(int displayedRating) =>
        displayedRating >= Minimum && (Maximum is null || displayedRating <= Maximum.Value);
}
