namespace KavitaDiscordWeb.Models;

/// <summary>
/// One row per matched (Kavita series, MangaBaka series) pair — the atomic
/// unit the /discover projection table holds.
/// </summary>
public class DiscoverSeriesProjection
{
    public int Id { get; set; }
    public int KavitaSeriesId { get; set; }
    /// <summary>
    /// LibraryId is kept on the row so a library filter needs no join back to Kavita's series
    /// table.
    /// </summary>
    public int LibraryId { get; set; }
    public int MangaBakaSeriesId { get; set; }
    /// <summary>
    /// Rating and DisplayedRating are stored separately and both are nullable, so one being set
    /// says nothing about the other.
    /// </summary>
    public double? Rating { get; set; }
    public int? DisplayedRating { get; set; }
    public int? Year { get; set; }
    public int? PopularityRank { get; set; }
    public string? ContentRating { get; set; }
    public bool HasAnime { get; set; }

    /// <summary>
    /// Provenance tag recording how the pair was matched.
    /// </summary>
    public string MatchSource { get; set; } = string.Empty;

    public string? Status { get; set; }
    public int? PublishedStartYear { get; set; }
    public int? PublicationSpanYears { get; set; }
    public int? PopularityMomentum { get; set; }
}
