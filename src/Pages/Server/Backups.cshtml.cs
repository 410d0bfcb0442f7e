using System.Globalization;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.Backups;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Pages.Server;

/// <summary>
/// Admin page for database backups: settings, the backup list, a manual run, deletion, and a
/// warning when backups share the database's storage.
/// </summary>
public class BackupsModel : AdminServerSettingsPageModel
{
    private readonly DatabaseBackupService _backupService;
    private readonly CronScheduleService _cronScheduleService;

    /// <summary>
    /// These bounds are checked on save and are public so the page can show them. The retention
    /// count must fall within 1 to 90 inclusive.
    /// </summary>
    public int MinRetention => ApplicationSetting.MinDatabaseBackupRetentionCount;
    public int MaxRetention => ApplicationSetting.MaxDatabaseBackupRetentionCount;
    public int PreMigrationRetention => DatabaseBackupPaths.PreMigrationRetentionCount;

    [BindProperty]
    public bool DatabaseBackupEnabled { get; set; } = true;

    [BindProperty]
    public string? DatabaseBackupPath { get; set; }

    [BindProperty]
    public int DatabaseBackupRetentionCount { get; set; } = ApplicationSetting.DefaultDatabaseBackupRetentionCount;

    public DatabaseBackupService.BackupSettings Settings { get; private set; } = null!;
    public IReadOnlyList<DatabaseBackupService.BackupFile> Backups { get; private set; } = [];

    // What the combined schedule resolves to right now — the expression that will
    // actually fire, including any command-line/env override — because "is anything
    // going to happen?" is a question about what ends up in effect, not about what
    // the database happens to hold.
    public string? ScheduleExpression { get; private set; }
    public DateTimeOffset? NextRunUtc { get; private set; }

    // Surfaced so the page can explain where the backups actually live and call out
    // the case worth warning about — backups sharing the database's own storage.
    public StorageMediumDetector.StorageMedium DatabaseStorage { get; private set; } =
        new StorageMediumDetector.StorageMedium(StorageMediumDetector.Placement.Unknown, null, null, null, null);

    // Whether the backup directory resolves to the same mount point as the database itself.
    public bool BackupsShareDatabaseStorage { get; private set; }

