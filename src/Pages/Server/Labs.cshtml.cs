/*
 * Admin-only page for switching the Library Ingest feature's visibility on or off. GET reads the
 * stored flag into LibraryIngestEnabled. POST saves it and reports the new state, or on failure
 * shows a generic message and re-reads the stored flag.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Pages.Shared;
using KavitaDiscordWeb.Services;

namespace KavitaDiscordWeb.Pages.Server;

[Authorize(Policy = "AdminOnly")]
public class LabsModel : AdminServerSettingsPageModel
{
    public LabsModel(
        AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        MangaBakaMetadataService mangaBakaMetadataService,
        LibraryInventoryScanService libraryInventoryScanService,
        SeriesMetadataCacheService seriesMetadataCacheService,
        MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        ILogger<LabsModel> logger)
        : base(appContext, kavitaAdminService, mangaBakaMetadataService, libraryInventoryScanService, seriesMetadataCacheService, mangaBakaDownloadProgressStore, userManager, webhookService, logger)
    {
    }

    public async Task<IActionResult> OnGetAsync()
    {
        var (_, pageResult) = await RequireAdminPageUserAsync();
        if (pageResult != null) return pageResult;

        // The view renders the toggle from this value.
        LibraryIngestEnabled = await GetLibraryIngestEnabledAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostToggleIngestAsync()
    {
        var (user, pageResult) = await RequireAdminPageUserAsync();
        if (pageResult != null) return pageResult;

        try
        {
            await SaveLibraryIngestEnabledAsync(user.Id, HttpContext.RequestAborted);
            // The message reads LibraryIngestEnabled after the save, so it describes the value
            // that was just saved.
            StatusMessage = LibraryIngestEnabled
                ? "Library Ingest is now visible to admins."
                : "Library Ingest is now hidden.";
            IsError = false;
            Logger.LogInformation("Library Ingest visibility set to {Enabled} by admin user {UserId}", LibraryIngestEnabled, user.Id);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error updating Library Ingest visibility for admin user {UserId}", user.Id);
            // A fixed message is shown instead of the exception text; the details go only to the
            // log.
            StatusMessage = "An error occurred while updating Library Ingest visibility. Please try again.";
            IsError = true;
            // Re-reading the stored flag makes the page show the value actually in effect rather
            // than the one whose save failed.
            LibraryIngestEnabled = await GetLibraryIngestEnabledAsync();
        }

        return Page();
    }
}
