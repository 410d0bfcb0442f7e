/*
 * Razor page model for the server settings landing page: its GET handler returns the base class's
 * rejection result when the admin check fails, otherwise loads the library ingest flag into
 * LibraryIngestEnabled and renders the page.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Pages.Server;

public class IndexModel : AdminServerSettingsPageModel
{
    public IndexModel(AppDbContext appContext, KavitaAdminService kavitaAdminService, MangaBakaMetadataService mangaBakaMetadataService, LibraryInventoryScanService libraryInventoryScanService, SeriesMetadataCacheService seriesMetadataCacheService, MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore, UserManager<KavitaDiscordWeb.Models.AppUser> userManager, DiscordWebhookService webhookService, ILogger<IndexModel> logger)
        : base(appContext, kavitaAdminService, mangaBakaMetadataService, libraryInventoryScanService, seriesMetadataCacheService, mangaBakaDownloadProgressStore, userManager, webhookService, logger) { }

    public async Task<IActionResult> OnGetAsync()
    {
        (_, var rejection) = await RequireAdminPageUserAsync();
        if (rejection is not null) return rejection;

        // The flag is read again on every GET, so the page reflects the current setting rather
        // than any earlier request.
        LibraryIngestEnabled = await GetLibraryIngestEnabledAsync();
        return Page();
    }
}
