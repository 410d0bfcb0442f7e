using System.IO.Compression;
using System.Text.Json;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;
using NodaTime;
using Serilog;
using SharpCompress.Archives;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    /// <summary>
    /// Readonly record struct, so hints compare by value across all three ids and are copied when
    /// passed.
    /// </summary>
    private readonly record struct MangaBakaIdentifierHints(
        int MangaBakaId,
        int AniListId,
        int MalId);

    /// <summary>
    /// One flat row per ingest item. Parsed fields and the embedded-entry JSON are kept as strings,
    /// and record equality compares every member, timestamps included.
    /// </summary>
    private sealed record IngestBrowseRowData(
        int ItemId,
        int LibraryIngestFolderMappingId,
        int LibraryId,
        string SourcePath,
        string FileName,
        string RelativePath,
        string FullPath,
        string ParsedTitle,
        string NormalizedParsedTitle,
        string ParsedVolume,
        string ParsedChapter,
        string ParsedChapterEnd,
        string ParsedDecimal,
        string ParsedPart,
        string ParsedVersion,
        string ParsedKind,
        string ParsedChapterTitle,
        string ParsedVolumeTitle,
        string ParsedYear,
        string ParsedGroup,
        string ParsedFlags,
        bool IsOneShot,
        string Status,
        int? MatchedKavitaSeriesId,
        string MatchedKavitaSeriesName,
        bool HasMangaBakaMatch,
        int? MangaBakaSeriesId,
        string MangaBakaTitle,
        string MangaBakaStatus,
        string MatchMethod,
        string MatchConfidence,
        bool RequiresNewSeriesFolder,
        string ProposedSeriesName,
        string ProposedFileName,
        string DestinationRelativePath,
        string DestinationFullPath,
        bool IsContainerArchive,
        int? EmbeddedFileCount,
        string EmbeddedEntryNamesJson,
        string EmbeddedParseOverridesJson,
        DateTime? MatchedAtUtc,
        DateTime? ImportedAtUtc,
        DateTime LastSeenAtUtc,
        DateTime LastScannedAtUtc,
        string FailureMessage);

    /// <summary>
    /// Outcome of matching one item. It carries status, series ids, destination paths and a message
    /// together so they can be applied as a unit.
    /// </summary>
    private sealed record MatchResolution(
        string Status,
        int? KavitaSeriesId,
        string KavitaSeriesName,
        int? MangaBakaSeriesId,
        string MangaBakaTitle,
        string MangaBakaStatus,
        string MatchMethod,
        string MatchConfidence,
        bool RequiresNewSeriesFolder,
        string ProposedSeriesName,
        string DestinationRelativePath,
        string DestinationFullPath,
        string Message,
        DateTime? MatchedAtUtc);

    /// <summary>
    /// Per-library snapshot for matching. Name and MangaBaka-id lookups map to lists because
    /// several candidates can share one key. Aliases hold one entry per normalized title, and
    /// folder maps are keyed by library id and folder path.
    /// </summary>
    private sealed record ResolvedLibraryMatchContext(
        int LibraryId,
        string LibraryName,
        string KavitaRootPath,
        string EffectiveRootPath,
        IReadOnlyList<KavitaSeriesCandidate> SeriesCandidates,
        IReadOnlyDictionary<string, IReadOnlyList<KavitaSeriesCandidate>> SeriesCandidatesByName,
        IReadOnlyDictionary<int, IReadOnlyList<KavitaSeriesCandidate>> SeriesCandidatesByMangaBakaId,
        IReadOnlyList<InventoryDestinationCandidate> InventoryCandidates,
        IReadOnlyDictionary<string, IReadOnlyList<InventoryDestinationCandidate>> InventoryCandidatesByName,
        IReadOnlyDictionary<int, IReadOnlyList<InventoryDestinationCandidate>> InventoryCandidatesByMangaBakaId,
        IReadOnlyDictionary<string, LibraryIngestTitleAlias> AliasesByNormalizedTitle,
        IReadOnlyDictionary<(int LibraryId, string FolderPath), LibraryIngestFolderSeriesMap> FolderSeriesMapByKey);
}
