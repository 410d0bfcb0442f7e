/*
 * Runs an admin page that shows and changes the deployment's logging settings, lists the log files
 * in the log directory, and serves any of those files as a download. Every handler first calls the
 * base RequireAdminPageUserAsync and returns its failure result if it has one. A post validates
 * retention, stores the three settings, and applies the level and SQL switches to the running
 * process. Retention is only stored. LoadStateAsync then refills the form fields and the file list
 * for the returned page.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Serilog.Events;

namespace KavitaDiscordWeb.Pages.Server;

public class LogsModel : AdminServerSettingsPageModel
{
    /// <summary>
    /// Supplies the directory used both for listing files and for resolving download requests.
    /// </summary>
    private readonly LogPathProvider _logPathProvider;
    /// <summary>
    /// Holds the live level and SQL flag, which are read for form defaults and changed after a
    /// save.
    /// </summary>
    private readonly LogLevelSwitches _logLevelSwitches;

    public LogsModel(AppDbContext appContext, KavitaAdminService kavitaAdminService, MangaBakaMetadataService mangaBakaMetadataService, LibraryInventoryScanService libraryInventoryScanService, SeriesMetadataCacheService seriesMetadataCacheService, MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore, UserManager<Models.AppUser> userManager, DiscordWebhookService webhookService, LogPathProvider logPathProvider, LogLevelSwitches logLevelSwitches, ILogger<LogsModel> logger) : base(appContext, kavitaAdminService, mangaBakaMetadataService, libraryInventoryScanService, seriesMetadataCacheService, mangaBakaDownloadProgressStore, userManager, webhookService, logger)
    {
        _logPathProvider = logPathProvider;
        _logLevelSwitches = logLevelSwitches;
    }

    [BindProperty]
    public int LogRetentionDays { get; set; } = ApplicationSetting.DefaultLogRetentionDays;

    [BindProperty]
    public string? MinimumLogLevel { get; set; }

    [BindProperty]
    public bool LogSqlStatements { get; set; }

    public IReadOnlyList<LogFileListing> LogFiles { get; private set; } = Array.Empty<LogFileListing>();

    public string LogDirectory => _logPathProvider.LogDirectory;

    public int MinRetentionDays => LogRetentionSettings.MinRetentionDays;

    public int MaxRetentionDays => LogRetentionSettings.MaxRetentionDays;

    public IReadOnlyList<LogLevelSettings.LogLevelOption> LevelOptions => LogLevelSettings.SelectableLevels;

    public bool IsLevelLockedByEnvironment => _logLevelSwitches.IsAppLevelLockedByEnvironment;

    public string LevelEnvironmentVariableName => "MARGINALIA_LOG_LEVEL";

    public async Task<IActionResult> OnGetAsync()
    {
        var (_, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        await LoadStateAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var (user, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        // The range check is inclusive. If it fails, nothing is stored and the posted values are
        // shown back with the error.
        if (LogRetentionDays < MinRetentionDays || LogRetentionDays > MaxRetentionDays)
        {
            StatusMessage = $"Retention must be between {MinRetentionDays} and {MaxRetentionDays} days.";
            IsError = true;
            await LoadStateAsync(keepPostedValues: true);
            return Page();
        }

        var cancellationToken = HttpContext.RequestAborted;

        // Retention is deployment-wide, like every other admin setting on this
        // page; it is read once at startup, so saving records the value for the
        // next restart.
        await UpsertApplicationSettingAsync(
            "log_retention_days",
            LogRetentionDays.ToString(System.Globalization.CultureInfo.InvariantCulture),
            user!.Id,
            cancellationToken);

        // An environment lock ignores the chosen level entirely, so the stored
        // value is left untouched rather than overwritten with a dropdown
        // selection the running process is not honouring.
        LogEventLevel? chosenLevel = IsLevelLockedByEnvironment
            ? null
            : LogLevelSettings.TryParse(MinimumLogLevel, out var parsedLevel)
                ? parsedLevel
                : null;

        // Runs only when a level was parsed and no environment lock is set, so an unparsable
        // selection keeps the stored level.
        if (chosenLevel is { } level)
        {
            await UpsertApplicationSettingAsync(
                "log_level",
                LogLevelSettings.ToStorageValue(level),
                user.Id,
                cancellationToken);
        }

        await UpsertApplicationSettingAsync(
            "log_sql_statements_enabled",
            LogSqlStatements.ToString(System.Globalization.CultureInfo.InvariantCulture),
            user.Id,
            cancellationToken);

        // One save call persists all three upserted settings after they have been staged.
        await AppContext.SaveChangesAsync(cancellationToken);

        var previousLevel = _logLevelSwitches.AppLevel;
        // Serilog levels order from Verbose up to Fatal, so a smaller value means more output. For
        // example, with Information live and Debug chosen, Debug < Information is true, so the new
        // level is applied before the log line and the line is still written. With Warning chosen
        // the comparison is false, and the level is applied afterwards.
        var loweredLogging = chosenLevel is { } selected && selected < previousLevel;

        // Because of short-circuiting, ApplyAppLevel runs here only when lowering. Its result
        // becomes the flag that picks the status message.
        var levelApplied = loweredLogging && _logLevelSwitches.ApplyAppLevel(chosenLevel!.Value);

        Logger.LogInformation(
            "Logging settings updated by user {UserId}: level {Level}, SQL statements {SqlState}, retention {RetentionDays} days.",
            user.Id,
            chosenLevel ?? previousLevel,
            LogSqlStatements ? "on" : "off",
            LogRetentionDays);

        // A raised level is applied only after the line above is written, so the
        // change itself still reaches the log.
        if (!loweredLogging && chosenLevel is not null)
        {
            // A chosen level equal to the live one is not "lowered", so it is also applied here.
            levelApplied = _logLevelSwitches.ApplyAppLevel(chosenLevel.Value);
        }

        // The SQL switch is applied on every successful post, whether or not the level is locked.
        _logLevelSwitches.ApplySqlLogging(LogSqlStatements);

        StatusMessage = levelApplied
            ? "Logging settings saved. The level applies immediately; retention takes effect on the next restart."
            : "Logging settings saved. Retention takes effect on the next restart.";
        IsError = false;
        await LoadStateAsync(keepPostedValues: true);
        return Page();
    }

    public async Task<IActionResult> OnGetDownloadAsync(string file)
    {
        var (_, failureResult) = await RequireAdminPageUserAsync();
        if (failureResult is not null)
        {
            return failureResult;
        }

        // A failed resolution and a resolved file that does not exist both return 404. A found
        // file is served as text/plain under its own name.
        if (!LogFileAccess.TryResolveLogFilePath(_logPathProvider.LogDirectory, file, out var path) || !System.IO.File.Exists(path))
        {
            return NotFound();
        }

        return PhysicalFile(path, "text/plain", Path.GetFileName(path));
    }

    private async Task LoadStateAsync(bool keepPostedValues = false)
    {
        // On GET, retention comes from the stored setting. The SQL checkbox comes from the live
        // switch instead.
        if (!keepPostedValues)
        {
            LogRetentionDays = LogRetentionSettings.ResolveRetainedFileCount(
                await GetApplicationSettingValueAsync("log_retention_days"));
            LogSqlStatements = _logLevelSwitches.SqlLoggingEnabled;
        }

        // The level is reset to the live value on GET, or after a post whose value did not parse,
        // so the dropdown always holds a valid option.
        if (!keepPostedValues || !LogLevelSettings.TryParse(MinimumLogLevel, out _))
        {
            MinimumLogLevel = LogLevelSettings.ToStorageValue(_logLevelSwitches.AppLevel);
        }

        LogFiles = LoadLogFiles();
    }

    private IReadOnlyList<LogFileListing> LoadLogFiles()
    {
        var directory = _logPathProvider.LogDirectory;
        // A missing directory yields an empty list instead of an enumeration exception.
        if (!Directory.Exists(directory))
        {
            return Array.Empty<LogFileListing>();
        }

        var directoryInfo = new DirectoryInfo(directory);
        // Only files matching the pattern are listed, with the most recently written first.
        return directoryInfo.EnumerateFiles("marginalia-*.log")
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Select(file => new LogFileListing(
                file.Name,
                file.Length,
                file.LastWriteTimeUtc,
                FormatSize(file.Length)))
            .ToList();
    }

    private static string FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB" };
        double value = bytes;
        var index = 0;
        // The loop divides by 1024 until the value is under 1024 or the unit reaches GB. For
        // example, 1536 becomes "1.5 KB", 500 stays "500 B" using the raw byte count, and larger
        // sizes remain in GB.
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return index == 0 ? $"{bytes} B" : $"{value:0.#} {units[index]}";
    }

    /// <summary>
    /// One row of the file table. DisplaySize is precomputed by FormatSize from SizeBytes.
    /// </summary>
    public sealed record LogFileListing(
        string FileName,
        long SizeBytes,
        DateTime LastModifiedUtc,
        string DisplaySize);
}
