using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Pages.Server;

/// <summary>
/// Per-file detail report for one Library Ingestion run. Read-only: it loads the run's recorded processing rows and groups
/// them for the admin.
/// </summary>
public class IngestRunReportModel(
    AppDbContext appContext,
    KavitaAdminService kavitaAdminService,
    MangaBakaMetadataService mangaBakaMetadataService,
    LibraryInventoryScanService libraryInventoryScanService,
    SeriesMetadataCacheService seriesMetadataCacheService,
    MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
    UserManager<AppUser> userManager,
    DiscordWebhookService webhookService,
    ILogger<IngestRunReportModel> logger)
    : AdminServerSettingsPageModel(appContext, kavitaAdminService, mangaBakaMetadataService, libraryInventoryScanService, seriesMetadataCacheService, mangaBakaDownloadProgressStore, userManager, webhookService, logger)
{
    // Defensive cap on the number of per-file rows loaded and rendered for one run.
    private const int MaxRecords = 20_000;

    /// <summary>The per-file rows of the most recent run (or the one named by <see cref="RunId"/>), grouped for the report.</summary>
    public IReadOnlyList<RunReportGroup> Groups { get; private set; } = [];

    /// <summary>Optional explicit run id; defaults to the most recent run.</summary>
    [BindProperty(SupportsGet = true)]
    public int? RunId { get; set; }

    /// <summary>The run this report is for, or null when no ingest run exists at all.</summary>
    public LibraryIngestImportRun? Run { get; private set; }

    /// <summary>Files counted in the run's totals but with no per-file row.</summary>
    public int UnrecordedCount { get; private set; }

    /// <summary>Counts per outcome for the header summary. Computed from the same fetched rows the groups come from, so they agree.</summary>
    public int RecordedImported { get; private set; }

    /// <summary>Files skipped as already in the library (conflicted).</summary>
    public int RecordedConflicted { get; private set; }

    /// <summary>Files that could not be read.</summary>
    public int RecordedFailed { get; private set; }

    /// <summary>Files skipped for another cause.</summary>
    public int RecordedSkipped { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        // A non-null result, such as a redirect or forbid, is returned before any run data is
        // queried.
        var (_, actionResult) = await RequireAdminPageUserAsync();
        if (actionResult is not null)
        {
            return actionResult;
        }

        // An unknown RunId gives a null Run and the same empty page as having no runs. Without an
        // id, the newest run by start time is used.
        Run = RunId is { } id
            ? await AppContext.LibraryIngestImportRuns.AsNoTracking().FirstOrDefaultAsync(run => run.Id == id, HttpContext.RequestAborted)
            : await AppContext.LibraryIngestImportRuns.AsNoTracking().OrderByDescending(run => run.StartedAtUtc).FirstOrDefaultAsync(HttpContext.RequestAborted);

        if (Run is null)
        {
            return Page(); // No ingest run exists.
        }

        // Ordering by Id before Take makes the capped set repeatable: the earliest-written rows
        // are kept and later ones are dropped.
        var records = await AppContext.LibraryIngestProcessingRecords
            .AsNoTracking()
            .Where(record => record.ImportRunId == Run.Id)
            .OrderBy(record => record.Id)
            .Take(MaxRecords) // Defensive cap; a normal run has far fewer rows.
            .ToListAsync(HttpContext.RequestAborted);

        // Outcome matching is exact and case-sensitive, so a row with any other marker falls in
        // none of the four counts.
        RecordedImported = records.Count(r => r.Outcome == "imported");
        RecordedConflicted = records.Count(r => r.Outcome == "conflicted");
        RecordedFailed = records.Count(r => r.Outcome == "failed");
        RecordedSkipped = records.Count(r => r.Outcome == "skipped");

        // Clamp non-negative: a row missed by the capped fetch (or a legacy count) must not put the summary's "Not recorded" negative.
        UnrecordedCount = Math.Max(0, Run.FilesProcessed + Run.FilesConflicted + Run.FilesFailed + Run.FilesSkipped - records.Count);
        Groups = BuildGroups(records);
        return Page();
    }

    /// <summary>
    /// Groups the rows for the report: containerised files under their archive, direct files under their folder. The groups
    /// most worth the admin's attention (with failures, then skipped, then conflicted) come first, then by size.
    /// </summary>
    internal static IReadOnlyList<RunReportGroup> BuildGroups(IReadOnlyList<LibraryIngestProcessingRecord> records) =>
        records
            .GroupBy(record => record.ContainerPath ?? Path.GetDirectoryName(record.SourcePath) ?? record.SourcePath)
            .Select(group =>
            {
                // The key is the container path whenever a row has one, so the first row decides
                // whether the whole group is shown as an archive.
                var first = group.First();
                var isContainer = !string.IsNullOrWhiteSpace(first.ContainerPath);
                // Path.GetFileName returns an empty string for a key ending in a separator, so the
                // full key is used as the title instead.
                var title = Path.GetFileName(group.Key) is { Length: > 0 } fileName ? fileName : group.Key;
                // Archive entries sort by entry name and loose files sort by full source path,
                // both ignoring case.
                var orderedRecords = group.OrderBy(r => r.ContainerEntryName ?? r.SourcePath, StringComparer.OrdinalIgnoreCase).ToList();

                return new RunReportGroup(
                    title,
                    isContainer ? first.ContainerPath : null,
                    isContainer,
                    orderedRecords);
            })
            .OrderBy(group => group.SortRank)
            .ThenByDescending(group => group.Records.Count)
            .ThenBy(group => group.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// One group of per-file rows. A group is an archive or a loose folder of files, with the individual files in
    /// <see cref="Records"/> and their outcome counts derived from them.
    /// </summary>
    public sealed record RunReportGroup(
        string Title,
        string? ContainerPath,
        bool IsContainer,
        IReadOnlyList<LibraryIngestProcessingRecord> Records)
    {
        /// <summary>
        /// Each count rescans Records on every read, and SortRank reads up to three of them.
        /// </summary>
        public int Imported => Records.Count(r => r.Outcome == "imported");
        public int Conflicted => Records.Count(r => r.Outcome == "conflicted");
        public int Failed => Records.Count(r => r.Outcome == "failed");
        public int Skipped => Records.Count(r => r.Outcome == "skipped");
        public long SpaceSaved => Records.Sum(r => r.SpaceSavedBytes);

        /// <summary>Lower sorts earlier: groups with failures, then skipped, then conflicted, then those that imported or are empty.</summary>
        public int SortRank => Failed > 0 ? 0 : Skipped > 0 ? 1 : Conflicted > 0 ? 2 : 3;
    }

    // The stored lowercase outcome markers map to the wording the report shows.
    public static string DescribeOutcome(string outcome) => outcome switch
    {
        "imported" => "imported",
        "conflicted" => "already in library",
        "failed" => "unreadable",
        "skipped" => "skipped",
        _ => outcome,
    };

    // The Bootstrap badge tone for a row's outcome.
    public static string OutcomeBadgeClass(string outcome) => outcome switch
    {
        "imported" => "text-bg-success",
        "conflicted" => "text-bg-warning",
        "failed" => "text-bg-danger",
        "skipped" => "text-bg-secondary",
        _ => "text-bg-secondary",
    };
}
