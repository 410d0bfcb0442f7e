/*
 * Loads and saves the server-wide admin settings behind an abstract Razor page base that derived
 * admin pages share. Webhook settings live in one NotificationSettings row per user. Link,
 * MangaBaka, bookmark, ingest and Discover settings are key/value ApplicationSettings rows.
 * Library mappings and content settings go through LibraryInventoryScanService. Each Load method
 * fills the bound properties from storage, and keepPostedValues lets a re-rendered form keep what
 * the admin posted. The Upsert and Remove helpers only stage changes on the shared AppDbContext,
 * so every Save method ends with SaveChangesAsync. Handlers are expected to pass an admin check
 * first through one of the RequireAdmin helpers.
 */
using System.Globalization;
using System.IO;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Pages;

/// <summary>
/// The attribute only requires an authenticated user. Whether that user is an admin is checked per
/// handler through RequireAdminPageUserAsync or RequireAdminApiUserAsync, which ask
/// KavitaAdminService rather than Identity roles.
/// </summary>
[Authorize]
/// <summary>
/// Represents the admin server settings page model.
/// </summary>
public abstract class AdminServerSettingsPageModel : PageModel
{
    /// <summary>
    /// These three strings are the only values MangaBakaManagementMode holds after
    /// NormalizeMangaBakaManagementMode runs. Comparisons against them are case-insensitive
    /// throughout, and any unrecognised posted mode collapses to the managed value.
    /// </summary>
    protected const string MangaBakaManagedMode = "managed";
    protected const string MangaBakaManualMode = "manual";
    protected const string MangaBakaDisabledMode = "disabled";

    /// <summary>
    /// A single context is shared by every helper, so changes staged by several Upsert or Remove
    /// calls are committed together by the next SaveChangesAsync call, whichever method makes it.
    /// </summary>
    protected readonly AppDbContext AppContext;
    protected readonly KavitaAdminService KavitaAdminService;
    protected readonly MangaBakaMetadataService MangaBakaMetadataService;
    protected readonly LibraryInventoryScanService LibraryInventoryScanService;
    protected readonly SeriesMetadataCacheService SeriesMetadataCacheService;
    protected readonly MangaBakaDownloadProgressStore MangaBakaDownloadProgressStore;
    protected readonly UserManager<AppUser> UserManager;
    protected readonly DiscordWebhookService WebhookService;
    protected readonly ILogger Logger;

    /// <summary>
    /// Gets or sets the server achievement webhook url.
    /// </summary>
    [BindProperty]
    public string? ServerAchievementWebhookUrl { get; set; }

    /// <summary>
    /// Gets or sets the server message webhook url.
    /// </summary>
    [BindProperty]
    public string? ServerMessageWebhookUrl { get; set; }

    /// <summary>
    /// Gets or sets the server achievement webhook role ids.
    /// </summary>
    [BindProperty]
    public string? ServerAchievementWebhookRoleIds { get; set; }

    /// <summary>
    /// Gets or sets the server achievement mute start utc.
    /// </summary>
    [BindProperty]
    public string? ServerAchievementMuteStartUtc { get; set; }

    /// <summary>
    /// Gets or sets the server achievement mute end utc.
    /// </summary>
    [BindProperty]
    public string? ServerAchievementMuteEndUtc { get; set; }

    /// <summary>
    /// Gets or sets the kavita base url.
    /// </summary>
    [BindProperty]
    public string? KavitaBaseUrl { get; set; }

    /// <summary>
    /// Gets or sets the app base url.
    /// </summary>
    [BindProperty]
    public string? AppBaseUrl { get; set; }

    /// <summary>
    /// Gets or sets the configured Kavita RO database path.
    /// </summary>
    [BindProperty]
    public string? KavitaDatabasePath { get; set; }

    /// <summary>
    /// Gets or sets the configured mangabaka series database path.
    /// </summary>
    [BindProperty]
    public string? MangaBakaSeriesDatabasePath { get; set; }

    /// <summary>
    /// Gets or sets whether MangaBaka database checks and downloads are enabled.
    /// </summary>
    [BindProperty]
    public bool MangaBakaAutomaticDownloadsEnabled { get; set; } = true;

    /// <summary>
    /// Gets or sets the MangaBaka management mode.
    /// </summary>
    [BindProperty]
    public string MangaBakaManagementMode { get; set; } = MangaBakaManagedMode;

    /// <summary>
    /// Gets or sets the preferred MangaBaka title languages.
    /// </summary>
    [BindProperty]
    public string? MangaBakaPreferredTitleLanguages { get; set; }

    /// <summary>
    /// Gets or sets whether library ingest (scan/index) is enabled.
    /// Defaults to false (opt-in).
    /// </summary>
    [BindProperty]
    public bool LibraryIngestEnabled { get; set; }

    /// <summary>
    /// Gets or sets the server-wide maximum number of active shared bookmarks each user may keep.
    /// </summary>
    [BindProperty]
    public int BookmarkShareCap { get; set; } = ApplicationSetting.DefaultBookmarkShareCap;

    /// <summary>
    /// Gets or sets whether reader bookmark notes can be saved anywhere in the app.
    /// </summary>
    [BindProperty]
    public bool BookmarkNotesEnabled { get; set; } = true;

    /// <summary>
    /// Gets or sets whether the public Discover catalogue is enabled.
    /// </summary>
    [BindProperty]
    public bool DiscoverEnabled { get; set; } = true;

    /// <summary>
    /// Holds one row per supported library, in the same order as SupportedLibraryPathSettings.
    /// LoadLibraryInventorySettingsAsync relies on the row count matching that list before it keeps
    /// posted rows.
    /// </summary>
    [BindProperty]
    public List<LibraryPathMappingInputRow> LibraryPathMappings { get; set; } = [];

    /// <summary>
    /// Holds one row per library, supported or not, matched by count against LibraryPathSettings
    /// rather than against the supported subset.
    /// </summary>
    [BindProperty]
    public List<LibraryContentSettingsInputRow> LibraryContentSettings { get; set; } = [];

    /// <summary>
    /// Recomputed by LoadMangaBakaSettingsAsync from the downloaded and published checksums. The
    /// default of true only applies until that load runs.
    /// </summary>
    public bool CanDownloadLatestMangaBaka { get; protected set; } = true;

    /// <summary>
    /// Filled by GetBookmarkShareUsageAsync on every bookmark settings load, including loads that
    /// keep posted values.
    /// </summary>
    public IReadOnlyList<BookmarkShareUsageItem> BookmarkShareUsage { get; protected set; } = Array.Empty<BookmarkShareUsageItem>();

    /// <summary>
    /// The full list returned by the scan service. The two lists below split it on IsSupported, so
    /// every item lands in exactly one of them.
    /// </summary>
    public IReadOnlyList<LibraryInventoryScanService.LibraryPathSettingsItem> LibraryPathSettings { get; protected set; } = Array.Empty<LibraryInventoryScanService.LibraryPathSettingsItem>();

