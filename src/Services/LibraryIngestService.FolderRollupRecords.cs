/*
 * Declares the records the ingest service uses to group files by mapping and folder, to carry each
 * file's match status and destination, and to return one page of the folder worklist with its
 * counts.
 */
using KavitaDiscordWeb.Data;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    private sealed record FolderGroupKey(
        int MappingId,
        string GroupKey,
        string DisplayName,
        string GroupKind,
        string TopFolder
    );

    /// <summary>
    /// One file's ingest state within a mapping, with its parsed title, resolved series and planned
    /// destination path.
    /// </summary>
    private sealed record FolderRollupRow(
        int MappingId,
        int LibraryId,
        string? SourcePath,
        string RelativePath,
        string Status,
        string? NormalizedParsedTitle,
        string? ResolvedSeriesName,
        string? DestinationRelativePath,
        bool RequiresNewSeriesFolder,
        int? MatchedKavitaSeriesId
    );

    public sealed record IngestFolderWorklistPage(
        IReadOnlyList<IngestFolderGroup> Groups,
        IReadOnlyList<IngestLibraryOption> Libraries,
        int TotalFolderCount,
        int ReadyFolderCount,
        int NeedsYouFolderCount,
        int MixedFolderCount,
        int TotalFileCount,
        int PipelineFolderCount,
        int JitterThreshold,
        int PageNumber,
        int PageSize)
    {
        /// <summary>
        /// Rounds up so a partial last page counts, e.g. 45 folders at 20 per page gives ceil(2.25)
        /// = 3; with 0 folders the result is kept at 1.
        /// </summary>
        public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalFolderCount / (double)PageSize));
    }

    private sealed partial record MappingMatchResult(
        int MatchedCount,
        int PendingCount,
        int BlockedCount,
        int FailedCount);
}