    public BackupsModel(
        AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        MangaBakaMetadataService mangaBakaMetadataService,
        LibraryInventoryScanService libraryInventoryScanService,
        SeriesMetadataCacheService seriesMetadataCacheService,
        MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        DatabaseBackupService backupService,
        CronScheduleService cronScheduleService,
        ILogger<BackupsModel> logger)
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
        _backupService = backupService;
        _cronScheduleService = cronScheduleService;
    }

    public async Task<IActionResult> OnGetAsync()
    {
        var (_, actionResult) = await RequireAdminPageUserAsync();
        if (actionResult is not null)
        {
            return actionResult;
        }

        await LoadStateAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var (user, actionResult) = await RequireAdminPageUserAsync();
        if (actionResult is not null)
        {
            return actionResult;
        }

        // The range is checked before the directory probe or any write, so an invalid count
        // changes nothing on disk or in settings.
        if (DatabaseBackupRetentionCount < MinRetention || DatabaseBackupRetentionCount > MaxRetention)
        {
            StatusMessage = $"Keep between {MinRetention} and {MaxRetention} backups.";
            IsError = true;
            await LoadStateAsync(keepPostedValues: true);
            return Page();
        }

        // A blank path is stored as null rather than an empty string.
        var trimmedPath = string.IsNullOrWhiteSpace(DatabaseBackupPath)
            ? null
            : DatabaseBackupPath.Trim();

        // Catch an unwritable directory here rather than only when the next backup
        // fires — a schedule that silently can't write is worse than no schedule.
        if (trimmedPath is not null && !TryPrepareDirectory(trimmedPath, out var probeError))
        {
            StatusMessage = probeError;
            IsError = true;
            await LoadStateAsync(keepPostedValues: true);
            return Page();
        }

        // Unlike the authentication page, null is stored as a value here rather than deleting the
        // key.
        await UpsertAsync("database_backup_enabled", DatabaseBackupEnabled.ToString(), user!.Id);
        await UpsertAsync("database_backup_path", trimmedPath, user.Id);
        await UpsertAsync(
            "database_backup_retention_count",
            DatabaseBackupRetentionCount.ToString(CultureInfo.InvariantCulture),
            user.Id);
        await AppContext.SaveChangesAsync(HttpContext.RequestAborted);

        StatusMessage = DatabaseBackupEnabled
            ? "Backup settings saved."
            : "Backup settings saved. Scheduled backups are off — existing files are left alone.";
        IsError = false;

        await LoadStateAsync();
        return Page();
    }

    // A one-off backup, independent of the schedule.
    public async Task<IActionResult> OnPostBackupNowAsync()
    {
        var (user, actionResult) = await RequireAdminPageUserAsync();
        if (actionResult is not null)
        {
            return actionResult;
        }

        // The result's message, duration and pruned count are reported as they come back. This
        // page does not check them further.
        var result = await _backupService.RunAsync(user!.Id, HttpContext.RequestAborted);
        StatusMessage = result.Ok
            ? $"{result.Message} Verified in {result.Duration.TotalSeconds:N1}s." +
              (result.PrunedCount > 0 ? $" Pruned {result.PrunedCount} older backup(s)." : string.Empty)
            : $"Backup failed: {result.Message}";
        IsError = !result.Ok;

        await LoadStateAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostDeleteBackupAsync(string fileName)
    {
        var (_, actionResult) = await RequireAdminPageUserAsync();
        if (actionResult is not null)
        {
            return actionResult;
        }

        var settings = await _backupService.GetSettingsAsync(HttpContext.RequestAborted);
        // The file name comes straight from the form. Whether it names a real backup in the
        // configured directory is decided by DeleteBackup, and a false result is shown as a
        // generic failure.
        var deleted = _backupService.DeleteBackup(settings, fileName);
        StatusMessage = deleted
            ? $"Deleted {fileName}."
            : "That backup could not be deleted.";
        IsError = !deleted;

        await LoadStateAsync();
        return Page();
    }

    private async Task LoadStateAsync(bool keepPostedValues = false)
    {
        Settings = await _backupService.GetSettingsAsync(HttpContext.RequestAborted);
        // The backup list always comes from the stored settings, even when the form is re-showing
        // rejected input.
        Backups = _backupService.ListBackups(Settings);

        // A failed save will still have bound the visitor's own input; rebinding it to
        // the stored value here would silently discard exactly what they tried to
        // save. GET and a successful POST both re-read, because the stored value *is*
        // the truth there.
        if (!keepPostedValues)
        {
            DatabaseBackupEnabled = Settings.Enabled;
            DatabaseBackupPath = Settings.ConfiguredPath;
            DatabaseBackupRetentionCount = Settings.RetentionCount;
        }

        // Without a database path, the storage fields keep their Unknown defaults and no sharing
        // warning is shown.
        if (Settings.DatabasePath is not null)
        {
            DatabaseStorage = StorageMediumDetector.Detect(Settings.DatabasePath);
            var backupMedium = StorageMediumDetector.Detect(Settings.Directory);
            // A null mount point on the backup side never counts as shared. Mount points are
            // compared exactly, case included.
            BackupsShareDatabaseStorage = backupMedium.MountPoint is not null
                && string.Equals(backupMedium.MountPoint, DatabaseStorage.MountPoint, StringComparison.Ordinal);
        }

        try
        {
            var resolution = await _cronScheduleService.ResolveScheduleAsync(
                _cronScheduleService.GetDefinition("cron_database_backup"),
                HttpContext.RequestAborted);
            ScheduleExpression = resolution.EffectiveExpression;
            NextRunUtc = resolution.NextOccurrenceUtc;
        }
        catch (Exception ex)
        {
            // Deliberately swallowed: a malformed cron override must not stop the rest
            // of the page — including the retention and enable controls an admin needs
            // in order to *fix* it — from rendering.
            Logger.LogWarning(ex, "Could not resolve the database backup schedule for the Backups page.");
        }
    }

    // Resolves a configured path and proves it is writable up front, creating the
    // directory if it does not exist yet.
    private static bool TryPrepareDirectory(string path, out string error)
    {
        try
        {
            // Environment variables are expanded and relative paths are resolved against the
            // process working directory. The unexpanded text is still what gets stored.
            var fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
            Directory.CreateDirectory(fullPath);

            // Writing and deleting a real file catches permission problems that creating the
            // directory alone would not. If the delete fails, the probe file stays behind and the
            // whole check reports failure.
            var probe = Path.Combine(fullPath, ".marginalia-write-test");
            System.IO.File.WriteAllText(probe, string.Empty);
            System.IO.File.Delete(probe);

            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = $"That backup folder can't be written to: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Only marks the change in the context. The caller saves all the settings together in one
    /// SaveChangesAsync call.
    /// </summary>
    private async Task UpsertAsync(string key, string? value, int userId)
    {
        var existing = await AppContext.ApplicationSettings
            .FirstOrDefaultAsync(s => s.Key == key, HttpContext.RequestAborted);

        if (existing is null)
        {
            AppContext.ApplicationSettings.Add(new ApplicationSetting
            {
                Key = key,
                Value = value,
                UpdatedByUserId = userId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            });
        }
        else
        {
            existing.Value = value;
            existing.UpdatedByUserId = userId;
            existing.UpdatedAt = DateTime.UtcNow;
        }
    }

    public static string FormatSize(long bytes) => DatabaseBackupService.FormatSize(bytes);
}
