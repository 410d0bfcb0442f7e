namespace KavitaDiscordWeb.Models;

/// <summary>
/// A parsed title remembered as a name of a Kavita series in one library.
/// </summary>
public class LibraryIngestTitleAlias
{
    public int Id { get; set; }
    public int LibraryId { get; set; }
    public string NormalizedTitle { get; set; } = string.Empty;
    public string? RawTitleExample { get; set; }
    public int KavitaSeriesId { get; set; }
    public string? KavitaSeriesName { get; set; }
    public string Source { get; set; } = string.Empty;
    public string? Confidence { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public int? UpdatedByUserId { get; set; }
}
