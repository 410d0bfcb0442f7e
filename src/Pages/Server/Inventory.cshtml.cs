/*
 * Admin-only page for library inventory settings. It loads path mappings and content settings,
 * works out whether each metadata database can be used for scanning, and runs a scan for one
 * library. Every handler first calls RequireAdminPageUserAsync and returns early when that gives a
 * result. Each handler then reports through StatusMessage and IsError and re-renders this page.
 * After a post, the settings are reloaded with keepPostedValues so the submitted rows stay in the
 * form. The scan handler needs the availability flags before it runs, so it loads them first, then
 * saves the posted mappings, then scans.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Pages.Shared;
using KavitaDiscordWeb.Services;

namespace KavitaDiscordWeb.Pages.Server;

[Authorize(Policy = "AdminOnly")]
public class InventoryModel : AdminServerSettingsPageModel
{
    /// <summary>
    /// The ComicsOrg service feeds the availability check, the ingest service reflows pending items
    /// after a content-policy save, and the title-language service supplies the instance default
    /// languages.
    /// </summary>
    private readonly ComicsOrgMetadataService _comicsOrgMetadataService;
    private readonly LibraryIngestService _libraryIngestService;
    private readonly LibraryTitleLanguageService _titleLanguageService;

    /// <summary>
    /// Each CanRun flag is paired with a reason, and both are set only by
    /// LoadLibraryInventoryScanAvailabilityAsync: the reason is null when the flag is true and
    /// holds a message when it is false.
    /// </summary>
    public bool CanRunMangaBakaScan { get; private set; }
    public string? MangaBakaScanBlockedReason { get; private set; }
    public bool CanRunComicsOrgScan { get; private set; }
    public string? ComicsOrgScanBlockedReason { get; private set; }
    /// <summary>
    /// Starts empty so the view has a non-null list before availability is loaded.
    /// </summary>
    public IReadOnlyList<string> InheritedTitleLanguages { get; private set; } = Array.Empty<string>();

    public InventoryModel(
        AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        MangaBakaMetadataService mangaBakaMetadataService,
        ComicsOrgMetadataService comicsOrgMetadataService,
        LibraryIngestService libraryIngestService,
        LibraryTitleLanguageService titleLanguageService,
        LibraryInventoryScanService libraryInventoryScanService,
        SeriesMetadataCacheService seriesMetadataCacheService,
        MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        ILogger<InventoryModel> logger)
        : base(appContext, kavitaAdminService, mangaBakaMetadataService, libraryInventoryScanService, seriesMetadataCacheService, mangaBakaDownloadProgressStore, userManager, webhookService, logger)
    {
        _comicsOrgMetadataService = comicsOrgMetadataService;
        _libraryIngestService = libraryIngestService;
        _titleLanguageService = titleLanguageService;
    }

    /// <summary>
    /// Maps a library's provider to its availability flag; any provider other than MangaBaka or
    /// ComicsOrg yields false, so such libraries can never be scanned from this page.
    /// </summary>
    public bool CanRunScanFor(MetadataProvider provider)
    {
        return provider switch
        {
            Models.MetadataProvider.MangaBaka => CanRunMangaBakaScan,
            Models.MetadataProvider.ComicsOrg => CanRunComicsOrgScan,
            _ => false
        };
    }

    /// <summary>
    /// For unsupported providers this returns a fixed message; for the two supported ones it
    /// returns the stored reason, which is null when that database is available.
    /// </summary>
    public string? ScanBlockedReasonFor(MetadataProvider provider)
    {
        return provider switch
        {
            Models.MetadataProvider.MangaBaka => MangaBakaScanBlockedReason,
            Models.MetadataProvider.ComicsOrg => ComicsOrgScanBlockedReason,
            _ => "This library type does not have a supported metadata database."
        };
    }

    /// <summary>
    /// Settings are loaded before availability; the view needs both to render the library list and
    /// its scan buttons.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
    {
        var (_, pageResult) = await RequireAdminPageUserAsync();
        if (pageResult != null) return pageResult;

        await LoadLibraryInventorySettingsAsync();
        await LoadLibraryInventoryScanAvailabilityAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostSaveLibraryPathMappingsAsync()
    {
        var (user, pageResult) = await RequireAdminPageUserAsync();
        if (pageResult != null) return pageResult;

        try
        {
            await SaveLibraryPathMappingsAsync(user.Id, HttpContext.RequestAborted);
            StatusMessage = "Library path mappings saved.";
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error saving library path mappings for admin user {UserId}", user.Id);
            // The exception message is shown to the admin as it stands.
            StatusMessage = ex.Message;
            IsError = true;
        }

        // The reload runs on both success and failure; it leaves the message set above and keeps
        // the posted rows.
        await LoadLibraryInventorySettingsAsync(keepPostedValues: true);
        await LoadLibraryInventoryScanAvailabilityAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostSaveLibraryContentSettingsAsync()
    {
        var (user, pageResult) = await RequireAdminPageUserAsync();
        if (pageResult != null) return pageResult;

        try
        {
            // The title languages returned by the save are passed straight to the reflow, which
            // reports how many pending ingest items it changed.
            var languages = await SaveLibraryContentSettingsAsync(user.Id, HttpContext.RequestAborted);
            var refreshedItems = await _libraryIngestService.ReflowPendingItemsForTitleLanguageAsync(languages, HttpContext.RequestAborted);
            // The count picks the wording, for example 1 gives "Updated 1 pending ingest item" and
            // 3 gives "Updated 3 pending ingest items"; 0 gives only the saved message. If the
            // reflow throws, SaveLibraryContentSettingsAsync has already returned, yet the catch
            // shows an error.
            StatusMessage = refreshedItems > 0
                ? $"Library content policy saved. Updated {refreshedItems} pending ingest {(refreshedItems == 1 ? "item" : "items")} to the new title language."
                : "Library content policy saved.";
            IsError = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error saving library content settings for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
        }

        await LoadLibraryInventorySettingsAsync(keepPostedValues: true);
        await LoadLibraryInventoryScanAvailabilityAsync();
        return Page();
    }

    /// <summary>
    /// libraryId identifies the library to scan; it must match one of the supported libraries
    /// loaded just below.
    /// </summary>
    public async Task<IActionResult> OnPostRunLibraryInventoryScanAsync(int libraryId)
    {
        var (user, pageResult) = await RequireAdminPageUserAsync();
        if (pageResult != null) return pageResult;

        // Loading first fills SupportedLibraryPathSettings and the availability flags that the
        // lookup and the provider check below rely on.
        await LoadLibraryInventorySettingsAsync(keepPostedValues: true);
        await LoadLibraryInventoryScanAvailabilityAsync();

        // A library that is absent from the supported list, for example one removed since the form
        // was rendered, stops here with an error.
        var library = SupportedLibraryPathSettings.FirstOrDefault(item => item.LibraryId == libraryId);
        if (library == null)
        {
            StatusMessage = "That library is no longer available for inventory scanning.";
            IsError = true;
            return Page();
        }

        var provider = KavitaLibraryTypes.GetMetadataProvider(library.LibraryType);
        if (!CanRunScanFor(provider))
        {
            // The provider's reason is preferred; the message naming the library's database
            // applies only when that reason is null.
            StatusMessage = ScanBlockedReasonFor(provider)
                ?? $"Configure a readable {library.SupportedDatabaseName} database before scanning '{library.LibraryName}'.";
            IsError = true;
            return Page();
        }

        try
        {
            // The posted mappings are saved before scanning so the scan sees them; a failed save
            // means the scan is never started.
            await SaveLibraryPathMappingsAsync(user.Id, HttpContext.RequestAborted);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error saving library path mappings before inventory scan for admin user {UserId}", user.Id);
            StatusMessage = ex.Message;
            IsError = true;
            // Availability was already loaded above, so only the settings are reloaded here,
            // keeping the posted rows beside the save error.
            await LoadLibraryInventorySettingsAsync(keepPostedValues: true);
            return Page();
        }

        try
        {
            var result = await RunLibraryInventoryScanAsync(user.Id, HttpContext.RequestAborted, libraryId);
            StatusMessage = $"Inventory scan of '{library.LibraryName}' completed. Discovered {result.DiscoveryCount} series candidate(s), matched {result.MatchedCount}, unmatched {result.UnmatchedCount}, stale {result.StaleCount}.";
            // A scan that returns an ErrorMessage still shows its counts but is flagged as an
            // error, with the message appended; for example "Discovered 10 series candidate(s),
            // matched 7, unmatched 3, stale 0." followed by the error text.
            IsError = !string.IsNullOrWhiteSpace(result.ErrorMessage);
            if (IsError && !string.IsNullOrWhiteSpace(result.ErrorMessage))
            {
                StatusMessage = $"{StatusMessage} {result.ErrorMessage}";
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error running library inventory scan for library {LibraryId} by admin user {UserId}", libraryId, user.Id);
            StatusMessage = $"Could not scan '{library.LibraryName}': {ex.Message}";
            IsError = true;
        }

        // Availability is not reloaded after the scan; the values loaded at the start of the
        // handler are still used.
        await LoadLibraryInventorySettingsAsync(keepPostedValues: true);
        return Page();
    }

    /// <summary>
    /// Queries each provider's configured database state in turn, and falls back to a generic
    /// message when a database is unavailable but reports no error text of its own.
    /// </summary>
    private async Task LoadLibraryInventoryScanAvailabilityAsync()
    {
        InheritedTitleLanguages = await _titleLanguageService.GetInstanceDefaultAsync(HttpContext.RequestAborted);

        var mangaBakaState = await MangaBakaMetadataService.GetConfiguredDatabaseStateAsync(HttpContext.RequestAborted);
        CanRunMangaBakaScan = mangaBakaState.IsAvailable;
        MangaBakaScanBlockedReason = mangaBakaState.IsAvailable
            ? null
            : mangaBakaState.ErrorMessage ?? "Configure a readable MangaBaka database before running an inventory scan.";

        var comicsOrgState = await _comicsOrgMetadataService.GetConfiguredDatabaseStateAsync(HttpContext.RequestAborted);
        CanRunComicsOrgScan = comicsOrgState.IsAvailable;
        ComicsOrgScanBlockedReason = comicsOrgState.IsAvailable
            ? null
            : comicsOrgState.ErrorMessage ?? "Configure a readable Comics.org database before running an inventory scan.";
    }
}
