/*
 * Declares immutable nested records for the inventory scan service: a page of browse results with
 * its counts, a flat export row per inventory series, and per-root scan tallies.
 */
#nullable enable
using System.Security.Cryptography;
using Cronos;
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using NodaTime;

namespace KavitaDiscordWeb.Services;

public partial class LibraryInventoryScanService
{
    /// <summary>
    /// Holds one page of browse items plus library filter options, with counts and the page number
    /// and size used to request it.
    /// </summary>
    public sealed record InventoryBrowsePage(
        IReadOnlyList<InventoryBrowseItem> Items,
        IReadOnlyList<InventoryLibraryOption> Libraries,
        int TotalCount,
        int MatchedCount,
        int UnmatchedCount,
        int OverriddenCount,
        int PageNumber,
        int PageSize)
    {
        /// <summary>
        /// Rounds up and never returns below 1; for example, 45 items at size 20 gives 3 pages, and
        /// 0 items gives 1.
        /// </summary>
        public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
    }

    /// <summary>
    /// Flat export row; nullable match fields stay null when no match or override is recorded.
    /// </summary>
    public sealed record InventoryExportRow(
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
        string? MetadataSourceName,
        bool HasMetadataMatch,
        int? MetadataSeriesId,
        string? MetadataTitle,
        string? MetadataStatus,
        string? MetadataMatchMethod,
        bool HasManualOverride,
        int? ManualMetadataSeriesId,
        DateTime LastSeenAtUtc,
        DateTime LastScannedAtUtc,
        DateTime? MatchedAtUtc);

    private sealed partial record RootScanResult(int DiscoveryCount, int MatchedCount, int UnmatchedCount, int StaleCount);
}
