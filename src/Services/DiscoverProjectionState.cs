/*
 * Records here carry per-series facts taken from a discover projection, plus the outcome of
 * building that projection. The build result is made through three factories whose flag pairs tell
 * the cases apart, and only a skip carries no state.
 */
namespace KavitaDiscordWeb.Services;

public sealed record ProjectedRatedSeries(
    int KavitaSeriesId, int LibraryId, int MangaBakaSeriesId,
    double? Rating, int DisplayedRating, int? Year);

/// <summary>
/// Unlike the rated record, displayed rating may be null here, and a popularity rank is added.
/// </summary>
public sealed record ProjectedBrowseSortFacts(
    int KavitaSeriesId, int LibraryId, int MangaBakaSeriesId,
    double? Rating, int? DisplayedRating, int? Year, int? PopularityRank);

public sealed record ProjectedSeriesRef(int KavitaSeriesId, int LibraryId);

public sealed record DiscoverProjectionBuildResult(
    bool DidBuild,
    bool WasSkipped,
    string Message,
    KavitaDiscordWeb.Models.DiscoverProjectionState? State)
{
    /// <summary>
    /// DidBuild true; a missing build time prints as 0.0s.
    /// </summary>
    public static DiscoverProjectionBuildResult Built(KavitaDiscordWeb.Models.DiscoverProjectionState state) =>
        new(true, false,
            $"Projected {state.SeriesCount:N0} matched series ({state.RatedSeriesCount:N0} rated) and {state.PopularityShelfCount} popularity shelf/shelves in {state.LastBuildSeconds ?? 0:N1}s.",
            state);

    /// <summary>
    /// Both flags false, yet state is still returned.
    /// </summary>
    public static DiscoverProjectionBuildResult UpToDate(KavitaDiscordWeb.Models.DiscoverProjectionState state) =>
        new(false, false,
            $"Already current for this MangaBaka database: {state.SeriesCount:N0} matched series, built {state.BuiltAtUtc:u}.",
            state);

    public static DiscoverProjectionBuildResult Skipped(string message) =>
        new(false, true, message, null);
}
