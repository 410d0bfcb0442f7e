/*
 * Serves the JSON endpoints behind the setup wizard, reusing the admin server-settings base class
 * to load, validate and save each settings group. Every handler first calls
 * RequireAdminApiUserAsync and returns its denial result unchanged, so nothing is read or written
 * for non-admins. The wizard reads current state through OnGetCurrentAsync, then posts links,
 * webhooks, the MangaBaka database, library paths and completion as separate steps, each answering
 * with an ok flag and a message. Validation failures come back through Invalid as a 400 with ok
 * false rather than as a page.
 */
using System.Linq;
using System.Threading.Tasks;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using static KavitaDiscordWeb.Services.LibraryInventoryScanService;

namespace KavitaDiscordWeb.Pages;

public class SetupModel : AdminServerSettingsPageModel
{
    private readonly SetupWizardService _setupWizardService;

    public SetupModel(
        AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        MangaBakaMetadataService mangaBakaMetadataService,
        LibraryInventoryScanService libraryInventoryScanService,
        SeriesMetadataCacheService seriesMetadataCacheService,
        MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        SetupWizardService setupWizardService,
        ILogger<SetupModel> logger)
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
        _setupWizardService = setupWizardService;
    }

    /// <summary>
    /// A plain GET has no page of its own and sends the browser to the index.
    /// </summary>
    public IActionResult OnGet() => RedirectToPage("/Index");

    public async Task<IActionResult> OnGetCurrentAsync()
    {
        var (user, denied) = await RequireAdminApiUserAsync();
        if (denied is not null)
        {
            return denied;
        }

        // With keepPostedValues false the stored settings are loaded into the bound properties
        // that the JSON below reads.
        await LoadLinkSettingsAsync(keepPostedValues: false);
        await LoadWebhookSettingsAsync(user.Id, keepPostedValues: false);
        await LoadMangaBakaSettingsAsync(keepPostedValues: false);
        await LoadLibraryInventorySettingsAsync(keepPostedValues: false);

        // isAdmin is a constant true because this point is reached only after the admin check
        // passed; libraries come from SupportedLibraryPathSettings, each with its Kavita folder
        // paths and the selected folder id.
        return new JsonResult(new
        {
            isAdmin = true,
            kavitaBaseUrl = KavitaBaseUrl,
            appBaseUrl = AppBaseUrl,
            serverMessageWebhookUrl = ServerMessageWebhookUrl,
            serverAchievementWebhookUrl = ServerAchievementWebhookUrl,
            mangaBakaManagementMode = MangaBakaManagementMode,
            mangaBakaSeriesDatabasePath = MangaBakaSeriesDatabasePath,
            mangaBakaAutomaticDownloadsEnabled = MangaBakaAutomaticDownloadsEnabled,
            isManagedMangaBakaDatabase = IsManagedMangaBakaDatabase,
            libraries = SupportedLibraryPathSettings.Select(library => new
            {
                libraryId = library.LibraryId,
                libraryName = library.LibraryName,
                libraryType = library.LibraryTypeLabel,
                selectedFolderPathId = library.SelectedFolderPathId,
                localPath = library.LocalPath,
                isEnabled = library.IsEnabled,
                folderPaths = library.FolderPaths.Select(folder => new
                {
                    folderPathId = folder.FolderPathId,
                    kavitaPath = folder.KavitaPath
                })
            })
        });
    }

    public async Task<IActionResult> OnPostMarkSeenAsync()
    {
        var (user, denied) = await RequireAdminApiUserAsync();
        if (denied is not null)
        {
            return denied;
        }

        // The seen flag is stored per admin id, and the request's abort token is passed so the
        // write can be cancelled if the client disconnects.
        await _setupWizardService.MarkSeenAsync(user.Id, HttpContext.RequestAborted);
        return new JsonResult(new { ok = true });
    }

    public async Task<IActionResult> OnPostSaveLinksAsync()
    {
        var (user, denied) = await RequireAdminApiUserAsync();
        if (denied is not null)
        {
            return denied;
        }

        // Both URLs must parse as absolute HTTP addresses; the first one that fails ends the
        // request with its field named in the message, and nothing is saved. The normalized forms,
        // not the posted text, are what get stored.
        if (!TryNormalizeAbsoluteHttpUrl(KavitaBaseUrl, out var normalizedKavita, out var error))
        {
            return Invalid($"Kavita base URL: {error}");
        }

        if (!TryNormalizeAbsoluteHttpUrl(AppBaseUrl, out var normalizedApp, out error))
        {
            return Invalid($"App base URL: {error}");
        }

        await SaveLinkSettingsAsync(user.Id, normalizedKavita, normalizedApp, HttpContext.RequestAborted);
        Logger.LogInformation("Setup wizard saved link settings for admin user {UserId}", user.Id);
        return new JsonResult(new { ok = true, message = "Base URLs saved." });
    }

    public async Task<IActionResult> OnPostSaveWebhooksAsync()
    {
        var (user, denied) = await RequireAdminApiUserAsync();
        if (denied is not null)
        {
            return denied;
        }

        // Blank webhook fields skip the Discord-format check, so either webhook can be left empty;
        // only a non-blank value that fails IsValidDiscordWebhookUrl is rejected.
        if (!string.IsNullOrWhiteSpace(ServerMessageWebhookUrl) && !WebhookService.IsValidDiscordWebhookUrl(ServerMessageWebhookUrl))
        {
            return Invalid("Invalid server message webhook URL. It should look like https://discord.com/api/webhooks/...");
        }

        if (!string.IsNullOrWhiteSpace(ServerAchievementWebhookUrl) && !WebhookService.IsValidDiscordWebhookUrl(ServerAchievementWebhookUrl))
        {
            return Invalid("Invalid server achievement webhook URL. It should look like https://discord.com/api/webhooks/...");
        }

        // Blank posted webhook fields are filled from the stored settings before the mute window is
        // parsed.
        await LoadWebhookSettingsAsync(user.Id, keepPostedValues: true);
        // When the mute window does not parse, both ends come back null instead of failing the
        // request, so no mute window is saved.
        TryParseMuteWindow(
            ServerAchievementMuteStartUtc,
            ServerAchievementMuteEndUtc,
            out var parsedStart,
            out var parsedEnd,
            out _);

        await SaveWebhookSettingsAsync(user.Id, parsedStart, parsedEnd, HttpContext.RequestAborted);
        Logger.LogInformation("Setup wizard saved webhook settings for admin user {UserId}", user.Id);
        return new JsonResult(new { ok = true, message = "Discord webhooks saved." });
    }

    public async Task<IActionResult> OnPostSaveMangaBakaAsync()
    {
        var (user, denied) = await RequireAdminApiUserAsync();
        if (denied is not null)
        {
            return denied;
        }

        // The preferred title languages are always taken from the stored application setting,
        // replacing any bound value before validation and save.
        MangaBakaPreferredTitleLanguages = await GetApplicationSettingValueAsync(
            "mangabaka_preferred_title_languages");
        // A failed validation returns its own message, or a generic path message when it has none;
        // on success the validation result itself is handed to the save.
        var validation = await ValidateMangaBakaSettingsAsync(HttpContext.RequestAborted);
        if (!validation.IsValid)
        {
            return Invalid(validation.ErrorMessage ?? "The MangaBaka database path could not be validated.");
        }

        await SaveMangaBakaSettingsAsync(user.Id, validation, HttpContext.RequestAborted);
        Logger.LogInformation("Setup wizard saved MangaBaka settings for admin user {UserId}", user.Id);
        return new JsonResult(new { ok = true, message = "MangaBaka database configured." });
    }

    public async Task<IActionResult> OnPostSaveLibraryPathsAsync()
    {
        var (user, denied) = await RequireAdminApiUserAsync();
        if (denied is not null)
        {
            return denied;
        }

        // With no mappings posted the step succeeds without calling the save.
        if (LibraryPathMappings.Count == 0)
        {
            return new JsonResult(new { ok = true, message = "No library paths to save." });
        }

        // Only InvalidOperationException from the save becomes a 400 carrying its message; any
        // other exception propagates out of the handler.
        try
        {
            await SaveLibraryPathMappingsAsync(user.Id, HttpContext.RequestAborted);
        }
        catch (System.InvalidOperationException ex)
        {
            return Invalid(ex.Message);
        }
        Logger.LogInformation("Setup wizard saved library path mappings for admin user {UserId}", user.Id);
        return new JsonResult(new { ok = true, message = "Library paths saved." });
    }

    public async Task<IActionResult> OnPostCompleteAsync()
    {
        var (user, denied) = await RequireAdminApiUserAsync();
        if (denied is not null)
        {
            return denied;
        }

        // Completion is recorded against this admin's id and is a separate flag from the one
        // OnPostMarkSeenAsync sets.
        await _setupWizardService.MarkCompletedAsync(user.Id, HttpContext.RequestAborted);
        Logger.LogInformation("Setup wizard completed by admin user {UserId}", user.Id);
        return new JsonResult(new { ok = true, message = "Setup complete." });
    }

    /// <summary>
    /// Shared failure shape: the same ok and message body as successes, but with status 400.
    /// </summary>
    private static JsonResult Invalid(string message) =>
        new(new { ok = false, message }) { StatusCode = StatusCodes.Status400BadRequest };
}
