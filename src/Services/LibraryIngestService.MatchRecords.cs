/*
 * Declares private nested records for library ingest matching: identifier hints, the outcome of
 * resolving one match, and a per-library context that holds the Kavita series and inventory
 * destination candidates with lookup tables over them.
 */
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
    /// A readonly record struct, so copies are compared by value across all three integer ids.
    /// </summary>
    private readonly record struct MangaBakaIdentifierHints(
        int MangaBakaId,
        int AniListId,
        int MalId);

    /// <summary>
    /// The series ids and MatchedAtUtc are nullable, so a resolution can be recorded without a
    /// linked series or a match time.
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
    /// The name and MangaBaka-id dictionaries map to lists, so one key can yield several
    /// candidates; folder mappings are keyed by library id and folder path together.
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
