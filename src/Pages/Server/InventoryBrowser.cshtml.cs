/*
 * Admin-only page for browsing library inventory rows with filters and paging, for changing a
 * row's metadata match by hand, and for exporting rows as CSV. The filter and page properties bind
 * on GET as well as POST, so the same filters drive the browse query, the reload after each
 * action, and the export. The override, clear and reset handlers each call the scan service for
 * InventorySeriesId, report the outcome through StatusMessage and IsError, clear ModelState, and
 * reload the link settings and the browse page. The export handlers skip the reload and return a
 * file built from the same filters.
 */
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Options;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Pages.Shared;
using KavitaDiscordWeb.Services;

namespace KavitaDiscordWeb.Pages.Server;

[Authorize(Policy = "AdminOnly")]
public class InventoryBrowserModel : AdminServerSettingsPageModel
{
    /// <summary>
    /// Page size for browsing; the export query passes it as well, together with page 1.
    /// </summary>
    private const int DefaultPageSize = 50;

    public InventoryBrowserModel(
        AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        MangaBakaMetadataService mangaBakaMetadataService,
        LibraryInventoryScanService libraryInventoryScanService,
        SeriesMetadataCacheService seriesMetadataCacheService,
        MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        ILogger<InventoryBrowserModel> logger)
        : base(appContext, kavitaAdminService, mangaBakaMetadataService, libraryInventoryScanService, seriesMetadataCacheService, mangaBakaDownloadProgressStore, userManager, webhookService, logger)
    {
    }

    /// <summary>
    /// The filters below bind from the query string on GET and from the request on POST, so a post
    /// handler rebuilds the same filtered view.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? SearchTerm { get; set; }

    [BindProperty(SupportsGet = true)]
    public int? LibraryId { get; set; }

    /// <summary>
    /// Matched and unmatched rows are shown by default; inactive rows and the manual-overrides-only
    /// filter are off unless requested.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public bool IncludeMatched { get; set; } = true;

    [BindProperty(SupportsGet = true)]
    public bool IncludeUnmatched { get; set; } = true;

    [BindProperty(SupportsGet = true)]
    public bool IncludeInactive { get; set; }

    [BindProperty(SupportsGet = true)]
    public bool OnlyManualOverrides { get; set; }

    /// <summary>
    /// Requested page, starting at 1; LoadBrowsePageAsync may lower it when it is past the last
    /// page.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int PageNumber { get; set; } = 1;

    /// <summary>
    /// Set only on POST; identifies the inventory row that the override, clear and reset actions
    /// apply to.
    /// </summary>
    [BindProperty]
    public int InventorySeriesId { get; set; }

    /// <summary>
    /// Kept as text so that a blank or non-numeric entry reaches the handler and produces a
    /// readable error rather than a binding failure.
    /// </summary>
    [BindProperty]
    public string? OverrideMetadataSeriesId { get; set; }

    /// <summary>
    /// Empty placeholder for page 1 at the default size, so the view has a non-null value before
    /// LoadBrowsePageAsync replaces it.
    /// </summary>
    public LibraryInventoryScanService.InventoryBrowsePage BrowsePage { get; private set; }
        = new([], [], 0, 0, 0, 0, 1, DefaultPageSize);

