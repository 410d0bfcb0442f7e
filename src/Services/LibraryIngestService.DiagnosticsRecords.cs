/*
 * Declares the immutable record types that the library ingest service uses to report parser
 * decisions for each candidate, inventory series search results, and one page of browsable ingest
 * items. The browse page record also computes its own page count from its totals.
 */
using System.Linq.Expressions;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    public sealed partial record IngestParserDiagnostics(
        string CandidateSource,
        string RawCandidate,
        string Strategy,
        string Decision,
        string ParsedTitle,
        string NormalizedParsedTitle,
        string ParsedVolume,
        string ParsedChapter,
        string ParsedChapterEnd,
        string ParsedDecimal,
        string ParsedPart,
        string ParsedVersion,
        string ParsedChapterTitle,
        string ParsedVolumeTitle,
        string ParsedYear,
        string ParsedGroup,
        string ParsedFlags,
        string ParsedKind,
        bool IsOneShot);

    /// <summary>
    /// Holds one series hit from an inventory search, with its file count and the time it was last
    /// scanned.
    /// </summary>
    public sealed record InventorySeriesSearchResult(
        int KavitaSeriesId,
        string DisplayName,
        string RelativePath,
        int FileCount,
        DateTime LastScannedAtUtc);

    /// <summary>
    /// Wraps the series hits along with library-wide context, and the library's last scan time may
    /// be null.
    /// </summary>
    public sealed record InventorySeriesSearchResponse(
        IReadOnlyList<InventorySeriesSearchResult> Results,
        DateTime? LibraryLastScannedAtUtc,
        int LibraryActiveSeriesCount);

    public sealed partial record IngestBrowsePage(
        IReadOnlyList<IngestBrowseItem> Items,
        IReadOnlyList<IngestLibraryOption> Libraries,
        int TotalCount,
        int MatchedCount,
        int PendingCount,
        int BlockedCount,
        int FailedCount,
        int ImportedCount,
        int PageNumber,
        int PageSize)
    {
        /// <summary>
        /// Rounds up and never drops below one page, so TotalCount 45 with PageSize 20 gives
        /// ceiling(2.25) = 3, and TotalCount 0 still gives 1.
        /// </summary>
        public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
    }
}
