/*
 * Serves the admin MangaBaka tab. GET loads the settings, the plain POST validates and saves them,
 * two handlers run a manual database download, and a polling endpoint reports that download's
 * progress. The full-page download handler re-renders the form, while the AJAX handler returns
 * JSON with a status code. Both download handlers share the injected
 * MangaBakaDownloadProgressStore: they Start it, feed it through a Progress callback, and finish
 * with Complete or Fail. The status endpoint only reads the store's Current snapshot. A new
 * Discover precomputation is built only when the download result says a new database was enqueued.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace KavitaDiscordWeb.Pages.Server;

/// <summary>
/// Model for the MangaBaka tab.
/// </summary>
public class MangaBakaModel : AdminServerSettingsPageModel
{
    /// <summary>
    /// Used only by ExecuteManagedDownloadAndRefreshDiscoverAsync to rebuild Discover aggregates
    /// after a download.
    /// </summary>
    private readonly DiscoverProjectionService _discoverProjectionService;

    /// <summary>
    /// Creates the MangaBaka page model.
    /// </summary>
    public MangaBakaModel(
        AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        MangaBakaMetadataService mangaBakaMetadataService,
        LibraryInventoryScanService libraryInventoryScanService,
        SeriesMetadataCacheService seriesMetadataCacheService,
        DiscoverProjectionService discoverProjectionService,
        MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        ILogger<MangaBakaModel> logger)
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
        _discoverProjectionService = discoverProjectionService;
    }

    /// <summary>
    /// Handles GET requests to the MangaBaka page.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
    {
        // Only the failure result matters here, because loading settings needs no user id.
        var (_, unauthorizedResult) = await RequireAdminPageUserAsync();
        if (unauthorizedResult != null)
        {
            return unauthorizedResult;
        }

        // Loads the stored settings so the form shows the persisted values.
        await LoadMangaBakaSettingsAsync();

        return Page();
    }

    /// <summary>
    /// Handles POST requests to save MangaBaka settings.
    /// </summary>
    public async Task<IActionResult> OnPostAsync()
    {
        var (user, unauthorizedResult) = await RequireAdminPageUserAsync();
        if (unauthorizedResult != null)
        {
            return unauthorizedResult;
        }

        // Validation runs first and supplies the normalized values that SaveMangaBakaSettingsAsync
        // and the storage warning below consume.
        var mangaBakaValidation = await ValidateMangaBakaSettingsAsync(HttpContext.RequestAborted);
        if (!mangaBakaValidation.IsValid)
        {
            StatusMessage = mangaBakaValidation.ErrorMessage;
            IsError = true;
            // An invalid form is never saved; the page reloads its settings and shows the
            // validation error.
            await LoadMangaBakaSettingsAsync(true);

            return Page();
        }

        try
        {
            await SaveMangaBakaSettingsAsync(user.Id, mangaBakaValidation, HttpContext.RequestAborted);

            // Whatever AppendDatabaseStorageWarning decides from the normalized path may be added
            // to the success text.
            StatusMessage = AppendDatabaseStorageWarning("Server settings saved successfully!", mangaBakaValidation.NormalizedPath);
            IsError = false;
            Logger.LogInformation("MangaBaka settings updated for admin user {UserId}", user.Id);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error saving MangaBaka settings for admin user {UserId}", user.Id);
            StatusMessage = "An error occurred while saving server settings. Please try again.";
            IsError = true;
        }

        // Reloads after both success and failure, so the form reflects what is actually stored.
        await LoadMangaBakaSettingsAsync(true);

        return Page();
    }

    /// <summary>
    /// Handles POST requests to manually download the latest supported MangaBaka database.
    /// </summary>
    public async Task<IActionResult> OnPostDownloadMangaBakaAsync()
    {
        var (user, unauthorizedResult) = await RequireAdminPageUserAsync();
        if (unauthorizedResult != null)
        {
            return unauthorizedResult;
        }

        // The press counter is incremented and saved before the download starts, so a press is
        // counted even when the download then fails or throws.
        await IncrementApplicationSettingCounterAsync("mangabaka_manual_download_press_count", user.Id, HttpContext.RequestAborted);
        await AppContext.SaveChangesAsync(HttpContext.RequestAborted);
        // Seeds the shared store with a preparing message and this admin's id before any progress
        // update arrives.
        MangaBakaDownloadProgressStore.Start("Preparing MangaBaka download...", false, user.Id);

        try
        {
            // Each ManagedDownloadProgress update is forwarded to the store, where the status
            // endpoint can read it. Progress<T> invokes its callback asynchronously, so updates
            // may reach the store slightly after they are raised.
            var (isSuccess, message) = await ExecuteManagedDownloadAndRefreshDiscoverAsync(
                user.Id,
                new Progress<MangaBakaMetadataService.ManagedDownloadProgress>(update => MangaBakaDownloadProgressStore.Report(update.Percent, update.Message)),
                HttpContext.RequestAborted);

            StatusMessage = message;
            IsError = !isSuccess;
            // The store is marked complete with the returned message whether or not the download
            // succeeded. IsError on the page is what carries the outcome.
            MangaBakaDownloadProgressStore.Complete(message);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error downloading MangaBaka database for admin user {UserId}", user.Id);
            StatusMessage = $"Could not download the MangaBaka database: {ex.Message}";
            IsError = true;
            // An exception leaves the store in the failed state with the same text the page
            // displays.
            MangaBakaDownloadProgressStore.Fail(StatusMessage);
        }

        await LoadMangaBakaSettingsAsync();

        return Page();
    }

    /// <summary>
    /// Starts a manual MangaBaka database download without navigating away from the settings form.
    /// </summary>
    public async Task<IActionResult> OnPostStartMangaBakaDownloadAsync()
    {
        var (user, unauthorizedResult) = await RequireAdminApiUserAsync();
        if (unauthorizedResult != null)
        {
            return unauthorizedResult;
        }

        // The press is counted before the concurrency check, so a rejected 409 attempt still
        // increments the counter.
        await IncrementApplicationSettingCounterAsync("mangabaka_manual_download_press_count", user.Id, HttpContext.RequestAborted);
        await AppContext.SaveChangesAsync(HttpContext.RequestAborted);

        // Only one download runs at a time. If one is already active, the caller gets 409 Conflict
        // and keeps polling the existing progress.
        if (MangaBakaDownloadProgressStore.Current.IsActive)
        {
            var existingMessage = MangaBakaDownloadProgressStore.Current.IsAutomatic
                ? "An automatic MangaBaka download is already running. Its progress is shown below."
                : "A MangaBaka download is already running. Its progress is shown below.";

            return new JsonResult(new { success = false, message = existingMessage })
            {
                StatusCode = 409
            };
        }

        // Start is called only after the active check passed, so this request now owns the store's
        // state.
        MangaBakaDownloadProgressStore.Start("Preparing MangaBaka download...", false, user.Id);

        try
        {
            var progress = new Progress<MangaBakaMetadataService.ManagedDownloadProgress>(update =>
                MangaBakaDownloadProgressStore.Report(update.Percent, update.Message));
            var result = await ExecuteManagedDownloadAndRefreshDiscoverAsync(user.Id, progress, HttpContext.RequestAborted);

            // A handled failure answers 400 and an exception answers 500. Success uses the default
            // 200, so the client can branch on the status code as well as the success flag.
            if (!result.Success)
            {
                MangaBakaDownloadProgressStore.Fail(result.Message);
                return new JsonResult(new { success = false, message = result.Message })
                {
                    StatusCode = 400
                };
            }

            MangaBakaDownloadProgressStore.Complete(result.Message);
            return new JsonResult(new { success = true, message = result.Message });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error downloading MangaBaka database for admin user {UserId} via AJAX", user.Id);
            var errorMessage = $"Could not download the MangaBaka database: {ex.Message}";
            MangaBakaDownloadProgressStore.Fail(errorMessage);
            return new JsonResult(new { success = false, message = errorMessage })
            {
                StatusCode = 500
            };
        }
    }

    /// <summary>
    /// Returns the current MangaBaka download progress.
    /// </summary>
    public async Task<IActionResult> OnGetMangaBakaDownloadStatusAsync()
    {
        var (user, unauthorizedResult) = await RequireAdminApiUserAsync();
        if (unauthorizedResult != null)
        {
            return unauthorizedResult;
        }

        // Reads a single snapshot of the store so all fields in the response describe the same
        // moment.
        var state = MangaBakaDownloadProgressStore.Current;

        // isTriggeredByCurrentUser compares the stored trigger id with the caller. This lets the
        // client tell its own manual download apart from another admin's download or an automatic
        // one.
        return new JsonResult(new
        {
            percent = state.Percent,
            message = state.Message,
            isActive = state.IsActive,
            isCompleted = state.IsCompleted,
            isError = state.IsError,
            isAutomatic = state.IsAutomatic,
            isTriggeredByCurrentUser = state.TriggeredByUserId == user.Id
        });
    }

    /// <summary>
    /// Refreshes Discover aggregates only after a new processed MangaBaka database was published.
    /// </summary>
    private async Task<(bool Success, string Message)> ExecuteManagedDownloadAndRefreshDiscoverAsync(
        int userId,
        IProgress<MangaBakaMetadataService.ManagedDownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        // The tuple returned below comes from this result, while Enqueued decides whether the
        // Discover data is rebuilt.
        var result = await ExecuteManagedMangaBakaDownloadAsync(userId, progress, cancellationToken);
        if (result.Enqueued)
        {
            // When nothing new was enqueued, the rebuild is skipped and the existing Discover
            // projection stays in use.
            var buildResult = await _discoverProjectionService.BuildIfStaleAsync(false, cancellationToken);
            Logger.LogInformation("Rebuilt the Discover precomputation after admin MangaBaka download. {Message}", buildResult.Message);
        }

        return result;
    }

}
