/*
 * Holds nested types for the series update background service: a settle state that filters library
 * ids against a settled set, small records for marks and scan floors, and a guard that tests
 * library access.
 */
using Cronos;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using Serilog.Context;
using NodaTime;
using SkiaSharp;

namespace KavitaDiscordWeb.Services;

public partial class SeriesUpdateCheckService : BackgroundService, BackgroundJobs.IBackgroundJob
{
    internal sealed record LibraryMarks(int MaxSeriesId, int MaxMangaFileId);

    private sealed record LibrarySettleState(
        IReadOnlySet<int> SettledLibraryIds,
        IReadOnlyDictionary<int, LibraryMarks> Marks,
        IReadOnlySet<int> DiscoveredAfterBootstrap)
    {
        public bool NothingSettled => SettledLibraryIds.Count == 0;
        /// <summary>
        /// Keeps input order and duplicates, so ids [3, 5, 3] with settled {3} yield [3, 3].
        /// </summary>
        public int[] Settled(IEnumerable<int> libraryIds) =>
            libraryIds.Where(SettledLibraryIds.Contains).ToArray();

        public bool IsSettled(int libraryId) => SettledLibraryIds.Contains(libraryId);
    }

    private sealed record MaximaScan(int SeriesFloor, int FileFloor, bool FullRescan);

    private sealed partial record FloorSlice;

    /// <summary>
    /// A watched series is checked only in a library its reader may open; a reader with no entry
    /// has no access at all.
    /// </summary>
    private static class SeriesLibraryAccessGuard
    {
        /// <summary>
        /// A null set makes ?. yield null, and null == true is false, so a reader with no entry is
        /// denied.
        /// </summary>
        public static bool IsAuthorizedLibrary(int libraryId, HashSet<int>? accessibleLibraryIds) =>
            accessibleLibraryIds?.Contains(libraryId) == true;

        /// <summary>
        /// This is plain negation, so a null set also counts as denied.
        /// </summary>
        public static bool IsDeniedLibrary(int libraryId, HashSet<int>? accessibleLibraryIds) =>
            !IsAuthorizedLibrary(libraryId, accessibleLibraryIds);
    }
}
