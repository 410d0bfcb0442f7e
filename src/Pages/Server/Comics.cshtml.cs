/*
 * Admin page that points the Comics.org metadata lookup at a series database file and sets the
 * language used for matching. On post, ComicsOrgMetadataService.ValidateDatabasePathAsync checks
 * the path first. Only a valid result is written, as three ApplicationSetting rows committed by
 * one SaveChangesAsync: the path, the language and a check timestamp. Loading fills the form from
 * those settings and fills the status properties from the service's configured database state.
 * Both handlers require an admin first.
 */
using System.Globalization;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using AppUser = KavitaDiscordWeb.Models.AppUser;

namespace KavitaDiscordWeb.Pages.Server;

public class ComicsModel : AdminServerSettingsPageModel
{
    private readonly ComicsOrgMetadataService _comicsOrgMetadataService;

    [BindProperty]
    public string? ComicsOrgSeriesDatabasePath { get; set; }

    [BindProperty]
    public string? ComicsOrgMatchLanguage { get; set; }

    /// <summary>
    /// These status values come from the service's database state, not from the posted form.
    /// </summary>
    public bool HasConfiguredComicsOrgDatabaseFile { get; private set; }
    public bool ComicsOrgDatabaseIsValid { get; private set; }
    public int ComicsOrgSeriesCount { get; private set; }
    public string? ComicsOrgDatabaseError { get; private set; }
    public DateTime? ComicsOrgLastCheckedAtUtc { get; private set; }

    public ComicsModel(AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        MangaBakaMetadataService mangaBakaMetadataService,
        LibraryInventoryScanService libraryInventoryScanService,
        SeriesMetadataCacheService seriesMetadataCacheService,
        MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
        ComicsOrgMetadataService comicsOrgMetadataService,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        ILogger<ComicsModel> logger)
        : base(appContext, kavitaAdminService, mangaBakaMetadataService, libraryInventoryScanService,
            seriesMetadataCacheService, mangaBakaDownloadProgressStore, userManager, webhookService, logger)
    {
        _comicsOrgMetadataService = comicsOrgMetadataService;
    }

    public async Task<IActionResult> OnGetAsync()
    {
        var (_, forbidden) = await RequireAdminPageUserAsync();
        if (forbidden is not null) return forbidden;

        await LoadComicsOrgSettingsAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var (user, forbidden) = await RequireAdminPageUserAsync();
        if (forbidden is not null) return forbidden;

        // Validation runs before any write, so an invalid path leaves all three stored settings
        // unchanged. The service's error message is shown as it is.
        var validation = await _comicsOrgMetadataService.ValidateDatabasePathAsync(ComicsOrgSeriesDatabasePath, HttpContext.RequestAborted);
        if (!validation.IsValid)
        {
            StatusMessage = validation.ErrorMessage;
            IsError = true;
            await LoadComicsOrgSettingsAsync(keepPostedValues: true);
            return Page();
        }

        try
        {
            // A null normalized path is stored as an empty string, and the success message below
            // reports that case as the database being cleared.
            await UpsertSettingAsync("comicsorg_series_database_path", validation.NormalizedPath ?? string.Empty, user.Id);
            // Blank input falls back to "en". Otherwise the value is trimmed and lower-cased, so "
            // EN " is stored as "en".
            var normalizedLanguage = string.IsNullOrWhiteSpace(ComicsOrgMatchLanguage)
                ? "en"
                : ComicsOrgMatchLanguage.Trim().ToLowerInvariant();
            await UpsertSettingAsync("comicsorg_match_language", normalizedLanguage, user.Id);
            // The "O" round-trip format is what the loader parses back with RoundtripKind, so the
            // UTC kind survives storage.
            await UpsertSettingAsync(
                "comicsorg_series_database_last_checked_at",
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                user.Id);
            // UpsertSettingAsync only stages changes on the context. This single call commits all
            // three settings together.
            await AppContext.SaveChangesAsync(HttpContext.RequestAborted);
            // N0 formats 12345 with the current culture's thousands separator. The normalized path
            // is also passed to the base class's storage-warning helper.
            StatusMessage = AppendDatabaseStorageWarning(string.IsNullOrWhiteSpace(validation.NormalizedPath)
                    ? "Comics.org database cleared."
                    : $"Comics.org database saved — {validation.SeriesCount:N0} series available.",
                validation.NormalizedPath);
            IsError = false;
            Logger.LogInformation("Comics.org settings updated for admin user {UserId}", user.Id);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error saving Comics.org settings for admin user {UserId}", user.Id);
            StatusMessage = "An error occurred while saving Comics.org settings. Please try again.";
            IsError = true;
        }

        await LoadComicsOrgSettingsAsync(keepPostedValues: true);
        return Page();
    }

    /// <summary>
    /// When keepPostedValues is false, the form fields are read from storage. When it is true, the
    /// bound posted values stay. Either way, a blank language shows as "en" and the status fields
    /// are refreshed.
    /// </summary>
    private async Task LoadComicsOrgSettingsAsync(bool keepPostedValues = false)
    {
        if (!keepPostedValues)
        {
            ComicsOrgSeriesDatabasePath = await GetApplicationSettingValueAsync("comicsorg_series_database_path");
            ComicsOrgMatchLanguage = await GetApplicationSettingValueAsync("comicsorg_match_language");
        }

        if (string.IsNullOrWhiteSpace(ComicsOrgMatchLanguage))
        {
            ComicsOrgMatchLanguage = "en";
        }

        var state = await _comicsOrgMetadataService.GetConfiguredDatabaseStateAsync(HttpContext.RequestAborted);

        HasConfiguredComicsOrgDatabaseFile = !string.IsNullOrWhiteSpace(state.ConfiguredPath);
        ComicsOrgDatabaseIsValid = state.IsAvailable;
        ComicsOrgSeriesCount = state.SeriesCount;
        ComicsOrgDatabaseError = state.ErrorMessage;

        // The timestamp is always read from storage, even when posted values are kept. An absent
        // or unparseable value leaves ComicsOrgLastCheckedAtUtc null.
        var lastCheckedRaw = await GetApplicationSettingValueAsync("comicsorg_series_database_last_checked_at");
        if (DateTime.TryParse(
                lastCheckedRaw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var lastChecked))
        {
            ComicsOrgLastCheckedAtUtc = lastChecked;
        }
    }

    /// <summary>
    /// Finds the setting by key, then either adds a new row or updates its value, editor and
    /// UpdatedAt in place. It never saves, so the caller must call SaveChangesAsync.
    /// </summary>
    private async Task UpsertSettingAsync(string key, string value, int userId)
    {
        var setting = await AppContext.ApplicationSettings.FirstOrDefaultAsync(s => s.Key == key, HttpContext.RequestAborted);
        if (setting is null)
        {
            AppContext.ApplicationSettings.Add(new ApplicationSetting
            {
                Key = key,
                Value = value,
                UpdatedByUserId = userId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            });
            return;
        }

        setting.Value = value;
        setting.UpdatedByUserId = userId;
        setting.UpdatedAt = DateTime.UtcNow;
    }
}
