/*
 * Razor page handlers that show and change whether Discover is visible, built on the shared admin
 * settings base. Each handler first asks the base for the admin user and returns its rejection
 * result unchanged if one comes back. GET then loads the stored flag; POST saves the flag, sets a
 * status message and error flag, and renders the same page.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Pages.Server;

public class DiscoverSettingsModel : AdminServerSettingsPageModel
{
    public DiscoverSettingsModel(AppDbContext appContext, KavitaAdminService kavitaAdminService, MangaBakaMetadataService mangaBakaMetadataService, LibraryInventoryScanService libraryInventoryScanService, SeriesMetadataCacheService seriesMetadataCacheService, MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore, UserManager<KavitaDiscordWeb.Models.AppUser> userManager, DiscordWebhookService webhookService, ILogger<DiscoverSettingsModel> logger)
        : base(appContext, kavitaAdminService, mangaBakaMetadataService, libraryInventoryScanService, seriesMetadataCacheService, mangaBakaDownloadProgressStore, userManager, webhookService, logger) { }

    public async Task<IActionResult> OnGetAsync()
    {
        (_, var rejection) = await RequireAdminPageUserAsync();
        // A non-null rejection ends the request before any setting is read.
        if (rejection is not null) return rejection;

        DiscoverEnabled = await GetDiscoverEnabledAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostToggleDiscoverAsync()
    {
        (var user, var rejection) = await RequireAdminPageUserAsync();
        if (rejection is not null) return rejection;

        try
        {
            // HttpContext.RequestAborted lets the save stop if the client disconnects; that
            // cancellation lands in the catch below like any other error.
            await SaveDiscoverEnabledAsync(user.Id, HttpContext.RequestAborted);
            StatusMessage = DiscoverEnabled ? "Discover is now visible to readers." : "Discover is now hidden.";
            IsError = false;
            Logger.LogInformation("Discover visibility set to {Enabled} by admin user {UserId}", DiscoverEnabled, user.Id);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error updating Discover visibility for admin user {UserId}", user.Id);
            StatusMessage = "An error occurred while updating Discover visibility. Please try again.";
            IsError = true;
            // Reloading the flag makes the page show what is saved rather than the value whose
            // save failed.
            DiscoverEnabled = await GetDiscoverEnabledAsync();
        }

        return Page();
    }
}
