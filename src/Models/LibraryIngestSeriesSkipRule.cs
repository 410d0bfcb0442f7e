namespace KavitaDiscordWeb.Models;

/// <summary>
/// A parsed title the ingest skips in one library.
/// </summary>
public class LibraryIngestSeriesSkipRule
{
    public int Id { get; set; }
    public int LibraryId { get; set; }
    public string NormalizedTitle { get; set; } = string.Empty;
    public string? RawTitleExample { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
