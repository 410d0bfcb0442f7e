namespace KavitaDiscordWeb.Models;

/// <summary>
/// What an import run did with one file: where it went, how it was converted and the sizes.
/// </summary>
public class LibraryIngestProcessingRecord
{
    public int Id { get; set; }
    public int ImportRunId { get; set; }
    public int? IngestItemId { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public string DestinationPath { get; set; } = string.Empty;
    public long OriginalSizeBytes { get; set; }
    public long FinalSizeBytes { get; set; }
    public long SpaceSavedBytes { get; set; }
    public long ProcessingTimeMs { get; set; }
    public string ConversionResult { get; set; } = string.Empty;
    public DateTime ProcessedAtUtc { get; set; }
    public string Outcome { get; set; } = string.Empty;
    public string? FailureReason { get; set; }
    public string? ErrorDetail { get; set; }
    public string? ContainerPath { get; set; }
    public string? ContainerEntryName { get; set; }
}
