namespace KavitaDiscordWeb.Models;

/// <summary>
/// Staleness state for the /discover projection tables (DiscoverSeriesProjection,
/// DiscoverPopularitySnapshot). The projection is a pure function of the three
/// signatures below; the nightly rebuild job no-ops on a signature
/// match and the /discover page falls back to the live merge whenever
/// the stored signatures don't match the live DBs.
/// </summary>
public class DiscoverProjectionState
{
    public int Id { get; set; }

    /// <summary>
    /// The three signature columns are null until a build stores them. Changing any one of the live
    /// sources makes the stored projection stale, and /discover then uses the live merge.
    /// </summary>
    public string? MangaBakaDatabaseVersion { get; set; }

    public string? KavitaSignature { get; set; }

    public string? PopularityDatabaseVersion { get; set; }

    public DateTime? BuiltAtUtc { get; set; }

    /// <summary>
    /// These counts describe the last real build. A run that no-ops on a signature match leaves
    /// them as they were.
    /// </summary>
    public int SeriesCount { get; set; }

    public int RatedSeriesCount { get; set; }

    public int PopularityShelfCount { get; set; }

    public double? LastBuildSeconds { get; set; }

    /// <summary>
    /// The comic types the popularity snapshot covered when this
    /// projection was built (JSON array). A configured-types change
    /// diverges from this cover and forces a rebuild on the next run.
    /// </summary>
    public string PopularityTypesJson { get; set; } = "[]";

    /// <summary>
    /// The DiscoverProjection.FormatVersion the projection was built
    /// with. A mismatch with the bot's current constant flags the
    /// projection stale, forcing a rebuild on the next run.
    /// </summary>
    public int ProjectionFormatVersion { get; set; }
}