    public IReadOnlyList<LibraryInventoryScanService.LibraryPathSettingsItem> SupportedLibraryPathSettings { get; protected set; } = Array.Empty<LibraryInventoryScanService.LibraryPathSettingsItem>();

    public IReadOnlyList<LibraryInventoryScanService.LibraryPathSettingsItem> UnsupportedLibraryPathSettings { get; protected set; } = Array.Empty<LibraryInventoryScanService.LibraryPathSettingsItem>();

    /// <summary>
    /// Gets or sets the status message.
    /// </summary>
    public string? StatusMessage { get; set; }

    /// <summary>
    /// Gets or sets whether is error.
    /// </summary>
    public bool IsError { get; set; }

    /// <summary>
    /// Gets or sets the mangabaka downloaded at utc.
    /// </summary>
    public DateTime? MangaBakaDownloadedAtUtc { get; protected set; }

    /// <summary>
    /// Gets or sets the mangabaka downloaded checksum.
    /// </summary>
    public string? MangaBakaDownloadedChecksum { get; protected set; }

    /// <summary>
    /// Gets or sets the mangabaka published checksum.
    /// </summary>
    public string? MangaBakaPublishedChecksum { get; protected set; }

    /// <summary>
    /// Gets or sets the mangabaka download status message.
    /// </summary>
    public string? MangaBakaDownloadStatusMessage { get; protected set; }

    /// <summary>
    /// Gets or sets whether is managed mangabaka database.
    /// </summary>
    public bool IsManagedMangaBakaDatabase { get; protected set; }

