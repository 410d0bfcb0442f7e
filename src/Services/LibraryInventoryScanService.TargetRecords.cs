/*
 * Declares two private nested records that carry data within the scan service. One pairs a path
 * mapping with its resolved library, provider and three forms of the root path. The other is a
 * flat row holding an inventory entry's counts, match state and timestamps.
 */
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services;

public partial class LibraryInventoryScanService
{
    private sealed partial record ResolvedLibraryScanTarget(
        LibraryPathMapping Mapping,
        int LibraryId,
        string LibraryName,
        MetadataProvider Provider,
        int FolderPathId,
        string RawKavitaPath,
        string KavitaRootPath,
        string EffectiveRootPath);

    /// <summary>
    /// Each external source gets its own match flag, nullable series id, status, match method and
    /// separate manual-override id. MatchedAtUtc may be null, unlike the two scan timestamps.
    /// </summary>
    private sealed record InventoryBrowseRowData(
        int Id,
        int LibraryId,
        int LibraryPathMappingId,
        string DisplayName,
        string RelativePath,
        string FullPath,
        bool IsActive,
        int FileCount,
        int DirectoryCount,
        bool HasKavitaMatch,
        int? KavitaSeriesId,
        bool HasMangaBakaMatch,
        int? MangaBakaSeriesId,
        string MangaBakaStatus,
        string MangaBakaMatchMethod,
        bool HasManualMangaBakaOverride,
        int? ManualMangaBakaSeriesId,
        bool HasComicsOrgMatch,
        int? ComicsOrgSeriesId,
        string ComicsOrgStatus,
        string ComicsOrgMatchMethod,
        bool HasManualComicsOrgOverride,
        int? ManualComicsOrgSeriesId,
        DateTime LastSeenAtUtc,
        DateTime LastScannedAtUtc,
        DateTime? MatchedAtUtc);
}
