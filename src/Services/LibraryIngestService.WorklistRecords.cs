/*
 * Defines record types for listing ingest folders: a query of search, library, status filters,
 * grouping and paging, and a folder group with per-status counts and readiness derived from them.
 */
namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    public sealed partial record IngestBrowsePage
    {
    }

    /// <summary>
    /// The five Include flags line up with the matched, pending, blocked, failed and imported
    /// counts on IngestFolderGroup.
    /// </summary>
    public sealed record IngestFolderWorklistQuery(
        string? SearchTerm,
        int? LibraryId,
        bool IncludeMatched,
        bool IncludePending,
        bool IncludeBlocked,
        bool IncludeFailed,
        bool IncludeImported,
        string GroupBy,
        int PageNumber,
        int PageSize);

    public sealed partial record IngestFolderGroup(
        int MappingId,
        int LibraryId,
        string LibraryName,
        string SourcePath,
        string GroupKey,
        string DisplayName,
        string GroupKind,
        string TopFolder,
        int TotalCount,
        int MatchedCount,
        int PendingCount,
        int BlockedCount,
        int FailedCount,
        int ImportedCount,
        int DistinctParsedTitleCount,
        bool IsMixed,
        string ResolvedSeriesName,
        string DestinationRelativePath,
        bool RequiresNewSeriesFolder,
        bool HasSavedFolderMap,
        string SavedFolderSeriesName,
        int? KavitaSeriesId)
    {
        /// <summary>
        /// Matched and imported items are left out, so 2 pending, 1 blocked and 0 failed give 3.
        /// </summary>
        public int NeedsYouCount => PendingCount + BlockedCount + FailedCount;
        /// <summary>
        /// An empty group with TotalCount 0 is never ready, even though its NeedsYouCount is 0.
        /// </summary>
        public bool IsReady => TotalCount > 0 && NeedsYouCount == 0;
    }
}
