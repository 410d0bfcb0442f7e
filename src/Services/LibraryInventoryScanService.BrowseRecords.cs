/*
 * Declares data-only records for browsing the scanned inventory, with no behavior of their own: an
 * empty partial query record, a library option and a per-series browse row. The row combines
 * folder scan counts, Kavita and metadata match details, any manual override, and timestamps.
 */
using System.IO.Enumeration;
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using FileAttributes = System.IO.FileAttributes;
using FileSystemEntry = System.IO.Enumeration.FileSystemEntry;

namespace KavitaDiscordWeb.Services;

public partial class LibraryInventoryScanService
{
    public sealed partial record InventoryBrowseQuery
    {
    }

    /// <summary>
    /// Pairs a library id with its name; as a positional record it compares by value.
    /// </summary>
    public sealed record InventoryLibraryOption(int LibraryId, string LibraryName);

    /// <summary>
    /// The nullable ids and MatchedAtUtc can be null, so check them before use.
    /// </summary>
    public sealed record InventoryBrowseItem(
        int InventorySeriesId,
        int LibraryId,
        string LibraryName,
        string DisplayName,
        string RelativePath,
        string FullPath,
        bool IsActive,
        int FileCount,
        int DirectoryCount,
        bool HasKavitaMatch,
        int? KavitaSeriesId,
        MetadataProvider Provider,
        string MetadataSourceName,
        bool HasMetadataMatch,
        int? MetadataSeriesId,
        string MetadataTitle,
        string MetadataStatus,
        string MetadataMatchMethod,
        bool HasManualOverride,
        int? ManualMetadataSeriesId,
        DateTime LastSeenAtUtc,
        DateTime LastScannedAtUtc,
        DateTime? MatchedAtUtc,
        string ExternalUrl,
        string ExternalLinkLabel,
        string OverrideIdLabel);
}
