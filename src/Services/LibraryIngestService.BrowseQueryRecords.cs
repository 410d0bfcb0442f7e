/*
 * Declares nested record types for the ingest service, with no behaviour of their own. One record
 * carries the values for a folder mapping: library, source and local paths, folders for completed,
 * skipped and conflicting files, a marker file name, flags and a naming mode. One carries the
 * filters and paging for browsing ingest items. One is a single browse row holding a found file's
 * location, its parsed name parts, its status, Kavita and MangaBaka match results, its proposed
 * destination and any embedded files of a container archive.
 */
using System.IO.Compression;
using Cronos;
using Serilog;
using System.Text.Json;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Manages the ingest workflow: local-folder mappings per library, matching of
/// found files against Kavita series and MangaBaka, and import into the mapped
/// Kavita library.
/// </summary>
public partial class LibraryIngestService
{
    public sealed partial record IngestFolderMappingInput(
        int? Id,
        int LibraryId,
        string SourcePath,
        string? LocalPath,
        string? CompletedFolderPath,
        string? SkippedFolderPath,
        string? ConflictFolderPath,
        string? OnlineMarkerFileName,
        bool IsEnabled,
        bool AllowCreateNewSeriesFolders,
        string NamingMode);

    /// <summary>
    /// Positional records give init-only properties and value equality, so two queries with the
    /// same filters and page compare equal. LibraryId is nullable, so a query can omit it. Nothing
    /// here validates PageNumber or PageSize, so any range rule for them is left to the code that
    /// reads the query.
    /// </summary>
    public sealed record IngestBrowseQuery(
        string? SearchTerm,
        int? LibraryId,
        bool IncludeMatched,
        bool IncludePending,
        bool IncludeBlocked,
        bool IncludeFailed,
        bool IncludeImported,
        bool OnlyNewSeriesCandidates,
        int PageNumber,
        int PageSize);

    public sealed partial record IngestBrowseItem(
        int ItemId,
        int MappingId,
        int LibraryId,
        string LibraryName,
        string SourcePath,
        string FileName,
        string RelativePath,
        string FullPath,
        string ParsedTitle,
        string NormalizedParsedTitle,
        string? ParsedVolume,
        string? ParsedChapter,
        string? ParsedChapterEnd,
        string? ParsedDecimal,
        string? ParsedPart,
        string? ParsedVersion,
        string? ParsedKind,
        string? ParsedChapterTitle,
        string? ParsedVolumeTitle,
        string? ParsedYear,
        string? ParsedGroup,
        string? ParsedFlags,
        bool IsOneShot,
        string Status,
        int? MatchedKavitaSeriesId,
        string? MatchedKavitaSeriesName,
        bool HasMangaBakaMatch,
        int? MangaBakaSeriesId,
        string? MangaBakaTitle,
        string? MangaBakaStatus,
        string? MatchMethod,
        string? MatchConfidence,
        bool RequiresNewSeriesFolder,
        string? ProposedSeriesName,
        string? ProposedFileName,
        string? DestinationRelativePath,
        string DestinationFullPath,
        DateTime? MatchedAtUtc,
        DateTime? ImportedAtUtc,
        DateTime LastSeenAtUtc,
        DateTime LastScannedAtUtc,
        string? Message,
        bool IsContainerArchive,
        int? EmbeddedFileCount,
        string? ContainerNamingPattern,
        IReadOnlyList<ContainerEmbeddedFile> EmbeddedFiles);
}
