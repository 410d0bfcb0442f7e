/*
 * Plain record of one ingest file from discovery through parsing and matching to import; it holds
 * only data, and text fields such as Status, MatchMethod and the Parsed values are free strings
 * with no checks here.
 */
namespace KavitaDiscordWeb.Models;

/// <summary>
/// One file found in an ingest folder: what its name parses to, which series it goes to, and
/// where it stands on its way into the library.
/// </summary>
public class LibraryIngestItem
{
    public int Id { get; set; }
    public int LibraryIngestFolderMappingId { get; set; }
    /// <summary>
    /// The null-forgiving default only quiets nullable warnings; the reference stays null until it
    /// is assigned or loaded, even when LibraryIngestFolderMappingId is set.
    /// </summary>
    public LibraryIngestFolderMapping LibraryIngestFolderMapping { get; set; } = null!;
    public string RelativePath { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string? FileExtension { get; set; }
    public long? FileSizeBytes { get; set; }
    public DateTime? LastModifiedUtc { get; set; }
    public string? SourceFingerprint { get; set; }
    public string? ParsedTitle { get; set; }
    public string? NormalizedParsedTitle { get; set; }
    /// <summary>
    /// Volume and chapter numbers are kept as text, so a value like "10.5" or a blank stays exactly
    /// as parsed.
    /// </summary>
    public string? ParsedVolume { get; set; }
    public string? ParsedChapter { get; set; }
    public string? ParsedChapterEnd { get; set; }
    public string? ParsedDecimal { get; set; }
    public string? ParsedPart { get; set; }
    public string? ParsedVersion { get; set; }
    public string? ParsedKind { get; set; }
    public string? ParsedChapterTitle { get; set; }
    public string? ParsedVolumeTitle { get; set; }
    public string? ParsedYear { get; set; }
    public string? ParsedGroup { get; set; }
    public string? ParsedFlags { get; set; }
    public bool IsOneShot { get; set; }
    public bool IsContainerArchive { get; set; }
    public int? EmbeddedFileCount { get; set; }
    public string? EmbeddedEntryNamesJson { get; set; }
    /// <summary>
    /// Read through LibraryIngestEmbeddedParseOverrides.Parse, which turns null, blank or malformed
    /// JSON into no overrides, and written through Serialize, which gives null once every override
    /// is bare.
    /// </summary>
    public string? EmbeddedParseOverridesJson { get; set; }
    public bool SourceIsRootLevel { get; set; }
    public string Status { get; set; } = string.Empty;
    public int? MatchedKavitaSeriesId { get; set; }
    public string? MatchedKavitaSeriesName { get; set; }
    public bool HasMangaBakaMatch { get; set; }
    public int? MangaBakaSeriesId { get; set; }
    public string? MangaBakaTitle { get; set; }
    public string? MangaBakaStatus { get; set; }
    public string? MatchMethod { get; set; }
    public string? MatchConfidence { get; set; }
    public bool RequiresNewSeriesFolder { get; set; }
    public string? ProposedSeriesName { get; set; }
    public string? ProposedFileName { get; set; }
    public string? DestinationRelativePath { get; set; }
    public string? DestinationFullPath { get; set; }
    public DateTime FirstSeenAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    public DateTime LastScannedAtUtc { get; set; }
    public DateTime? MatchedAtUtc { get; set; }
    public DateTime? ImportedAtUtc { get; set; }
    /// <summary>
    /// A bare id with no navigation property; it is nullable, so an item can exist without any
    /// import run.
    /// </summary>
    public int? ImportRunId { get; set; }
    public long? FinalSizeBytes { get; set; }
    public string? ConflictPath { get; set; }
    public string? FailureMessage { get; set; }
}
