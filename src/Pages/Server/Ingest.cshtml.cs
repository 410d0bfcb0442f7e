/*
 * Backs the admin page where files found by library ingest are reviewed, matched to Kavita series
 * and then imported. Every handler runs only when library ingest is enabled, and each handler then
 * requires an admin user. Scan and import requests are handed to a background job coordinator, and
 * the page polls that coordinator for progress. The other form posts delegate to
 * LibraryIngestService, turn any exception into StatusMessage and IsError, clear ModelState and
 * rebuild the page state in a fixed order: quick filter, link settings, worklist, then runs.
 * Several GET handlers return JSON or an HTML fragment for scripts on the page.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace KavitaDiscordWeb.Pages.Server;

/// <summary>
/// Razor Pages model for the ingest review screen. Single-row handlers share IngestItemId,
/// folder-group handlers share FolderMappingId and FolderTopPath, and cluster handlers share the
/// Cluster* properties.
/// </summary>
public class IngestModel : AdminServerSettingsPageModel
{
    /// <summary>
    /// Page size for every worklist query, both in BuildWorklistQuery and in the empty WorklistPage
    /// used before anything has loaded.
    /// </summary>
    private const int DefaultPageSize = 50;
    /// <summary>
    /// Upper bound on how many import runs LoadStatusAndRunsAsync lists, newest first.
    /// </summary>
    private const int MaxRuns = 100;
    /// <summary>
    /// Upper bound on the processing records shown for the selected run, newest first.
    /// </summary>
    private const int MaxRunRecords = 300;
    private readonly LibraryIngestService _libraryIngestService;
    private readonly LibraryIngestImportService _libraryIngestImportService;
    /// <summary>
    /// Holds at most one scan or import job; TryEnqueue returning false is reported to the user as
    /// a job already running.
    /// </summary>
    private readonly LibraryIngestJobCoordinator _jobCoordinator;

    public IngestModel(
        AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        MangaBakaMetadataService mangaBakaMetadataService,
        LibraryInventoryScanService libraryInventoryScanService,
        SeriesMetadataCacheService seriesMetadataCacheService,
        MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        LibraryIngestService libraryIngestService,
        LibraryIngestImportService libraryIngestImportService,
        LibraryIngestJobCoordinator jobCoordinator,
        ILogger<IngestModel> logger)
        : base(
            appContext,
            kavitaAdminService,
            mangaBakaMetadataService,
            libraryInventoryScanService,
            seriesMetadataCacheService,
            mangaBakaDownloadProgressStore,
            userManager,
            webhookService,
            logger)
    {
        _libraryIngestService = libraryIngestService;
        _libraryIngestImportService = libraryIngestImportService;
        _jobCoordinator = jobCoordinator;
    }

    /// <summary>
    /// Gives subclasses access to the ingest service; OnGetAsync is virtual, so a derived page can
    /// build on it.
    /// </summary>
    protected LibraryIngestService LibraryIngestService => _libraryIngestService;

    /// <summary>
    /// Free-text filter, bound from the query string so GET requests and the lazy folder fetch can
    /// carry it; it is passed straight into the worklist query.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? SearchTerm { get; set; }

    /// <summary>
    /// Optional library filter for the worklist; null leaves the library unrestricted at this
    /// layer.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int? LibraryId { get; set; }

    /// <summary>
    /// The five Include* flags default to every status except imported, but ApplyQuickFilter
    /// overwrites them unless QuickFilter is "custom".
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public bool IncludeMatched { get; set; } = true;

    [BindProperty(SupportsGet = true)]
    public bool IncludePending { get; set; } = true;

    [BindProperty(SupportsGet = true)]
    public bool IncludeBlocked { get; set; } = true;

    [BindProperty(SupportsGet = true)]
    public bool IncludeFailed { get; set; } = true;

    [BindProperty(SupportsGet = true)]
    public bool IncludeImported { get; set; } = false;

    /// <summary>
    /// Grouping key passed as-is to the worklist query; "folder" is only the default when nothing
    /// is bound.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string GroupBy { get; set; } = "folder";

    /// <summary>
    /// Normalised and written back by ApplyQuickFilter, so after a full page load it always holds
    /// one of the four known values.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? QuickFilter { get; set; }

    /// <summary>
    /// Used only by OnGetFolderItemsAsync, which hands it to GetFolderItemsAsync along with the
    /// worklist query.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? NamingPreview { get; set; }

    /// <summary>
    /// Bound from the query string, but neither BuildWorklistQuery nor any handler reads it.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public bool OnlyNewSeriesCandidates { get; set; }

    /// <summary>
    /// One-based page of folder groups; LoadWorklistPageAsync lowers it when it points past the
    /// last page.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int PageNumber { get; set; } = 1;

    /// <summary>
    /// Target row for the single-row handlers: apply match, manual parse, embedded parse, clear,
    /// reset, skip series and MangaBaka suggestion.
    /// </summary>
    [BindProperty]
    public int IngestItemId { get; set; }

    [BindProperty]
    public int SuggestionMangaBakaId { get; set; }

    /// <summary>
    /// Kept as a string so bad input reaches OnPostApplyMatchAsync and its readable error message,
    /// rather than failing during model binding.
    /// </summary>
    [BindProperty]
    public string? ManualKavitaSeriesId { get; set; }

    [BindProperty]
    public bool SaveTitleAlias { get; set; }

    [BindProperty]
    public string? ParsedTitleEdit { get; set; }

    [BindProperty]
    public string? ParsedVolumeEdit { get; set; }

    [BindProperty]
    public string? ParsedChapterEdit { get; set; }

    [BindProperty]
    public bool IsOneShotEdit { get; set; }

    /// <summary>
    /// Picks the entry inside the ingest item that the embedded volume and chapter edits apply to;
    /// null is sent to the service as an empty string.
    /// </summary>
    [BindProperty]
    public string? EmbeddedEntryName { get; set; }

    [BindProperty]
    public string? EmbeddedVolumeEdit { get; set; }

    [BindProperty]
    public string? EmbeddedChapterEdit { get; set; }

    /// <summary>
    /// When true, the embedded parse handler reports a reset to the detected numbering and returns
    /// isLocked false.
    /// </summary>
    [BindProperty]
    public bool EmbeddedParseReset { get; set; }

    /// <summary>
    /// Rows selected for a bulk match; non-positive and duplicate ids are dropped before any
    /// service call.
    /// </summary>
    [BindProperty]
    public List<int> BulkItemIds { get; set; } = [];

    [BindProperty]
    public string? BulkKavitaSeriesId { get; set; }

    [BindProperty]
    public bool BulkSaveTitleAlias { get; set; }

    /// <summary>
    /// Together with FolderTopPath, identifies one folder group. Every folder handler rejects a
    /// value of zero or less, or a blank path, before calling the service.
    /// </summary>
    [BindProperty]
    public int FolderMappingId { get; set; }

    [BindProperty]
    public string? FolderTopPath { get; set; }

    [BindProperty]
    public string? FolderSeriesNameInput { get; set; }

    /// <summary>
    /// Optional target for the folder apply. An unparseable or non-positive value means "create a
    /// new series" rather than an error.
    /// </summary>
    [BindProperty]
    public string? FolderKavitaSeriesId { get; set; }

    [BindProperty]
    public bool SaveFolderMap { get; set; }

    /// <summary>
    /// Rows the admin unticked inside the folder group; passed to ApplyFolderSeriesAsync
    /// unfiltered.
    /// </summary>
    [BindProperty]
    public List<int> FolderExcludedItemIds { get; set; } = [];

    /// <summary>
    /// Rows that make up the cluster, and the excluded ids below, are passed to
    /// ApplyClusterSeriesAsync unfiltered.
    /// </summary>
    [BindProperty]
    public List<int> ClusterItemIds { get; set; } = [];

    [BindProperty]
    public List<int> ClusterExcludedItemIds { get; set; } = [];

    [BindProperty]
    public int ClusterMappingId { get; set; }

    [BindProperty]
    public string? ClusterSeriesName { get; set; }

    /// <summary>
    /// Unlike the folder variant, a non-blank value that is not a positive integer is rejected with
    /// an error rather than treated as "new series".
    /// </summary>
    [BindProperty]
    public string? ClusterKavitaSeriesId { get; set; }

    [BindProperty]
    public bool ClusterSaveAlias { get; set; }

    /// <summary>
    /// Selected import run. LoadStatusAndRunsAsync replaces a missing or unknown id with the newest
    /// run's id.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int? RunId { get; set; }

    /// <summary>
    /// Empty starting page, so the view can render even if a handler returns before the worklist is
    /// loaded; it uses the default jitter threshold, page 1 and DefaultPageSize.
    /// </summary>
    public LibraryIngestService.IngestFolderWorklistPage WorklistPage { get; private set; } =
        new([], [], 0, 0, 0, 0, 0, 0, ApplicationSetting.DefaultLibraryIngestFolderJitterThreshold, 1, DefaultPageSize);

    public IReadOnlyList<LibraryIngestService.IngestFolderSettingsItem> IngestFolderSettings { get; private set; } = [];

    /// <summary>
    /// Results of LoadStatusAndRunsAsync; they stay at their defaults on paths that never call it,
    /// such as the JSON handlers and redirects.
    /// </summary>
    public LibraryIngestScanRun? LatestScanRun { get; private set; }
    public LibraryIngestImportRun? SelectedRun { get; private set; }

    public IReadOnlyList<LibraryIngestImportRun> Runs { get; private set; } = [];
    public IReadOnlyList<LibraryIngestProcessingRecord> SelectedRunRecords { get; private set; } = [];

    /// <summary>
    /// Runs before every handler on this page, including the JSON and partial endpoints. When
    /// ingest is disabled it sets a 404 result and skips next(), so no handler runs and the page
    /// looks absent.
    /// </summary>
    public override async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        var enabled = await GetLibraryIngestEnabledAsync();
        if (!enabled)
        {
            context.Result = NotFound();
            return;
        }

        await next();
    }

    public virtual async Task<IActionResult> OnGetAsync()
    {
        // Only the failure half of the tuple is used here; any non-null result, such as a redirect
        // or forbid, is returned as-is.
        var (_, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        await LoadPageStateAsync();
        return Page();
    }

    /// <summary>
    /// Queues a background scan and redirects to a GET of the page, so refreshing the browser does
    /// not post the scan again.
    /// </summary>
    public async Task<IActionResult> OnPostRunIngestScanAsync()
    {
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        // The job records the requesting admin and the base class's MangaBakaManualMode setting at
        // the moment it is queued.
        var queued = _jobCoordinator.TryEnqueue(new IngestJob(IngestOperationKind.Scan, user.Id, MangaBakaManualMode));
        StatusMessage = queued
            ? "Scan started in the background. You can leave this page — progress is shown below."
            : "A scan or import is already running. Watch its progress below.";
        // The message is flagged as an error only when the coordinator refused the job because
        // another scan or import holds it.
        IsError = !queued;

        return RedirectToPage();
    }

    /// <summary>
    /// Same flow as the scan handler, but queues an Import job. Scans and imports share the
    /// coordinator, so neither can start while the other runs.
    /// </summary>
    public async Task<IActionResult> OnPostRunImportAsync()
    {
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        var queued = _jobCoordinator.TryEnqueue(new IngestJob(IngestOperationKind.Import, user.Id, MangaBakaManualMode));
        StatusMessage = queued
            ? "Import started in the background. You can leave this page — progress is shown below."
            : "A scan or import is already running. Watch its progress below.";
        IsError = !queued;

        return RedirectToPage();
    }

    // Polled by the page to keep the progress banner alive across navigations. Returns the
    // stored Phase/CurrentItem/Processed/Total as they are.
    public async Task<IActionResult> OnGetOperationStatus()
    {
        // Answers with a JSON 401 instead of failureResult, because the polling script expects
        // JSON rather than a redirect or an HTML page.
        var (_, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return new JsonResult(new { error = "unauthorized" }) { StatusCode = StatusCodes.Status401Unauthorized };
        }

        // A null status means no job is queued or running, so the client receives only
        // running:false and hides the banner.
        var status = _jobCoordinator.GetStatus();
        if (status is null)
        {
            return new JsonResult(new { running = false });
        }

        // Nested stage objects come from ToProgressObject, so a job without an inner or unit stage
        // sends null for those keys.
        return new JsonResult(new
        {
            running = true,
            kind = status.Kind.ToString(),
            runId = status.RunId,
            phase = status.Phase,
            currentItem = status.CurrentItem,
            processed = status.Processed,
            total = status.Total,
            startedAtUtc = status.StartedAtUtc,
            updatedAtUtc = status.UpdatedAtUtc,
            inner = ToProgressObject(status.Inner),
            unit = ToProgressObject(status.Unit)
        });
    }

    /// <summary>
    /// Flattens a progress stage to {label, completed, total}, or returns null when there is no
    /// stage, so the JSON shape stays fixed.
    /// </summary>
    internal static object? ToProgressObject(IngestProgressStage? stage) =>
        stage is null
            ? null
            : new { label = stage.Label, completed = stage.Completed, total = stage.Total };

    /// <summary>
    /// Manually points one ingest row at an existing Kavita series id, and can also save the row's
    /// title as an alias for later matching.
    /// </summary>
    public async Task<IActionResult> OnPostApplyMatchAsync()
    {
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        try
        {
            int kavitaSeriesId;
            // Null, blank, non-numeric, zero and negative input all fail this check; for example "
            // 42 " parses to 42, while "0" or "abc" raise the error shown to the user.
            if (!int.TryParse(ManualKavitaSeriesId?.Trim(), out kavitaSeriesId) || kavitaSeriesId <= 0)
            {
                throw new InvalidOperationException("Enter a valid positive Kavita series ID to apply a manual destination.");
            }

            await _libraryIngestService.ApplyManualSeriesMatchAsync(
                IngestItemId,
                kavitaSeriesId,
                SaveTitleAlias,
                user.Id,
                HttpContext.RequestAborted);

            StatusMessage = SaveTitleAlias
                ? $"Applied Kavita series #{kavitaSeriesId} and saved an ingest alias for future matches."
                : $"Applied Kavita series #{kavitaSeriesId} to this ingest row.";
            IsError = false;
        }
        catch (Exception ex)
        {
            // user is non-null here because the failure check above has already returned for
            // unauthenticated or non-admin requests.
            Logger.LogError(ex, "Error applying ingest review match for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        // Clearing ModelState makes the re-rendered form use the current property values instead
        // of the values just posted.
        ModelState.Clear();
        // The page is rendered directly, with no redirect, so StatusMessage is shown on this same
        // response together with freshly loaded worklist and runs.
        await LoadPageStateAsync();
        return Page();
    }

    // Token-search endpoint feeding the Series-field combobox; scoped to the single library the
    // reviewer picked in the dropdown. Returns {results:[{kavitaSeriesId,displayName,relativePath,fileCount}]}
    // with the library's staleness signal.
    public async Task<IActionResult> OnGetSearchSeriesAsync(int libraryId, string? term)
    {
        // Same JSON 401 convention as the status poll, because the combobox script reads JSON.
        var (_, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return new JsonResult(new { error = "unauthorized" }) { StatusCode = StatusCodes.Status401Unauthorized };
        }

        // A missing or non-positive library id returns an empty result with the same keys as a
        // real search, so the client needs no special case.
        if (libraryId <= 0)
        {
            return new JsonResult(new { results = Array.Empty<object>(), libraryActiveSeriesCount = 0, libraryLastScannedAtUtc = (DateTime?)null });
        }

        // Asks for at most 20 series; the library's active series count and last scan time come
        // back with the results.
        var response = await _libraryIngestService.SearchInventorySeriesAsync(libraryId, term, 20, HttpContext.RequestAborted);
        return new JsonResult(new
        {
            results = response.Results.Select(result => new
            {
                kavitaSeriesId = result.KavitaSeriesId,
                displayName = result.DisplayName,
                relativePath = result.RelativePath,
                fileCount = result.FileCount
            }),
            libraryActiveSeriesCount = response.LibraryActiveSeriesCount,
            libraryLastScannedAtUtc = response.LibraryLastScannedAtUtc
        });
    }

    /// <summary>
    /// Applies one Kavita series to several selected rows by calling the single-row match once per
    /// row.
    /// </summary>
    public async Task<IActionResult> OnPostBulkApplyMatchAsync()
    {
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        try
        {
            int kavitaSeriesId;
            if (!int.TryParse(BulkKavitaSeriesId?.Trim(), out kavitaSeriesId) || kavitaSeriesId <= 0)
            {
                throw new InvalidOperationException("Choose a Kavita series before applying it to the selected rows.");
            }

            // For example, ids [3, 0, 3, 7] become [3, 7].
            var selectedIds = BulkItemIds
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (selectedIds.Count == 0)
            {
                throw new InvalidOperationException("Select at least one row to apply a bulk match.");
            }

            var applied = 0;
            // Only the first call may store the alias, because it is cleared after each row. With
            // three rows and the box ticked, the first row saves the alias and the other two do
            // not.
            var shouldStoreAlias = BulkSaveTitleAlias;
            foreach (var itemId in selectedIds)
            {
                await _libraryIngestService.ApplyManualSeriesMatchAsync(
                    itemId,
                    kavitaSeriesId,
                    shouldStoreAlias,
                    user.Id,
                    HttpContext.RequestAborted);
                shouldStoreAlias = false;
                // If a later row throws, this handler does not undo the rows already applied, and
                // the exception message replaces the success text.
                applied++;
            }

            // Pluralises on the count: 1 gives "row", 2 or more gives "rows".
            StatusMessage = BulkSaveTitleAlias
                ? $"Applied Kavita series #{kavitaSeriesId} to {applied} row{(applied == 1 ? "" : "s")} and saved an ingest alias for future matches."
                : $"Applied Kavita series #{kavitaSeriesId} to {applied} row{(applied == 1 ? "" : "s")}.";
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error applying bulk ingest review match for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        ModelState.Clear();
        await LoadPageStateAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostApplyManualParseAsync()
    {
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        try
        {
            // Blank volume or chapter edits are sent as null, and others are trimmed; the title
            // edit is passed through untouched.
            var volume = string.IsNullOrWhiteSpace(ParsedVolumeEdit) ? null : ParsedVolumeEdit.Trim();
            var chapter = string.IsNullOrWhiteSpace(ParsedChapterEdit) ? null : ParsedChapterEdit.Trim();
            await _libraryIngestService.ApplyManualParseAsync(
                IngestItemId,
                ParsedTitleEdit,
                volume,
                chapter,
                IsOneShotEdit,
                HttpContext.RequestAborted);

            StatusMessage = "Saved the corrected title and re-matched this ingest row.";
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error applying manual parse correction for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        ModelState.Clear();
        await LoadPageStateAsync();
        return Page();
    }

    // AJAX callers (X-Ingest-Async: 1) get a JSON result; plain form posts fall back to
    // a full page reload showing the status message.
    public async Task<IActionResult> OnPostApplyEmbeddedParseAsync()
    {
        // Changes the volume and chapter used for one entry inside an ingest item, or resets them,
        // and reports the resulting target file name.
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        // Only the exact header value "1" selects JSON; any other value or a missing header gets
        // the full page.
        var wantsJson = string.Equals(Request.Headers["X-Ingest-Async"], "1", StringComparison.Ordinal);

        try
        {
            // The service returns the file name the entry will be imported as, and both the
            // message and the JSON echo it.
            var fileName = await _libraryIngestService.ApplyEmbeddedParseOverrideAsync(
                IngestItemId,
                EmbeddedEntryName ?? string.Empty,
                EmbeddedVolumeEdit,
                EmbeddedChapterEdit,
                EmbeddedParseReset,
                HttpContext.RequestAborted);

            StatusMessage = EmbeddedParseReset
                ? $"Reset to the detected numbering — lands as {fileName}."
                : $"Saved — this file now lands as {fileName}.";
            IsError = false;
            if (wantsJson)
            {
                // isLocked is true after a manual save and false after a reset, so the client can
                // show whether the numbering is pinned.
                return new JsonResult(new { success = true, fileName, isLocked = !EmbeddedParseReset, message = StatusMessage });
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error applying embedded parse correction for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
            if (wantsJson)
            {
                // A JSON failure carries only the exception message. The status message and
                // IsError set just above matter only on the full-page path.
                return new JsonResult(new { success = false, message = ex.Message });
            }
        }

        ModelState.Clear();
        await LoadPageStateAsync();
        return Page();
    }

    /// <summary>
    /// Sends the row back to pending review through the service; the user is needed only for
    /// logging.
    /// </summary>
    public async Task<IActionResult> OnPostClearMatchAsync()
    {
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        try
        {
            await _libraryIngestService.ClearManualMatchAsync(IngestItemId, HttpContext.RequestAborted);
            StatusMessage = "Cleared this ingest row back to pending review.";
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error clearing ingest review match for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        ModelState.Clear();
        await LoadPageStateAsync();
        return Page();
    }

    /// <summary>
    /// Removes a remembered folder-to-series mapping. The service's boolean decides between the
    /// "forgot" and "nothing to clear" messages, and neither counts as an error.
    /// </summary>
    public async Task<IActionResult> OnPostClearFolderMapAsync()
    {
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        try
        {
            if (FolderMappingId <= 0 || string.IsNullOrWhiteSpace(FolderTopPath))
            {
                throw new InvalidOperationException("Could not determine which folder map to clear.");
            }

            // The path is trimmed before lookup, so stray spaces in the posted path do not cause a
            // mismatch.
            var removed = await _libraryIngestService.RemoveFolderSeriesMapAsync(
                FolderMappingId,
                FolderTopPath.Trim(),
                HttpContext.RequestAborted);

            StatusMessage = removed
                ? $"Forgot the remembered series for \"{FolderTopPath.Trim()}\"."
                : $"No remembered series to clear for \"{FolderTopPath.Trim()}\".";
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error clearing folder series map for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        ModelState.Clear();
        await LoadPageStateAsync();
        return Page();
    }

    /// <summary>
    /// Drops any manual decision on the row so it goes back to automatic matching.
    /// </summary>
    public async Task<IActionResult> OnPostResetMatchAsync()
    {
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        try
        {
            await _libraryIngestService.ResetAutomaticMatchAsync(IngestItemId, HttpContext.RequestAborted);
            StatusMessage = "Returned this ingest row to automatic matching.";
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error resetting ingest review match for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        ModelState.Clear();
        await LoadPageStateAsync();
        return Page();
    }

    /// <summary>
    /// Adds a skip rule based on the row's series; the message reports that matching rows in the
    /// library become blocked.
    /// </summary>
    public async Task<IActionResult> OnPostSkipSeriesAsync()
    {
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        try
        {
            await _libraryIngestService.AddSeriesSkipRuleAsync(IngestItemId, user.Id, HttpContext.RequestAborted);
            StatusMessage = "Created a series skip rule and blocked matching rows in this library.";
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error creating ingest skip rule for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        ModelState.Clear();
        await LoadPageStateAsync();
        return Page();
    }

    /// <summary>
    /// Assigns one series to every file in a folder group except the excluded ids. The target is an
    /// existing Kavita series, or, when no usable id is given, a new series named from
    /// FolderSeriesNameInput. It can also remember the folder for future scans.
    /// </summary>
    public async Task<IActionResult> OnPostApplyFolderSeriesAsync()
    {
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        try
        {
            if (FolderMappingId <= 0 || string.IsNullOrWhiteSpace(FolderTopPath))
            {
                throw new InvalidOperationException("Could not determine which folder to apply the series to.");
            }

            // Lenient parse: "15" becomes 15, while "", "abc" or "-2" become null and mean a new
            // series instead of raising an error.
            int? kavitaSeriesId = int.TryParse(FolderKavitaSeriesId?.Trim(), out var parsedKavitaSeriesId) && parsedKavitaSeriesId > 0
                ? parsedKavitaSeriesId
                : null;

            var affected = await _libraryIngestService.ApplyFolderSeriesAsync(
                FolderMappingId,
                FolderTopPath.Trim(),
                FolderSeriesNameInput ?? string.Empty,
                kavitaSeriesId,
                SaveFolderMap,
                user.Id,
                FolderExcludedItemIds,
                HttpContext.RequestAborted);

            // Describes the target for the message, using the trimmed name input when a new series
            // is being created.
            var targetText = kavitaSeriesId.HasValue
                ? $"Kavita series #{kavitaSeriesId.Value}"
                : $"a new series \"{(FolderSeriesNameInput ?? string.Empty).Trim()}\"";
            StatusMessage = $"Applied {targetText} to {affected} file{(affected == 1 ? "" : "s")} in \"{FolderTopPath.Trim()}\"" +
                (SaveFolderMap ? " and remembered this folder for future scans." : ".");
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error applying folder series for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        ModelState.Clear();
        await LoadPageStateAsync();
        return Page();
    }

    /// <summary>
    /// Assigns a series to an arbitrary cluster of rows, either an existing Kavita series or a
    /// proposed new series named from ClusterSeriesName.
    /// </summary>
    public async Task<IActionResult> OnPostApplyClusterSeriesAsync()
    {
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        try
        {
            int? kavitaSeriesId = null;
            // A blank id is allowed and means a proposed new series; only a non-blank value is
            // validated.
            if (!string.IsNullOrWhiteSpace(ClusterKavitaSeriesId))
            {
                if (!int.TryParse(ClusterKavitaSeriesId.Trim(), out var parsedKavitaSeriesId) || parsedKavitaSeriesId <= 0)
                {
                    throw new InvalidOperationException("The Kavita series ID for the cluster must be a positive number.");
                }
                kavitaSeriesId = parsedKavitaSeriesId;
            }

            var affected = await _libraryIngestService.ApplyClusterSeriesAsync(
                ClusterMappingId,
                ClusterItemIds,
                ClusterSeriesName ?? string.Empty,
                kavitaSeriesId,
                ClusterSaveAlias,
                user.Id,
                ClusterExcludedItemIds,
                HttpContext.RequestAborted);

            // With no id the rows are described as staged under the proposed name, rather than
            // applied.
            StatusMessage = kavitaSeriesId.HasValue
                ? $"Applied Kavita series #{kavitaSeriesId} to {affected} clustered file(s)."
                : $"Staged {affected} clustered file(s) as proposed new series '{ClusterSeriesName}'.";
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error applying cluster series for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        ModelState.Clear();
        await LoadPageStateAsync();
        return Page();
    }

    /// <summary>
    /// Returns at most five ranked series suggestions for one row as JSON. Each one notes its
    /// source and either a Kavita id or a MangaBaka id.
    /// </summary>
    public async Task<IActionResult> OnGetSeriesSuggestionsAsync(int itemId)
    {
        var (_, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return new JsonResult(new { error = "unauthorized" }) { StatusCode = StatusCodes.Status401Unauthorized };
        }

        // Scores are rounded to three decimals for display; for example 0.87654 is sent as 0.877.
        var suggestions = await _libraryIngestService.GetSeriesSuggestionsAsync(itemId, take: 5, HttpContext.RequestAborted);
        return new JsonResult(new
        {
            suggestions = suggestions.Select(suggestion => new
            {
                source = suggestion.Source,
                name = suggestion.Name,
                score = Math.Round(suggestion.Score, 3),
                kavitaSeriesId = suggestion.KavitaSeriesId,
                mangaBakaSeriesId = suggestion.MangaBakaSeriesId,
                folderName = suggestion.FolderName
            })
        });
    }

    /// <summary>
    /// Applies the MangaBaka series the admin confirmed from the suggestion list to the row in
    /// IngestItemId.
    /// </summary>
    public async Task<IActionResult> OnPostApplyMangaBakaSuggestionAsync()
    {
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        try
        {
            await _libraryIngestService.ApplyMangaBakaSuggestionAsync(IngestItemId, SuggestionMangaBakaId, user.Id, HttpContext.RequestAborted);
            StatusMessage = "Applied the confirmed MangaBaka suggestion to this ingest row.";
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error applying MangaBaka suggestion for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        ModelState.Clear();
        await LoadPageStateAsync();
        return Page();
    }

    /// <summary>
    /// Stores a folder-to-series alias for the group. The service returns the series name it
    /// resolved, which is then quoted in the message.
    /// </summary>
    public async Task<IActionResult> OnPostSaveFolderAliasAsync()
    {
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        try
        {
            if (FolderMappingId <= 0 || string.IsNullOrWhiteSpace(FolderTopPath))
            {
                throw new InvalidOperationException("Could not determine which folder to save.");
            }

            var seriesName = await _libraryIngestService.SaveFolderSeriesAliasAsync(
                FolderMappingId,
                FolderTopPath.Trim(),
                user.Id,
                HttpContext.RequestAborted);

            StatusMessage = $"Saved folder → series alias: \"{FolderTopPath.Trim()}\" will auto-route to \"{seriesName}\" on future scans.";
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error saving folder series alias for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        ModelState.Clear();
        await LoadPageStateAsync();
        return Page();
    }

    /// <summary>
    /// Blocks every file in the folder group and adds skip rules for its series; the returned count
    /// is the number of files blocked.
    /// </summary>
    public async Task<IActionResult> OnPostSkipFolderAsync()
    {
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        try
        {
            if (FolderMappingId <= 0 || string.IsNullOrWhiteSpace(FolderTopPath))
            {
                throw new InvalidOperationException("Could not determine which folder to skip.");
            }

            var affected = await _libraryIngestService.SkipFolderAsync(
                FolderMappingId,
                FolderTopPath.Trim(),
                user.Id,
                HttpContext.RequestAborted);

            StatusMessage = $"Skipped \"{FolderTopPath.Trim()}\" — blocked {affected} file{(affected == 1 ? "" : "s")} and added skip rule(s) for its series.";
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error skipping folder for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        ModelState.Clear();
        await LoadPageStateAsync();
        return Page();
    }

    // Renders the per-file table partial for one folder group's lazy fill.
    // Returns a bare HTML fragment (no layout).
    public async Task<IActionResult> OnGetFolderItemsAsync(int mappingId, string? topFolder)
    {
        // Returns the plain failureResult rather than JSON, since the caller expects an HTML
        // fragment.
        var (_, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        // A fragment cannot be built without a folder identity, so a non-positive mapping id or a
        // blank folder gets a 400.
        if (mappingId <= 0 || string.IsNullOrWhiteSpace(topFolder))
        {
            return BadRequest();
        }

        // The worklist query is built from the bound filters, and ApplyQuickFilter is not called
        // on this path. The include flags are therefore whatever the query string supplied, or
        // their defaults.
        var (items, namingMode) = await _libraryIngestService.GetFolderItemsAsync(
            mappingId, topFolder, BuildWorklistQuery(), HttpContext.RequestAborted, NamingPreview);

        // Uses the base class's KavitaBaseUrl and the naming mode the service reported, for the
        // partial's links and file-name display.
        return Partial("_IngestFolderItems", new IngestFolderItemsViewModel(mappingId, topFolder, items, KavitaBaseUrl, namingMode));
    }

    /// <summary>
    /// Order matters: ApplyQuickFilter sets the include flags that the worklist query reads, so it
    /// must run before LoadWorklistPageAsync.
    /// </summary>
    private async Task LoadPageStateAsync()
    {
        ApplyQuickFilter();
        await LoadLinkSettingsAsync(false);
        await LoadWorklistPageAsync();
        await LoadStatusAndRunsAsync();
    }

    /// <summary>
    /// Maps the chosen QuickFilter onto the include* flags LibraryIngestService filters on.
    /// "custom" keeps the model-bound checkbox values; a missing or unknown value falls back
    /// to "needs-you".
    /// </summary>
    private void ApplyQuickFilter()
    {
        // Trims and lowercases first, so " Ready " selects the "ready" preset.
        var quickFilter = (QuickFilter ?? string.Empty).Trim().ToLowerInvariant();
        switch (quickFilter)
        {
            // "ready" shows matched rows only.
            case "ready":
                IncludeMatched = true;
                IncludePending = false;
                IncludeBlocked = false;
                IncludeFailed = false;
                IncludeImported = false;
                break;
            // "all" shows every status except rows already imported.
            case "all":
                IncludeMatched = true;
                IncludePending = true;
                IncludeBlocked = true;
                IncludeFailed = true;
                IncludeImported = false;
                break;
            case "custom":
                break;
            // "needs-you" hides matched and imported rows and shows pending, blocked and failed
            // ones; the default branch below applies the same preset.
            case "needs-you":
                IncludeMatched = false;
                IncludePending = true;
                IncludeBlocked = true;
                IncludeFailed = true;
                IncludeImported = false;
                break;
            default:
                // An unknown value such as "foo" is rewritten here, so the view highlights the
                // preset that is actually in effect.
                quickFilter = "needs-you";
                IncludeMatched = false;
                IncludePending = true;
                IncludeBlocked = true;
                IncludeFailed = true;
                IncludeImported = false;
                break;
        }

        // Writes back the normalised value, for example "ready" for " Ready ".
        QuickFilter = quickFilter;
    }

    /// <summary>
    /// Loads the folder settings, the latest scan run, the newest import runs, and the processing
    /// records of the selected run.
    /// </summary>
    private async Task LoadStatusAndRunsAsync()
    {
        IngestFolderSettings = await _libraryIngestService.GetIngestFolderSettingsAsync(HttpContext.RequestAborted);
        LatestScanRun = await _libraryIngestService.GetLatestScanRunAsync(HttpContext.RequestAborted);
        // AsNoTracking is enough because these rows are only displayed.
        Runs = await AppContext.LibraryIngestImportRuns
            .AsNoTracking()
            .OrderByDescending(run => run.StartedAtUtc)
            .Take(MaxRuns)
            .ToListAsync(HttpContext.RequestAborted);

        // With no runs at all, both the selection and its records are cleared and RunId keeps
        // whatever was bound.
        if (Runs.Count == 0)
        {
            SelectedRun = null;
            SelectedRunRecords = [];
            return;
        }

        // A missing RunId, or one outside the newest MaxRuns runs, falls back to the newest run.
        // For example, RunId 5 when only runs 80 to 181 are listed becomes the newest run's id.
        if (!RunId.HasValue || Runs.All(run => run.Id != RunId.Value))
        {
            RunId = Runs[0].Id;
        }

        // After the fallback above, this lookup always finds a run, because RunId is now one of
        // the listed ids.
        SelectedRun = Runs.FirstOrDefault(run => run.Id == RunId.Value);
        SelectedRunRecords = SelectedRun is null
            ? []
            : await AppContext.LibraryIngestProcessingRecords
                .AsNoTracking()
                .Where(record => record.ImportRunId == SelectedRun.Id)
                .OrderByDescending(record => record.ProcessedAtUtc)
                .Take(MaxRunRecords)
                .ToListAsync(HttpContext.RequestAborted);
    }

    /// <summary>
    /// Packs the bound filters, grouping and paging into the service's query record. It is shared
    /// by the full-page load and the lazy folder fetch.
    /// </summary>
    private LibraryIngestService.IngestFolderWorklistQuery BuildWorklistQuery()
    {
        return new LibraryIngestService.IngestFolderWorklistQuery(
            SearchTerm,
            LibraryId,
            IncludeMatched,
            IncludePending,
            IncludeBlocked,
            IncludeFailed,
            IncludeImported,
            GroupBy,
            PageNumber,
            DefaultPageSize);
    }

    /// <summary>
    /// Loads one page of folder groups. If PageNumber is past the end, it loads again once at the
    /// last page.
    /// </summary>
    private async Task LoadWorklistPageAsync()
    {
        WorklistPage = await _libraryIngestService.GetFolderWorklistAsync(BuildWorklistQuery(), HttpContext.RequestAborted);
        // For example, PageNumber 9 with TotalPages 4 reloads page 4. When TotalPages is 0 (no
        // results), PageNumber is left as-is and no second query runs.
        if (WorklistPage.TotalPages > 0 && PageNumber > WorklistPage.TotalPages)
        {
            PageNumber = WorklistPage.TotalPages;
            WorklistPage = await _libraryIngestService.GetFolderWorklistAsync(BuildWorklistQuery(), HttpContext.RequestAborted);
        }
    }

    /// <summary>
    /// Model for the _IngestFolderItems partial: the folder identity, its file rows, the Kavita
    /// base URL for links, and the naming mode the service reported.
    /// </summary>
    public sealed record IngestFolderItemsViewModel(int MappingId, string TopFolder, IReadOnlyList<LibraryIngestService.IngestBrowseItem> Items, string KavitaBaseUrl, string NamingMode);
}
