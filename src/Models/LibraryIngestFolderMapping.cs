namespace KavitaDiscordWeb.Models;

/// <summary>
/// An ingest folder: new files dropped in it are scanned, matched to a series of one Kavita
/// library and imported there.
/// </summary>
public class LibraryIngestFolderMapping
{
    public int Id { get; set; }
    public int LibraryId { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public string? LocalPath { get; set; }
    public string? CompletedFolderPath { get; set; }
    public string? SkippedFolderPath { get; set; }
    public string? ConflictFolderPath { get; set; }
    public string? OnlineMarkerFileName { get; set; }
    public string? NamingMode { get; set; }
    public bool IsEnabled { get; set; }
    public bool AllowCreateNewSeriesFolders { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public int? UpdatedByUserId { get; set; }
    public DateTime? LastScannedAtUtc { get; set; }
    public string? LastScanStatus { get; set; }
    public string? LastScanMessage { get; set; }
}
