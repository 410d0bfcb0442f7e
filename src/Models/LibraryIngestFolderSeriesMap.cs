namespace KavitaDiscordWeb.Models;

/// <summary>
/// A top folder of an ingest folder remembered as belonging to one series.
/// </summary>
public class LibraryIngestFolderSeriesMap
{
    public int Id { get; set; }
    public int LibraryIngestFolderMappingId { get; set; }
    public string TopFolderPath { get; set; } = string.Empty;
    public string SeriesName { get; set; } = string.Empty;
    public int? KavitaSeriesId { get; set; }
    public string Source { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public int? UpdatedByUserId { get; set; }
}