    /// <summary>
    /// Computed from the current mode string, so before validation it reflects the raw posted
    /// value. It still matches "Disabled" in any letter case.
    /// </summary>
    public bool IsMangaBakaDisabled => string.Equals(MangaBakaManagementMode, MangaBakaDisabledMode, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gets or sets whether has configured mangabaka database file.
    /// </summary>
    public bool HasConfiguredMangaBakaDatabaseFile { get; protected set; }

    /// <summary>
    /// Gets or sets whether mangabaka checksums match.
    /// </summary>
    public bool MangaBakaChecksumsMatch { get; protected set; }

    /// <summary>
    /// Reloaded on every LoadLibraryInventorySettingsAsync call. It stays null when the service
    /// reports no run.
    /// </summary>
    public LibraryInventoryScanRun? LatestLibraryInventoryScanRun { get; protected set; }

    /// <summary>
    /// Derived page models pass their injected services straight through. The base class only
    /// stores them for the load, save and handler methods below.
    /// </summary>
    protected AdminServerSettingsPageModel(
        AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        MangaBakaMetadataService mangaBakaMetadataService,
        LibraryInventoryScanService libraryInventoryScanService,
        SeriesMetadataCacheService seriesMetadataCacheService,
        MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        ILogger logger)
    {
        AppContext = appContext;
        KavitaAdminService = kavitaAdminService;
        MangaBakaMetadataService = mangaBakaMetadataService;
        LibraryInventoryScanService = libraryInventoryScanService;
        SeriesMetadataCacheService = seriesMetadataCacheService;
        MangaBakaDownloadProgressStore = mangaBakaDownloadProgressStore;
        UserManager = userManager;
        WebhookService = webhookService;
        Logger = logger;
    }

    /// <summary>
    /// Returns a tuple in which exactly one side is non-null. A missing Identity user is redirected
    /// to /Login, and an authenticated non-admin is redirected to /Settings/Index. Callers should
    /// return Error when it is set and only otherwise use User.
    /// </summary>
    protected async Task<(AppUser? User, IActionResult? Error)> RequireAdminPageUserAsync()
    {
        var user = await UserManager.GetUserAsync(User);
        if (user is null)
        {
            return (null, RedirectToPage("/Login"));
        }

        var isAdmin = await KavitaAdminService.IsAdminUserAsync(user.Id);
        if (!isAdmin)
        {
            return (null, RedirectToPage("/Settings/Index"));
        }

        return (user, null);
    }

    /// <summary>
    /// JSON counterpart of the page check for AJAX handlers. A missing user yields 401 and a
    /// non-admin yields 403, each with success false and a short message.
    /// </summary>
    protected async Task<(AppUser? User, JsonResult? Error)> RequireAdminApiUserAsync()
    {
        var user = await UserManager.GetUserAsync(User);
        if (user is null)
        {
            return (null, new JsonResult(new { success = false, message = "User not found" }) { StatusCode = 401 });
        }

        var isAdmin = await KavitaAdminService.IsAdminUserAsync(user.Id);
        if (!isAdmin)
        {
            return (null, new JsonResult(new { success = false, message = "Forbidden" }) { StatusCode = 403 });
        }

        return (user, null);
    }

    /// <summary>
    /// Reads the user's notification row without tracking. When keepPostedValues is false every
    /// field is overwritten from storage, and a missing row sets them all to null. When it is true,
    /// only fields the admin left blank are refilled. For example, a posted URL with a blank mute
    /// start keeps the URL and takes the stored start time.
    /// </summary>
    protected async Task LoadWebhookSettingsAsync(int userId, bool keepPostedValues = false)
    {
        var settings = await AppContext.NotificationSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(setting => setting.UserId == userId);

        if (!keepPostedValues || string.IsNullOrWhiteSpace(ServerMessageWebhookUrl))
        {
            ServerMessageWebhookUrl = settings?.ServerMessageWebhookUrl;
        }

        if (!keepPostedValues || string.IsNullOrWhiteSpace(ServerAchievementWebhookUrl))
        {
            ServerAchievementWebhookUrl = settings?.ServerAchievementWebhookUrl;
        }

        if (!keepPostedValues || string.IsNullOrWhiteSpace(ServerAchievementWebhookRoleIds))
        {
            ServerAchievementWebhookRoleIds = settings?.ServerAchievementWebhookRoleIds;
        }

        if (!keepPostedValues || string.IsNullOrWhiteSpace(ServerAchievementMuteStartUtc))
        {
            // Stored minutes are shown as HH:mm. Values outside 0 to 1439 come back as null, which
            // renders as a blank field.
            ServerAchievementMuteStartUtc = FormatMinutesAsTime(settings?.ServerAchievementWebhookMuteStartMinutesUtc);
        }

        if (!keepPostedValues || string.IsNullOrWhiteSpace(ServerAchievementMuteEndUtc))
        {
            ServerAchievementMuteEndUtc = FormatMinutesAsTime(settings?.ServerAchievementWebhookMuteEndMinutesUtc);
        }
    }

    /// <summary>
    /// Upserts the single NotificationSettings row for the user. The bound URL and role-id strings
    /// are written exactly as posted, with no trimming or validation here. Mute minutes are
    /// expected to come from TryParseMuteWindow. CreatedAt is set only on insert, and UpdatedAt
    /// only on update.
    /// </summary>
    protected async Task SaveWebhookSettingsAsync(
        int userId,
        int? muteStartMinutesUtc,
        int? muteEndMinutesUtc,
        CancellationToken cancellationToken)
    {
        var existingSetting = await AppContext.NotificationSettings
            .FirstOrDefaultAsync(setting => setting.UserId == userId, cancellationToken);

        if (existingSetting is null)
        {
            existingSetting = new NotificationSettings
            {
                UserId = userId,
                ServerMessageWebhookUrl = ServerMessageWebhookUrl,
                ServerAchievementWebhookUrl = ServerAchievementWebhookUrl,
                ServerAchievementWebhookRoleIds = ServerAchievementWebhookRoleIds,
                ServerAchievementWebhookMuteStartMinutesUtc = muteStartMinutesUtc,
                ServerAchievementWebhookMuteEndMinutesUtc = muteEndMinutesUtc,
                CreatedAt = DateTime.UtcNow
            };

            AppContext.NotificationSettings.Add(existingSetting);
        }
        else
        {
            existingSetting.ServerMessageWebhookUrl = ServerMessageWebhookUrl;
            existingSetting.ServerAchievementWebhookUrl = ServerAchievementWebhookUrl;
            existingSetting.ServerAchievementWebhookRoleIds = ServerAchievementWebhookRoleIds;
            existingSetting.ServerAchievementWebhookMuteStartMinutesUtc = muteStartMinutesUtc;
            existingSetting.ServerAchievementWebhookMuteEndMinutesUtc = muteEndMinutesUtc;
            existingSetting.UpdatedAt = DateTime.UtcNow;
        }

        // Saving here also commits any other changes already staged on the shared context.
        await AppContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// For each field, the stored row wins when it exists. When no row exists, the ?? keeps
    /// whatever value the property already holds, even if keepPostedValues is false.
    /// </summary>
    protected async Task LoadLinkSettingsAsync(bool keepPostedValues = false)
    {
        if (!keepPostedValues || string.IsNullOrWhiteSpace(KavitaBaseUrl))
        {
            var savedKavitaBaseUrl = await GetApplicationSettingValueAsync("kavita_base_url");
            KavitaBaseUrl = savedKavitaBaseUrl ?? KavitaBaseUrl;
        }

        if (!keepPostedValues || string.IsNullOrWhiteSpace(AppBaseUrl))
        {
            var savedAppBaseUrl = await GetApplicationSettingValueAsync("app_base_url");
            AppBaseUrl = savedAppBaseUrl ?? AppBaseUrl;
        }

        if (!keepPostedValues || string.IsNullOrWhiteSpace(KavitaDatabasePath))
        {
            var savedDatabasePath = await GetApplicationSettingValueAsync("kavita_database_path");
            KavitaDatabasePath = savedDatabasePath ?? KavitaDatabasePath;
        }
    }

    /// <summary>
    /// Leaves the message untouched unless the storage detector reports a risk for the database
    /// path. In that case the risk text is appended after a warning sign, for example "Saved. ⚠
    /// &lt;risk&gt;".
    /// </summary>
    protected static string AppendDatabaseStorageWarning(string message, string? databasePath)
    {
        var storageRisk = StorageMediumDetector.Detect(databasePath).DescribeRisk();
        return storageRisk is null ? message : $"{message} ⚠ {storageRisk}";
    }

    /// <summary>
    /// Trims the path and treats blank input as "remove the setting". The previous value is read
    /// before the change is staged. The method returns whether the stored value changed, using an
    /// ordinal comparison. For example, a stored "/data/k.db" and a posted " /data/k.db " compare
    /// equal after trimming, so it returns false. A blank post with no existing row compares null
    /// to null, so it also returns false.
    /// </summary>
    protected async Task<bool> SaveKavitaDatabasePathAsync(int userId, string? path, CancellationToken cancellationToken)
    {
        var normalized = string.IsNullOrWhiteSpace(path) ? null : path.Trim();
        var previous = await GetApplicationSettingValueAsync("kavita_database_path");
        var changed = !string.Equals(previous, normalized, StringComparison.Ordinal);
        await UpsertOrRemoveApplicationSettingAsync(
            "kavita_database_path",
            normalized,
            userId,
            cancellationToken);
        await AppContext.SaveChangesAsync(cancellationToken);
        return changed;
    }

    /// <summary>
    /// Expects URLs already normalized by TryNormalizeAbsoluteHttpUrl. A null value deletes the
    /// corresponding row instead of storing an empty string.
    /// </summary>
    protected async Task SaveLinkSettingsAsync(
        int userId,
        string? normalizedKavitaBaseUrl,
        string? normalizedAppBaseUrl,
        CancellationToken cancellationToken)
    {
        await UpsertOrRemoveApplicationSettingAsync(
            "kavita_base_url",
            normalizedKavitaBaseUrl,
            userId,
            cancellationToken);

        await UpsertOrRemoveApplicationSettingAsync(
            "app_base_url",
            normalizedAppBaseUrl,
            userId,
            cancellationToken);

        await AppContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Fetches library path settings with the request-aborted token, so a cancelled request stops
    /// the load. The list is split into supported and unsupported items, and the editable input
    /// rows are rebuilt from them.
    /// </summary>
    protected async Task LoadLibraryInventorySettingsAsync(bool keepPostedValues = false)
    {
        LibraryPathSettings = await LibraryInventoryScanService.GetLibraryPathSettingsAsync(HttpContext.RequestAborted);
        SupportedLibraryPathSettings = LibraryPathSettings.Where(item => item.IsSupported).ToList();
        UnsupportedLibraryPathSettings = LibraryPathSettings.Where(item => !item.IsSupported).ToList();

        // Posted rows are kept only when their count matches the current supported libraries. A
        // mismatch means the posted list no longer lines up with the libraries, so it is replaced
        // from storage.
        if (!keepPostedValues || LibraryPathMappings.Count != SupportedLibraryPathSettings.Count)
        {
            LibraryPathMappings = SupportedLibraryPathSettings.Select(item => new LibraryPathMappingInputRow
            {
                LibraryId = item.LibraryId,
                SelectedFolderPathId = item.SelectedFolderPathId,
                LocalPath = item.LocalPath,
                IsEnabled = item.IsEnabled,
            }).ToList();
        }

        // Only regenerate content settings rows from the DB when they don't already hold posted
        // values.
        if (!keepPostedValues || LibraryContentSettings.Count != LibraryPathSettings.Count)
        {
            LibraryContentSettings = LibraryPathSettings.Select(item => new LibraryContentSettingsInputRow
            {
                LibraryId = item.LibraryId,
                BlockOutsideSharing = item.BlockOutsideSharing,
                HideInSafeMode = item.HideInSafeMode,
                PreferredTitleLanguages = item.PreferredTitleLanguages,
            }).ToList();
        }

        // The latest scan run is always reloaded, regardless of keepPostedValues.
        LatestLibraryInventoryScanRun = await LibraryInventoryScanService.GetLatestScanRunAsync(HttpContext.RequestAborted);
    }

    /// <summary>
    /// Maps every posted content row into the service's input record and returns the service's list
    /// unchanged. Persistence happens inside the service, not through this class's
    /// SaveChangesAsync.
    /// </summary>
    protected async Task<IReadOnlyList<int>> SaveLibraryContentSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        return await LibraryInventoryScanService.SaveLibraryContentSettingsAsync(
            LibraryContentSettings.Select(input => new LibraryInventoryScanService.LibraryContentSettingsInput(
                input.LibraryId,
                input.BlockOutsideSharing,
                input.HideInSafeMode,
                input.PreferredTitleLanguages)),
            userId,
            cancellationToken);
    }

    /// <summary>
    /// Forwards every posted mapping row, including disabled ones, to the service, which performs
    /// its own persistence.
    /// </summary>
    protected async Task SaveLibraryPathMappingsAsync(int userId, CancellationToken cancellationToken)
    {
        await LibraryInventoryScanService.SaveLibraryPathMappingsAsync(
            LibraryPathMappings.Select(input => new LibraryInventoryScanService.LibraryPathMappingInput(
                input.LibraryId,
                input.SelectedFolderPathId,
                input.LocalPath,
                input.IsEnabled)),
            userId,
            cancellationToken);
    }

    /// <summary>
    /// When libraryId is null, the service decides the scope of the scan. The user id is passed
    /// along for attribution.
    /// </summary>
    protected async Task<LibraryInventoryScanService.LibraryInventoryScanResult> RunLibraryInventoryScanAsync(
        int userId,
        CancellationToken cancellationToken,
        int? libraryId = null)
    {
        // The scan is always labelled as a manual trigger.
        return await LibraryInventoryScanService.ScanAsync(userId, "manual", libraryId, cancellationToken);
    }

    /// <summary>
    /// Fills the MangaBaka section in a fixed order. The path comes first because the managed-path
    /// check and the mode derivation both use it. Then the automatic-download flag, languages,
    /// download time and stored checksum are loaded. Finally the published checksum is fetched from
    /// the service on every call and compared to decide the download button state and the status
    /// text.
    /// </summary>
    protected async Task LoadMangaBakaSettingsAsync(bool keepPostedValues = false)
    {
        if (!keepPostedValues || string.IsNullOrWhiteSpace(MangaBakaSeriesDatabasePath))
        {
            MangaBakaSeriesDatabasePath = await GetApplicationSettingValueAsync("mangabaka_series_database_path")
                ?? MangaBakaSeriesDatabasePath;
        }

        // A bool always has a value, so a posted value cannot be recognised as blank. The flag is
        // therefore reloaded only when posted values are not being kept.
        if (!keepPostedValues)
        {
            MangaBakaAutomaticDownloadsEnabled = await GetMangaBakaAutomaticDownloadsEnabledAsync();
        }

        if (!keepPostedValues || string.IsNullOrWhiteSpace(MangaBakaPreferredTitleLanguages))
        {
            MangaBakaPreferredTitleLanguages = await GetApplicationSettingValueAsync("mangabaka_preferred_title_languages");
        }

        MangaBakaDownloadedAtUtc = await GetMangaBakaDownloadedAtUtcAsync();
        MangaBakaDownloadedChecksum = await GetApplicationSettingValueAsync("mangabaka_series_database_checksum");
        // Uses the possibly-posted path, so a re-rendered form reports whether the path the admin
        // typed is the managed one.
        IsManagedMangaBakaDatabase = MangaBakaMetadataService.IsManagedDatabasePath(MangaBakaSeriesDatabasePath);

        // The mode is derived rather than stored. If mangabaka_enabled is false the mode is
        // disabled. Otherwise a managed path or a blank path means managed, and any other path
        // means manual. For example, an enabled setup with a custom path "/x/series.db" shows
        // manual.
        if (!keepPostedValues || string.IsNullOrWhiteSpace(MangaBakaManagementMode))
        {
            var isMangaBakaEnabled = await GetMangaBakaEnabledAsync();
            MangaBakaManagementMode = GetMangaBakaManagementMode(
                MangaBakaSeriesDatabasePath,
                IsManagedMangaBakaDatabase,
                isMangaBakaEnabled);
        }

        var publishedChecksumResult = await MangaBakaMetadataService.GetManagedDatabasePublishedChecksumAsync();
        MangaBakaPublishedChecksum = publishedChecksumResult.Checksum;
        HasConfiguredMangaBakaDatabaseFile = !string.IsNullOrWhiteSpace(MangaBakaSeriesDatabasePath)
            && System.IO.File.Exists(MangaBakaSeriesDatabasePath);
        // Both checksums must be non-blank and equal ignoring case, and the published one must be
        // available. For example, a downloaded "ab12" and a published "AB12" count as a match.
        MangaBakaChecksumsMatch = publishedChecksumResult.IsAvailable
            && !string.IsNullOrWhiteSpace(MangaBakaDownloadedChecksum)
            && !string.IsNullOrWhiteSpace(MangaBakaPublishedChecksum)
            && string.Equals(MangaBakaDownloadedChecksum, MangaBakaPublishedChecksum, StringComparison.OrdinalIgnoreCase);
        // The button is allowed when the published checksum cannot be fetched, when nothing has
        // been downloaded yet, or when the checksums differ. A missing local file alone does not
        // re-enable it once the checksums match.
        CanDownloadLatestMangaBaka = !publishedChecksumResult.IsAvailable
            || string.IsNullOrWhiteSpace(MangaBakaDownloadedChecksum)
            || !MangaBakaChecksumsMatch;

        // The branches follow the same precedence as CanDownloadLatestMangaBaka: availability
        // first, then whether a download is recorded, then whether the checksums match. Each case
        // is further split on whether the configured file exists locally.
        if (!publishedChecksumResult.IsAvailable)
        {
            MangaBakaDownloadStatusMessage = publishedChecksumResult.ErrorMessage;
        }
        else if (string.IsNullOrWhiteSpace(MangaBakaDownloadedChecksum))
        {
            MangaBakaDownloadStatusMessage = "No managed MangaBaka download has been recorded yet.";
        }
        else if (MangaBakaChecksumsMatch)
        {
            MangaBakaDownloadStatusMessage = HasConfiguredMangaBakaDatabaseFile
                ? "The managed MangaBaka database is already current."
                : "The managed MangaBaka database path is configured, but the file is missing locally. The current checksum was already downloaded, so the app will wait for a new published checksum before allowing another download.";
        }
        else
        {
            MangaBakaDownloadStatusMessage = HasConfiguredMangaBakaDatabaseFile
                ? "A newer MangaBaka database is available for download."
                : "A newer MangaBaka database is available for download, and the currently configured file is also missing locally.";
        }
    }

    /// <summary>
    /// Produces the path result that SaveMangaBakaSettingsAsync stores. Disabled mode clears the
    /// path and returns a successful result with no path. Managed mode ignores the posted path and
    /// resolves one from the saved setting. Only manual mode validates the posted path through the
    /// service.
    /// </summary>
    protected async Task<MangaBakaMetadataService.DatabasePathValidationResult> ValidateMangaBakaSettingsAsync(CancellationToken cancellationToken)
    {
        // Normalization must happen first, because IsMangaBakaDisabled and the managed comparison
        // both match against these exact mode strings.
        MangaBakaManagementMode = NormalizeMangaBakaManagementMode(MangaBakaManagementMode);

        if (IsMangaBakaDisabled)
        {
            MangaBakaSeriesDatabasePath = null;
            return new MangaBakaMetadataService.DatabasePathValidationResult(true, null, null);
        }

        var isManagedMangaBakaMode = string.Equals(MangaBakaManagementMode, MangaBakaManagedMode, StringComparison.OrdinalIgnoreCase);
        var savedMangaBakaPath = await GetApplicationSettingValueAsync("mangabaka_series_database_path");

        if (isManagedMangaBakaMode)
        {
            var resolvedManagedPath = MangaBakaMetadataService.ResolveManagedModeDatabasePath(savedMangaBakaPath);
            MangaBakaSeriesDatabasePath = resolvedManagedPath;
            return new MangaBakaMetadataService.DatabasePathValidationResult(true, resolvedManagedPath, null);
        }

        return await MangaBakaMetadataService.ValidateDatabasePathAsync(MangaBakaSeriesDatabasePath, cancellationToken);
    }

    /// <summary>
    /// Persists the MangaBaka section from the validated result and the normalized mode. The steps
    /// are the path, the download metadata cleanup, the enabled flag, the automatic-download flag
    /// and the title languages, followed by one save. After saving, it may ask the background
    /// worker to start a first download.
    /// </summary>
    protected async Task SaveMangaBakaSettingsAsync(
        int userId,
        MangaBakaMetadataService.DatabasePathValidationResult mangaBakaValidation,
        CancellationToken cancellationToken)
    {
        // The saved automatic-download value is read before anything is staged, so manual mode can
        // carry the earlier choice forward instead of the posted checkbox.
        var mangaBakaAutomaticDownloadsEnabledSetting = await GetApplicationSettingAsync(
            "mangabaka_automatic_downloads_enabled",
            cancellationToken);

        await UpsertOrRemoveApplicationSettingAsync(
            "mangabaka_series_database_path",
            mangaBakaValidation.NormalizedPath,
            userId,
            cancellationToken);

        // When the stored path is not a managed download, the recorded download time, check time
        // and checksum are dropped. After that, LoadMangaBakaSettingsAsync reports that no managed
        // download has been recorded.
        if (string.IsNullOrWhiteSpace(mangaBakaValidation.NormalizedPath)
            || !MangaBakaMetadataService.IsManagedDatabasePath(mangaBakaValidation.NormalizedPath))
        {
            await RemoveApplicationSettingIfPresentAsync("mangabaka_series_database_downloaded_at", cancellationToken);
            await RemoveApplicationSettingIfPresentAsync("mangabaka_series_database_last_checked_at", cancellationToken);
            await RemoveApplicationSettingIfPresentAsync("mangabaka_series_database_checksum", cancellationToken);
        }

        var isMangaBakaEnabled = !IsMangaBakaDisabled;
        // Only the disabled state is written, as "False". Enabling removes the row, and
        // GetMangaBakaEnabledAsync reads a missing row as enabled.
        await UpsertOrRemoveApplicationSettingAsync(
            "mangabaka_enabled",
            isMangaBakaEnabled ? null : bool.FalseString,
            userId,
            cancellationToken);

        var mangaBakaAutomaticDownloadsEnabled = isMangaBakaEnabled;
        if (isMangaBakaEnabled)
        {
            // Disabled always stores false. Managed mode stores the posted checkbox. Manual mode
            // keeps the previously saved value, or true when none parses. For example, a manual
            // save over a stored "False" keeps False even if the form posted true.
            mangaBakaAutomaticDownloadsEnabled = string.Equals(MangaBakaManagementMode, MangaBakaManagedMode, StringComparison.OrdinalIgnoreCase)
                ? MangaBakaAutomaticDownloadsEnabled
                : bool.TryParse(mangaBakaAutomaticDownloadsEnabledSetting?.Value, out var savedAutomaticDownloadsEnabled)
                    ? savedAutomaticDownloadsEnabled
                    : true;
        }

        await UpsertApplicationSettingAsync(
            "mangabaka_automatic_downloads_enabled",
            mangaBakaAutomaticDownloadsEnabled.ToString(CultureInfo.InvariantCulture),
            userId,
            cancellationToken);

        // Parses the posted language text and rejoins the result with ", ". An empty result stores
        // nothing and removes the row. The normalized text is also written back to the property,
        // so the re-rendered form shows it.
        var languageList = MangaBakaMetadataService.ParsePreferredTitleLanguages(MangaBakaPreferredTitleLanguages);
        MangaBakaPreferredTitleLanguages = languageList.Count == 0 ? null : string.Join(", ", languageList);

        await UpsertOrRemoveApplicationSettingAsync(
            "mangabaka_preferred_title_languages",
            MangaBakaPreferredTitleLanguages,
            userId,
            cancellationToken);

        await AppContext.SaveChangesAsync(cancellationToken);

        // If the admin just switched to managed mode without an existing database, request an
        // immediate background download.
        RequestFirstManagedDownloadIfNeeded(mangaBakaValidation.NormalizedPath);
    }

    /// <summary>
    /// Triggers the background MangaBaka worker for the first download when managed mode
    /// is enabled but no database exists yet. No-op when the path is already populated
    /// or when we are not in managed mode. Goes through the shared
    /// <see cref="MangaBakaRefreshSignal"/> so the background worker owns the download.
    /// </summary>
    private void RequestFirstManagedDownloadIfNeeded(string? normalizedPath)
    {
        // The mode here is already normalized by ValidateMangaBakaSettingsAsync. The signal fires
        // only in managed mode when the resolved path is blank.
        var isManagedMangaBakaMode = string.Equals(
            MangaBakaManagementMode,
            MangaBakaManagedMode,
            StringComparison.OrdinalIgnoreCase);

        if (!isManagedMangaBakaMode || !string.IsNullOrWhiteSpace(normalizedPath))
        {
            return;
        }

        // If there is no HttpContext or no registered signal service, the request is silently
        // skipped and nothing is logged.
        var refreshSignal = HttpContext?.RequestServices.GetService<MangaBakaRefreshSignal>();
        if (refreshSignal is null)
        {
            return;
        }

        refreshSignal.Request();
        Logger.LogInformation("Managed MangaBaka mode was enabled with no database present; requested an immediate download.");
    }

    /// <summary>
    /// Runs a managed download and records its outcome. The stored checksum is passed as the
    /// previous checksum only when the stored path is a managed one, and the service uses it to
    /// decide whether to skip. Both return paths report true. A failure inside the service surfaces
    /// as an exception rather than as false.
    /// </summary>
    protected async Task<(bool Enqueued, string Message)> ExecuteManagedMangaBakaDownloadAsync(
        int userId,
        IProgress<MangaBakaMetadataService.ManagedDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var currentManagedPath = await GetApplicationSettingValueAsync("mangabaka_series_database_path");
        var currentChecksum = await GetApplicationSettingValueAsync("mangabaka_series_database_checksum");
        var previousChecksum = MangaBakaMetadataService.IsManagedDatabasePath(currentManagedPath) && !string.IsNullOrWhiteSpace(currentManagedPath)
            ? currentChecksum
            : null;

        var downloadResult = await MangaBakaMetadataService.DownloadManagedDatabaseAsync(
            previousChecksum,
            progress,
            cancellationToken);

        // The service reported no new file, so no settings are changed and the cache is not
        // refreshed.
        if (!downloadResult.WasDownloaded)
        {
            return (true, "This MangaBaka checksum has already been downloaded. A new download will be allowed after MangaBaka publishes a different checksum.");
        }

        await UpsertApplicationSettingAsync(
            "mangabaka_series_database_path",
            downloadResult.DatabasePath,
            userId,
            cancellationToken);
        // The download time is written in the round-trip "O" format.
        // GetMangaBakaDownloadedAtUtcAsync reads it back with RoundtripKind, which keeps the
        // DateTime Kind. The same instant is also written as the last-checked time.
        await UpsertApplicationSettingAsync(
            "mangabaka_series_database_downloaded_at",
            downloadResult.DownloadedAtUtc!.Value.ToString("O", CultureInfo.InvariantCulture),
            userId,
            cancellationToken);
        await UpsertApplicationSettingAsync(
            "mangabaka_series_database_last_checked_at",
            downloadResult.DownloadedAtUtc.Value.ToString("O", CultureInfo.InvariantCulture),
            userId,
            cancellationToken);
        await UpsertApplicationSettingAsync(
            "mangabaka_series_database_checksum",
            downloadResult.Checksum!,
            userId,
            cancellationToken);
        // The new path and checksum are committed before the cache refresh. If the refresh throws,
        // the recorded download still stands.
        await AppContext.SaveChangesAsync(cancellationToken);

        var metadataRefreshResult = await SeriesMetadataCacheService.RefreshCacheAsync(cancellationToken);
        Logger.LogInformation(
            "Refreshed series metadata cache after admin MangaBaka download: {RefreshedCount}/{CandidateCount} row(s) updated",
            metadataRefreshResult.RefreshedSeriesCount,
            metadataRefreshResult.CandidateSeriesCount);

        return (true, "Downloaded the latest MangaBaka database into app storage and updated the active database path.");
    }

    /// <summary>
    /// The cap and the notes flag are reloaded only for a fresh load. Per-user share usage is
    /// always recomputed, so the table stays current after a failed post.
    /// </summary>
    protected async Task LoadBookmarkSettingsAsync(bool keepPostedValues = false)
    {
        if (!keepPostedValues)
        {
            BookmarkShareCap = await GetBookmarkShareCapAsync();
            BookmarkNotesEnabled = await GetBookmarkNotesEnabledAsync();
        }

        BookmarkShareUsage = await GetBookmarkShareUsageAsync();
    }

    /// <summary>
    /// Stores the posted cap with no range check here. GetBookmarkShareCapAsync replaces a
    /// non-positive stored cap with the default when reading, so saving 0 behaves like the default.
    /// </summary>
    protected async Task SaveBookmarkSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        await UpsertApplicationSettingAsync(
            "bookmark_share_cap",
            BookmarkShareCap.ToString(CultureInfo.InvariantCulture),
            userId,
            cancellationToken);
        await UpsertApplicationSettingAsync(
            "bookmark_notes_enabled",
            BookmarkNotesEnabled.ToString(CultureInfo.InvariantCulture),
            userId,
            cancellationToken);

        await AppContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Razor handler for the TestWebhook post. It passes the admin JSON check, rejects blank or
    /// non-Discord URLs with status 400, and sends a fixed test message that names the sender. It
    /// returns status 200 with success true or false depending on whether the send succeeded.
    /// </summary>
    public async Task<IActionResult> OnPostTestWebhookAsync(string? webhookUrl)
    {
        var (user, errorResult) = await RequireAdminApiUserAsync();
        if (errorResult is not null)
        {
            return errorResult;
        }

        if (string.IsNullOrWhiteSpace(webhookUrl) || !WebhookService.IsValidDiscordWebhookUrl(webhookUrl))
        {
            return new JsonResult(new { success = false, message = "Enter a valid Discord webhook URL (https://discord.com/api/webhooks/...) before testing." })
            {
                StatusCode = 400
            };
        }

        const string testTitle = "✅ Marginalia test message";
        const string testDescription = "This is a test from Marginalia. If you can see this, the webhook is configured correctly.";

        // The user is non-null here because RequireAdminApiUserAsync returned no error. The sender
        // falls back to "User <id>" when the account has no user name.
        var success = await WebhookService.SendServerMessageNotificationAsync(
            webhookUrl,
            testTitle,
            testDescription,
            false,
            [
                new DiscordWebhookService.ServerMessageField("Sent by", user!.UserName ?? $"User {user.Id}", true)
            ]);

        return new JsonResult(new
        {
            success,
            message = success
                ? "Test message sent — check the Discord channel."
                : "Discord rejected the test message. Double-check the webhook URL and try again."
        });
    }

    /// <summary>
    /// Untracked read of a single key that returns null when no row exists. It queries the
    /// database, so it does not see changes staged on the context but not yet saved.
    /// </summary>
    protected async Task<string?> GetApplicationSettingValueAsync(string key)
    {
        return await AppContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == key)
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Stages an increment of an integer counter row and does not save it, so the caller must call
    /// SaveChangesAsync. A missing row, an unparsable value or a negative value all restart the
    /// counter at 1. For example, a stored "4" becomes "5", and a stored "abc" becomes "1".
    /// </summary>
    protected async Task IncrementApplicationSettingCounterAsync(string key, int userId, CancellationToken cancellationToken)
    {
        var existingSetting = await AppContext.ApplicationSettings
            .FirstOrDefaultAsync(setting => setting.Key == key, cancellationToken);

        var nextValue = 1;
        if (existingSetting is not null
            && int.TryParse(existingSetting.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var previousValue)
            && previousValue >= 0)
        {
            nextValue = previousValue + 1;
        }

        if (existingSetting is null)
        {
            AppContext.ApplicationSettings.Add(new ApplicationSetting
            {
                Key = key,
                Value = nextValue.ToString(CultureInfo.InvariantCulture),
                UpdatedByUserId = userId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            });
            return;
        }

        existingSetting.Value = nextValue.ToString(CultureInfo.InvariantCulture);
        existingSetting.UpdatedByUserId = userId;
        existingSetting.UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns true with a null URL for blank input, which callers treat as clearing the setting.
    /// Input that is not an absolute http or https URI returns false with an error. Valid URLs lose
    /// their query and fragment and gain a trailing slash, so a URL with path /kavita, query ?a=1
    /// and fragment #top becomes the same host with path /kavita/.
    /// </summary>
    protected static bool TryNormalizeAbsoluteHttpUrl(string? rawUrl, out string? normalizedUrl, out string? error)
    {
        normalizedUrl = null;
        error = null;

        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return true;
        }

        if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            error = "URL must be a valid absolute http or https URL.";
            return false;
        }

        var builder = new UriBuilder(uri)
        {
            Query = string.Empty,
            Fragment = string.Empty
        };

        if (!builder.Path.EndsWith("/", StringComparison.Ordinal))
        {
            builder.Path += "/";
        }

        normalizedUrl = builder.Uri.ToString();
        return true;
    }

    /// <summary>
    /// Accepts 0 to 1439 minutes past midnight. For example, 75 becomes "01:15" and 1439 becomes
    /// "23:59", while null, negative values and 1440 or more return null.
    /// </summary>
    protected static string? FormatMinutesAsTime(int? totalMinutesUtc)
    {
        if (!totalMinutesUtc.HasValue || totalMinutesUtc.Value < 0 || totalMinutesUtc.Value > (23 * 60 + 59))
        {
            return null;
        }

        var hours = totalMinutesUtc.Value / 60;
        var minutes = totalMinutesUtc.Value % 60;
        return $"{hours:00}:{minutes:00}";
    }

    /// <summary>
    /// Both fields blank means quiet hours are off and the method succeeds with nulls. Exactly one
    /// blank field is an error. Both values must parse as HH:mm and must differ. A start after the
    /// end is accepted, so "22:00" to "06:00" yields 1320 and 360.
    /// </summary>
    protected static bool TryParseMuteWindow(
        string? rawStart,
        string? rawEnd,
        out int? startMinutesUtc,
        out int? endMinutesUtc,
        out string? error)
    {
        startMinutesUtc = null;
        endMinutesUtc = null;
        error = null;

        var hasStart = !string.IsNullOrWhiteSpace(rawStart);
        var hasEnd = !string.IsNullOrWhiteSpace(rawEnd);

        if (!hasStart && !hasEnd)
        {
            return true;
        }

        if (!hasStart || !hasEnd)
        {
            error = "To enable server webhook quiet hours, provide both start and end times in UTC.";
            return false;
        }

        // The exact HH:mm pattern requires two-digit hours, so "9:30" is rejected while "09:30"
        // parses.
        if (!TimeOnly.TryParseExact(rawStart, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var muteStart)
            || !TimeOnly.TryParseExact(rawEnd, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var muteEnd))
        {
            error = "Server webhook quiet hours must use 24-hour HH:mm format (UTC).";
            return false;
        }

        var startMinutes = (muteStart.Hour * 60) + muteStart.Minute;
        var endMinutes = (muteEnd.Hour * 60) + muteEnd.Minute;
        if (startMinutes == endMinutes)
        {
            error = "Server webhook quiet-hours start and end cannot be the same. Leave both blank to disable quiet hours.";
            return false;
        }

        startMinutesUtc = startMinutes;
        endMinutesUtc = endMinutes;
        return true;
    }

    /// <summary>
    /// Tracked lookup used by the write helpers, so that assigning values to the returned entity
    /// marks it as modified.
    /// </summary>
    private async Task<ApplicationSetting?> GetApplicationSettingAsync(string key, CancellationToken cancellationToken)
    {
        return await AppContext.ApplicationSettings
            .FirstOrDefaultAsync(setting => setting.Key == key, cancellationToken);
    }

    /// <summary>
    /// Returns null when the row is missing or cannot be parsed, and the page then shows no
    /// download time.
    /// </summary>
    private async Task<DateTime?> GetMangaBakaDownloadedAtUtcAsync()
    {
        var rawValue = await GetApplicationSettingValueAsync("mangabaka_series_database_downloaded_at");

        return DateTime.TryParse(rawValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var downloadedAtUtc)
            ? downloadedAtUtc
            : null;
    }

    /// <summary>
    /// A missing or unparsable value defaults to true. Only a stored "False", in any letter case,
    /// turns automatic downloads off.
    /// </summary>
    private async Task<bool> GetMangaBakaAutomaticDownloadsEnabledAsync()
    {
        var rawValue = await GetApplicationSettingValueAsync("mangabaka_automatic_downloads_enabled");
        return bool.TryParse(rawValue, out var enabled) ? enabled : true;
    }

    /// <summary>
    /// A null or whitespace value deletes the row. Any other value is stored exactly as given,
    /// without trimming.
    /// </summary>
    protected async Task UpsertOrRemoveApplicationSettingAsync(
        string key,
        string? value,
        int userId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            await RemoveApplicationSettingIfPresentAsync(key, cancellationToken);
            return;
        }

        await UpsertApplicationSettingAsync(key, value, userId, cancellationToken);
    }

