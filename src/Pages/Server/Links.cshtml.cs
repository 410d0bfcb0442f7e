/*
 * Handles an admin page for viewing and editing the Kavita base URL, this app's base URL and the
 * Kavita database path. Both handlers first call RequireAdminPageUserAsync and return its result
 * whenever it is non-null. The post handler normalizes both URLs and checks the database path only
 * when it differs from the stored value. On any validation failure it re-renders with the posted
 * values kept. Otherwise it saves, sets a status message and reloads the stored settings.
 */
using System;
using System.Threading.Tasks;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Pages.Server;

public class LinksModel : AdminServerSettingsPageModel
{
    public LinksModel(
        AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        MangaBakaMetadataService mangaBakaMetadataService,
        LibraryInventoryScanService libraryInventoryScanService,
        SeriesMetadataCacheService seriesMetadataCacheService,
        MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        ILogger<LinksModel> logger) : base(
        appContext,
        kavitaAdminService,
        mangaBakaMetadataService,
        libraryInventoryScanService,
        seriesMetadataCacheService,
        mangaBakaDownloadProgressStore,
        userManager,
        webhookService,
        logger
    )
    {
    }

    public async Task<IActionResult> OnGetAsync()
    {
        // The user is discarded because GET only needs the admin gate.
        var (_, actionResult) = await RequireAdminPageUserAsync();
        if (actionResult != null)
        {
            return actionResult;
        }

        await LoadLinkSettingsAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var (user, actionResult) = await RequireAdminPageUserAsync();
        if (actionResult != null)
        {
            return actionResult;
        }

        // The Kavita URL is checked first, so when both URLs are bad only its error is shown.
        // Keeping posted values means the admin does not lose what they typed.
        if (!TryNormalizeAbsoluteHttpUrl(KavitaBaseUrl, out var normalizedKavitaBaseUrl, out var kavitaUrlError))
        {
            StatusMessage = kavitaUrlError;
            IsError = true;
            await LoadLinkSettingsAsync(keepPostedValues: true);
            return Page();
        }

        if (!TryNormalizeAbsoluteHttpUrl(AppBaseUrl, out var normalizedAppBaseUrl, out var appUrlError))
        {
            StatusMessage = appUrlError;
            IsError = true;
            await LoadLinkSettingsAsync(keepPostedValues: true);
            return Page();
        }

        // A blank or whitespace-only path becomes null, which means clearing it. The ordinal
        // comparison treats a case-only change, such as "/Data" to "/data", as a change.
        var normalizedKavitaDatabasePath = string.IsNullOrWhiteSpace(KavitaDatabasePath) ? null : KavitaDatabasePath.Trim();
        var currentKavitaDatabasePath = await GetApplicationSettingValueAsync("kavita_database_path");
        var databasePathChanged = !string.Equals(currentKavitaDatabasePath, normalizedKavitaDatabasePath, StringComparison.Ordinal);

        // Validation runs only for a changed, non-null path, so resubmitting the stored path or
        // clearing it skips the database check.
        if (databasePathChanged &&
            normalizedKavitaDatabasePath is not null &&
            !KavitaConnectionResolver.ValidateKavitaDatabase(normalizedKavitaDatabasePath, out var databaseError))
        {
            StatusMessage = databaseError;
            IsError = true;
            await LoadLinkSettingsAsync(keepPostedValues: true);
            return Page();
        }

        try
        {
            // Passing RequestAborted lets a client disconnect cancel the saves. Any resulting
            // exception lands in the catch below.
            await SaveLinkSettingsAsync(user!.Id, normalizedKavitaBaseUrl, normalizedAppBaseUrl, HttpContext.RequestAborted);
            // The flag is replaced by the save's own result, and that result chooses between the
            // restart message and the plain success message.
            databasePathChanged = await SaveKavitaDatabasePathAsync(
                user!.Id,
                normalizedKavitaDatabasePath,
                HttpContext.RequestAborted
            );

            StatusMessage = AppendDatabaseStorageWarning(
                databasePathChanged
                    ? "Server settings saved. Restart Marginalia for the new Kavita database path to take effect."
                    : "Server settings saved successfully!",
                KavitaDatabasePath
            );
            IsError = false;
            Logger.LogInformation(
                "Server link settings updated for admin user {UserId}",
                user!.Id
            );
        }
        catch (Exception ex)
        {
            Logger.LogError(
                ex,
                "Error saving server link settings for admin user {UserId}",
                user!.Id
            );
            // The exception details go only to the log, and the admin sees a generic message.
            StatusMessage = "An error occurred while saving server settings. Please try again.";
            IsError = true;
        }

        // This reload runs without keepPostedValues, so after success or a save error the form
        // shows what is actually stored.
        await LoadLinkSettingsAsync();
        return Page();
    }
}
