/*
 * Admin page for bookmark sharing limits: one server-wide share cap, plus per-user overrides
 * stored as UserBookmarkShareSetting rows. Each handler first calls RequireAdminPageUserAsync and
 * returns its forbidden result when there is one, so nothing is read or written for a non-admin.
 * The main post refuses a cap below 1 before saving. The per-user post treats a missing or
 * non-positive cap as a request to delete the override. Every handler ends by reloading the
 * settings and re-rendering the page, with StatusMessage and IsError describing the outcome.
 */
using System.Globalization;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;

namespace KavitaDiscordWeb.Pages.Server;

public class BookmarksModel : AdminServerSettingsPageModel
{
    public BookmarksModel(AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        MangaBakaMetadataService mangaBakaMetadataService,
        LibraryInventoryScanService libraryInventoryScanService,
        SeriesMetadataCacheService seriesMetadataCacheService,
        MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        ILogger<BookmarksModel> logger)
        : base(appContext, kavitaAdminService, mangaBakaMetadataService, libraryInventoryScanService,
            seriesMetadataCacheService, mangaBakaDownloadProgressStore, userManager, webhookService, logger)
    {
    }

    public async Task<IActionResult> OnGetAsync()
    {
        var (_, forbidden) = await RequireAdminPageUserAsync();
        if (forbidden is not null) return forbidden;

        await LoadBookmarkSettingsAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var (user, forbidden) = await RequireAdminPageUserAsync();
        if (forbidden is not null) return forbidden;

        // A cap of 0 or less is refused before anything reaches the database. The reload keeps the
        // posted values, so the admin sees what they entered next to the error.
        if (BookmarkShareCap < 1)
        {
            StatusMessage = "Bookmark share cap must be at least 1.";
            IsError = true;
            await LoadBookmarkSettingsAsync(keepPostedValues: true);
            return Page();
        }

        try
        {
            // The request's abort token is passed through. A cancelled request throws and lands in
            // the catch below, where it is reported as the same generic error as any other
            // failure.
            await SaveBookmarkSettingsAsync(user.Id, HttpContext.RequestAborted);

            StatusMessage = "Server settings saved successfully!";
            IsError = false;
            Logger.LogInformation("Bookmark settings updated for admin user {UserId}", user.Id);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error saving bookmark settings for admin user {UserId}", user.Id);
            StatusMessage = "An error occurred while saving server settings. Please try again.";
            IsError = true;
        }

        // Reloading with keepPostedValues after both success and failure keeps the form showing
        // the submitted values instead of re-reading them from storage.
        await LoadBookmarkSettingsAsync(keepPostedValues: true);
        return Page();
    }

    /// <summary>
    /// Sets or clears one user's override. For example, cap 5 creates the row or updates it to
    /// ShareCapOverride 5. Cap null, 0 or -3 deletes the row, and when no row exists it still
    /// reports success without saving.
    /// </summary>
    public async Task<IActionResult> OnPostSetUserCapAsync(int targetUserId, int? cap)
    {
        var (user, forbidden) = await RequireAdminPageUserAsync();
        if (forbidden is not null) return forbidden;

        try
        {
            var setting = await AppContext.UserBookmarkShareSettings
                .FirstOrDefaultAsync(s => s.UserId == targetUserId, HttpContext.RequestAborted);

            if (cap is null or <= 0)
            {
                if (setting is not null)
                {
                    AppContext.UserBookmarkShareSettings.Remove(setting);
                    await AppContext.SaveChangesAsync(HttpContext.RequestAborted);
                }
                StatusMessage = "Per-user limit cleared. This user now uses the server default.";
                IsError = false;
            }
            else
            {
                var now = DateTime.UtcNow;
                if (setting is null)
                {
                    AppContext.UserBookmarkShareSettings.Add(new UserBookmarkShareSetting
                    {
                        UserId = targetUserId,
                        ShareCapOverride = cap.Value,
                        UpdatedByUserId = user.Id,
                        CreatedAt = now,
                        UpdatedAt = now
                    });
                }
                else
                {
                    setting.ShareCapOverride = cap.Value;
                    setting.UpdatedByUserId = user.Id;
                    setting.UpdatedAt = now;
                }
                await AppContext.SaveChangesAsync(HttpContext.RequestAborted);
                StatusMessage = "Per-user limit saved.";
                IsError = false;
            }

            // The log shows "(cleared)" for exactly the null or non-positive caps that took the
            // delete branch. A set cap is formatted with the invariant culture.
            Logger.LogInformation(
                "Bookmark share cap override for user {TargetUserId} set to {Cap} by admin {AdminUserId}",
                targetUserId,
                cap.HasValue && cap.Value > 0 ? cap.Value.ToString(CultureInfo.InvariantCulture) : "(cleared)",
                user.Id);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error updating bookmark share cap override for user {TargetUserId}", targetUserId);
            StatusMessage = "An error occurred while updating the per-user limit. Please try again.";
            IsError = true;
        }

        // This reload omits keepPostedValues, so the page shows the stored settings.
        await LoadBookmarkSettingsAsync();
        return Page();
    }
}
