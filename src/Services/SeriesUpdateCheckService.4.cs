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
    /// <summary>
    /// Highest series id and file id seen for one library.
    /// </summary>
    internal sealed record LibraryMarks(int MaxSeriesId, int MaxMangaFileId);

    private sealed record LibrarySettleState(
        IReadOnlySet<int> SettledLibraryIds,
        IReadOnlyDictionary<int, LibraryMarks> Marks,
        IReadOnlySet<int> DiscoveredAfterBootstrap)
    {
        /// <summary>
        /// True when no library has finished scanning, so no series updates can be worked out yet.
        /// </summary>
        public bool NothingSettled => SettledLibraryIds.Count == 0;
        /// <summary>
        /// Returns the given ids that are settled, in input order; duplicates in the input are
        /// kept.
        /// </summary>
        public int[] Settled(IEnumerable<int> libraryIds) =>
            libraryIds.Where(SettledLibraryIds.Contains).ToArray();
    }

    private sealed record MaximaScan(int SeriesFloor, int FileFloor, bool IsFullRescan);

    private sealed partial record FloorSlice;
}