    /// <summary>
    /// Adds a new row or updates the tracked existing one, without saving. The lookup queries the
    /// database and does not check rows added earlier but not yet saved. Each key should therefore
    /// be upserted at most once between saves.
    /// </summary>
    protected async Task UpsertApplicationSettingAsync(
        string key,
        string value,
        int userId,
        CancellationToken cancellationToken)
    {
        var existingSetting = await GetApplicationSettingAsync(key, cancellationToken);

        if (existingSetting is null)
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

        existingSetting.Value = value;
        existingSetting.UpdatedByUserId = userId;
        existingSetting.UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Stages a delete only when the row exists in the database. A missing key is a no-op.
    /// </summary>
    private async Task RemoveApplicationSettingIfPresentAsync(string key, CancellationToken cancellationToken)
    {
        var existingSetting = await GetApplicationSettingAsync(key, cancellationToken);
        if (existingSetting is not null)
        {
            AppContext.ApplicationSettings.Remove(existingSetting);
        }
    }

    /// <summary>
    /// Only a positive integer is honoured. A missing row, text that does not parse, 0 or a
    /// negative number all fall back to ApplicationSetting.DefaultBookmarkShareCap.
    /// </summary>
    private async Task<int> GetBookmarkShareCapAsync()
    {
        var rawValue = await AppContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == "bookmark_share_cap")
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync();

        return int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cap)
            && cap > 0
            ? cap
            : ApplicationSetting.DefaultBookmarkShareCap;
    }

    /// <summary>
    /// Notes stay enabled unless the stored value parses as false. A missing or malformed value
    /// counts as enabled.
    /// </summary>
    private async Task<bool> GetBookmarkNotesEnabledAsync()
    {
        var rawValue = await GetApplicationSettingValueAsync("bookmark_notes_enabled");
        return !bool.TryParse(rawValue, out var enabled) || enabled;
    }

    /// <summary>
    /// Ingest is opt-in. It is enabled only when the stored value parses as true, and a missing or
    /// malformed value counts as off.
    /// </summary>
    protected async Task<bool> GetLibraryIngestEnabledAsync()
    {
        var rawValue = await GetApplicationSettingValueAsync("library_ingest_enabled");
        return bool.TryParse(rawValue, out var enabled) && enabled;
    }

    /// <summary>
    /// Writes the posted flag as "True" or "False" and saves immediately, together with any other
    /// staged changes.
    /// </summary>
    protected async Task SaveLibraryIngestEnabledAsync(int userId, CancellationToken cancellationToken)
    {
        await UpsertApplicationSettingAsync(
            "library_ingest_enabled",
            LibraryIngestEnabled.ToString(CultureInfo.InvariantCulture),
            userId,
            cancellationToken);
        await AppContext.SaveChangesAsync(cancellationToken);
    }

    protected async Task<bool> GetDiscoverEnabledAsync()
    {
        var rawValue = await GetApplicationSettingValueAsync("discover_enabled");
        // Default to enabled when no setting has been saved yet.
        return !bool.TryParse(rawValue, out var enabled) || enabled;
    }

    protected async Task SaveDiscoverEnabledAsync(int userId, CancellationToken cancellationToken)
    {
        await UpsertApplicationSettingAsync(
            "discover_enabled",
            DiscoverEnabled.ToString(CultureInfo.InvariantCulture),
            userId,
            cancellationToken);
        await AppContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// "disabled" and "manual" are matched case-insensitively. Everything else, including null or
    /// an empty string, becomes managed.
    /// </summary>
    private static string NormalizeMangaBakaManagementMode(string? rawMode)
    {
        if (string.Equals(rawMode, MangaBakaDisabledMode, StringComparison.OrdinalIgnoreCase))
        {
            return MangaBakaDisabledMode;
        }

        return string.Equals(rawMode, MangaBakaManualMode, StringComparison.OrdinalIgnoreCase)
            ? MangaBakaManualMode
            : MangaBakaManagedMode;
    }

    /// <summary>
    /// Disabled takes precedence. For an enabled setup, a managed path or no path at all means
    /// managed, and any other path means manual.
    /// </summary>
    private static string GetMangaBakaManagementMode(string? configuredPath, bool isManagedDatabase, bool isEnabled)
    {
        if (!isEnabled)
        {
            return MangaBakaDisabledMode;
        }

        return isManagedDatabase || string.IsNullOrWhiteSpace(configuredPath)
            ? MangaBakaManagedMode
            : MangaBakaManualMode;
    }

    /// <summary>
    /// A missing or malformed value counts as enabled, matching the way SaveMangaBakaSettingsAsync
    /// removes the row when MangaBaka is enabled.
    /// </summary>
    private async Task<bool> GetMangaBakaEnabledAsync()
    {
        var rawValue = await GetApplicationSettingValueAsync("mangabaka_enabled");
        return !bool.TryParse(rawValue, out var enabled) || enabled;
    }

    /// <summary>
    /// Builds the admin usage table. It counts active shares per user, meaning shares with a token
    /// that have not been revoked, and takes the latest UpdatedUtc, falling back to CreatedUtc. It
    /// merges in users who have a cap override but no shares and drops ids with no matching user
    /// account. The effective cap is the override or the server cap. Rows are sorted by share count
    /// and then by last update, both descending.
    /// </summary>
    private async Task<IReadOnlyList<BookmarkShareUsageItem>> GetBookmarkShareUsageAsync()
    {
        var serverCap = await GetBookmarkShareCapAsync();
        var sharesByUser = await AppContext.BookmarkShares
            .AsNoTracking()
            .Where(share => share.ShareToken != null && share.RevokedUtc == null)
            .GroupBy(share => share.UserId)
            .Select(group => new
            {
                UserId = group.Key,
                ActiveShareCount = group.Count(),
                LastUpdatedUtc = group.Max(share => (DateTime?)(share.UpdatedUtc ?? share.CreatedUtc))
            })
            .ToListAsync();

        var sharesByUserId = sharesByUser.ToDictionary(group => group.UserId);
        var overridesByUserId = await AppContext.UserBookmarkShareSettings
            .AsNoTracking()
            .ToDictionaryAsync(setting => setting.UserId, setting => setting.ShareCapOverride);

        // The union covers users who appear only through an override, so they are listed with zero
        // shares.
        var userIds = sharesByUserId.Keys
            .Union(overridesByUserId.Keys)
            .ToList();

        // Returning early skips the user query when there are no shares and no overrides.
        if (userIds.Count == 0)
        {
            return Array.Empty<BookmarkShareUsageItem>();
        }

        var usersById = await UserManager.Users
            .AsNoTracking()
            .Where(user => userIds.Contains(user.Id))
            .ToDictionaryAsync(user => user.Id);

        return userIds
            .Where(usersById.ContainsKey)
            .Select(userId =>
            {
                sharesByUserId.TryGetValue(userId, out var shareUsage);
                // The effective cap below falls back to the server cap whenever this value is
                // null. For example, a user with 3 shares and no override under a server cap of 10
                // shows an effective cap of 10.
                var userOverride = overridesByUserId.TryGetValue(userId, out var overrideValue) ? (int?)overrideValue : null;

                return new BookmarkShareUsageItem
                {
                    UserId = userId,
                    Username = usersById[userId].UserName ?? $"User {userId}",
                    Email = usersById[userId].Email,
                    ActiveShareCount = shareUsage?.ActiveShareCount ?? 0,
                    LastUpdatedUtc = shareUsage?.LastUpdatedUtc,
                    ShareCapOverride = userOverride,
                    EffectiveCap = userOverride ?? serverCap
                };
            })
            .OrderByDescending(item => item.ActiveShareCount)
            .ThenByDescending(item => item.LastUpdatedUtc)
            .ToList();
    }

    /// <summary>
    /// One row of the bookmark share usage table built by GetBookmarkShareUsageAsync.
    /// ShareCapOverride stays null when the user has no override, and EffectiveCap then holds the
    /// server cap.
    /// </summary>
    public sealed class BookmarkShareUsageItem
    {
        public int UserId { get; set; }

        public string Username { get; set; } = string.Empty;

        public string? Email { get; set; }

        public int ActiveShareCount { get; set; }

        public DateTime? LastUpdatedUtc { get; set; }

        public int? ShareCapOverride { get; set; }

        public int EffectiveCap { get; set; }
    }

    /// <summary>
    /// Posted form row for one supported library's path mapping. It is converted one-to-one into
    /// the service's mapping input on save, and IsEnabled starts as true for a new row.
    /// </summary>
    public sealed class LibraryPathMappingInputRow
    {
        public int LibraryId { get; set; }

        public int? SelectedFolderPathId { get; set; }

        public string? LocalPath { get; set; }

        public bool IsEnabled { get; set; } = true;
    }

    /// <summary>
    /// Posted form row for one library's content settings. It is converted one-to-one into the
    /// service's content settings input on save.
    /// </summary>
    public sealed class LibraryContentSettingsInputRow
    {
        public int LibraryId { get; set; }

        public bool BlockOutsideSharing { get; set; }

        public bool HideInSafeMode { get; set; }

        public string? PreferredTitleLanguages { get; set; }
    }
}