    public async Task<IActionResult> OnGetAsync()
    {
        var (_, pageResult) = await RequireAdminPageUserAsync();
        if (pageResult != null) return pageResult;

        await LoadPageStateAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostApplyOverrideAsync()
    {
        var (user, pageResult) = await RequireAdminPageUserAsync();
        if (pageResult != null) return pageResult;

        try
        {
            // The trimmed text must parse to a positive int: " 42 " gives 42, while "abc", "0",
            // "-3" or an empty field throw, and the catch shows the message.
            if (!int.TryParse(OverrideMetadataSeriesId?.Trim(), out var metadataSeriesId) || metadataSeriesId <= 0)
            {
                throw new InvalidOperationException("Enter a valid positive metadata series ID to apply an override.");
            }

            await LibraryInventoryScanService.ApplyManualOverrideAsync(InventorySeriesId, metadataSeriesId, user.Id, HttpContext.RequestAborted);
            StatusMessage = $"Applied metadata override #{metadataSeriesId}.";
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error applying inventory override for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        // Clearing ModelState makes the re-rendered inputs show the current property values
        // instead of the posted values held in ModelState.
        ModelState.Clear();
        // Like clear and reset, this reloads both the link settings and the browse page.
        await LoadPageStateAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostClearMatchAsync()
    {
        var (user, pageResult) = await RequireAdminPageUserAsync();
        if (pageResult != null) return pageResult;

        try
        {
            await LibraryInventoryScanService.ClearManualMatchAsync(InventorySeriesId, user.Id, HttpContext.RequestAborted);
            StatusMessage = "Cleared the metadata match for this inventory row.";
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error clearing inventory match for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        ModelState.Clear();
        await LoadPageStateAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostResetOverrideAsync()
    {
        var (user, pageResult) = await RequireAdminPageUserAsync();
        if (pageResult != null) return pageResult;

        try
        {
            await LibraryInventoryScanService.ResetManualOverrideAsync(InventorySeriesId, user.Id, HttpContext.RequestAborted);
            StatusMessage = "Returned this inventory row to automatic matching.";
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error resetting inventory override for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        ModelState.Clear();
        await LoadPageStateAsync();
        return Page();
    }

    /// <summary>
    /// Returns the CSV file directly, so nothing is reloaded for this response.
    /// </summary>
    public async Task<IActionResult> OnPostExportMatchedCsvAsync()
    {
        var (_, pageResult) = await RequireAdminPageUserAsync();
        if (pageResult != null) return pageResult;

        return await ExportCsvAsync(matchedState: true, mode: "matched");
    }

    /// <summary>
    /// Link settings are loaded before the browse page; every post action reloads through this
    /// method.
    /// </summary>
    private async Task LoadPageStateAsync()
    {
        await LoadLinkSettingsAsync();
        await LoadBrowsePageAsync();
    }

    public async Task<IActionResult> OnPostExportUnmatchedCsvAsync()
    {
        var (_, pageResult) = await RequireAdminPageUserAsync();
        if (pageResult != null) return pageResult;

        return await ExportCsvAsync(matchedState: false, mode: "unmatched");
    }

    /// <summary>
    /// Builds the query from the bound filters and the current page.
    /// </summary>
    private async Task LoadBrowsePageAsync()
    {
        BrowsePage = await LibraryInventoryScanService.GetInventoryBrowsePageAsync(new LibraryInventoryScanService.InventoryBrowseQuery(
            SearchTerm,
            LibraryId,
            IncludeMatched,
            IncludeUnmatched,
            IncludeInactive,
            OnlyManualOverrides,
            PageNumber,
            DefaultPageSize), HttpContext.RequestAborted);

        // When the requested page is past the end, for example page 7 of 4 after a filter change,
        // PageNumber is clamped to 4 and the query runs again; with 0 total pages the request is
        // left unchanged.
        if (BrowsePage.TotalPages > 0 && PageNumber > BrowsePage.TotalPages)
        {
            PageNumber = BrowsePage.TotalPages;
            BrowsePage = await LibraryInventoryScanService.GetInventoryBrowsePageAsync(new LibraryInventoryScanService.InventoryBrowseQuery(
                SearchTerm,
                LibraryId,
                IncludeMatched,
                IncludeUnmatched,
                IncludeInactive,
                OnlyManualOverrides,
                PageNumber,
                DefaultPageSize), HttpContext.RequestAborted);
        }
    }

    /// <summary>
    /// mode is used only in the file name; matchedState is passed to the service to choose matched
    /// or unmatched rows, while the browse query carries the rest of the filters.
    /// </summary>
    private async Task<FileContentResult> ExportCsvAsync(bool matchedState, string mode)
    {
        var rows = await LibraryInventoryScanService.GetInventoryExportRowsAsync(new LibraryInventoryScanService.InventoryBrowseQuery(
            SearchTerm,
            LibraryId,
            IncludeMatched,
            IncludeUnmatched,
            IncludeInactive,
            OnlyManualOverrides,
            1,
            DefaultPageSize), matchedState, HttpContext.RequestAborted);

        var csv = new StringBuilder();
        // The header has 19 columns, in the same order as the values appended for each row below.
        csv.AppendLine("Library,Series Name,Relative Path,Full Path,Active,File Count,Directory Count,Kavita Series Id,Metadata Source,Matched,Metadata Id,Metadata Title,Metadata Status,Match Method,Manual Override,Manual Override Metadata Id,Last Seen Utc,Last Scanned Utc,Matched At Utc");

        foreach (var row in rows)
        {
            csv.AppendLine(string.Join(",",
                EscapeCsv(row.LibraryName),
                EscapeCsv(row.DisplayName),
                EscapeCsv(row.RelativePath),
                EscapeCsv(row.FullPath),
                EscapeCsv(row.IsActive),
                EscapeCsv(row.FileCount),
                EscapeCsv(row.DirectoryCount),
                EscapeCsv(row.KavitaSeriesId),
                EscapeCsv(row.MetadataSourceName),
                EscapeCsv(row.HasMetadataMatch),
                EscapeCsv(row.MetadataSeriesId),
                EscapeCsv(row.MetadataTitle),
                EscapeCsv(row.MetadataStatus),
                EscapeCsv(row.MetadataMatchMethod),
                EscapeCsv(row.HasManualOverride),
                EscapeCsv(row.ManualMetadataSeriesId),
                EscapeCsv(row.LastSeenAtUtc.ToString("O")),
                EscapeCsv(row.LastScannedAtUtc.ToString("O")),
                EscapeCsv(row.MatchedAtUtc?.ToString("O"))));
        }

        // The name ends with the current UTC time as yyyyMMddHHmmss, so repeated exports get
        // distinct names unless they fall in the same second.
        var fileName = $"library-inventory-{mode}-{DateTime.UtcNow:yyyyMMddHHmmss}.csv";
        // Encoding.UTF8.GetBytes emits no byte-order mark, so the file is plain UTF-8 text.
        return File(System.Text.Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", fileName);
    }

    /// <summary>
    /// Null becomes an empty cell and other values use ToString, so booleans are written as "True"
    /// or "False". Embedded quotes are doubled first, and the field is wrapped in quotes if it
    /// contains a comma, quote or line break: He said "hi", becomes "He said ""hi"",".
    /// </summary>
    private static string EscapeCsv(object? value)
    {
        var text = value?.ToString() ?? string.Empty;
        if (text.Contains('"'))
        {
            text = text.Replace("\"", "\"\"");
        }

        return text.IndexOfAny([',', '"', '\n', '\r']) >= 0
            ? $"\"{text}\""
            : text;
    }
}
