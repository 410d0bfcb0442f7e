using System.Diagnostics;
using System.Globalization;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Backups;

/// <summary>
/// Backups of the application database.
/// </summary>
public sealed class DatabaseBackupService
{
    private readonly AppDbContext _appContext;
    private readonly ILogger<DatabaseBackupService> _logger;

    public DatabaseBackupService(AppDbContext appContext, ILogger<DatabaseBackupService> logger)
    {
        _appContext = appContext;
        _logger = logger;
    }

    /// <param name="ConfiguredPath">The stored folder, as typed; null when backups go beside the database.</param>
    /// <param name="DatabasePath">Null when the connection string names no database file.</param>
    /// <param name="Directory">The folder backups are written to and listed from.</param>
    public sealed record BackupSettings(bool Enabled, string? ConfiguredPath, int RetentionCount, string? DatabasePath, string Directory);

    /// <param name="Family">The part of the name after the database stem: scheduled backup or pre-migration.</param>
    public sealed record BackupFile(string FileName, long SizeBytes, DateTime LastWriteUtc, string Family);

    public sealed record BackupRunResult(bool Ok, string Message, TimeSpan Duration, int PrunedCount);

    public async Task<BackupSettings> GetSettingsAsync(CancellationToken cancellationToken)
    {
        var keys = new[]
        {
            ApplicationSetting.DatabaseBackupEnabledKey,
            ApplicationSetting.DatabaseBackupPathKey,
            ApplicationSetting.DatabaseBackupRetentionCountKey
        };
        var stored = await _appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => keys.Contains(setting.Key))
            .ToDictionaryAsync(setting => setting.Key, setting => setting.Value, cancellationToken);

        // Backups are on until switched off.
        var enabled = !bool.TryParse(stored.GetValueOrDefault(ApplicationSetting.DatabaseBackupEnabledKey), out var parsed) || parsed;
        var configuredPath = stored.GetValueOrDefault(ApplicationSetting.DatabaseBackupPathKey);
        configuredPath = string.IsNullOrWhiteSpace(configuredPath) ? null : configuredPath.Trim();
        var databasePath = DatabaseBackupPaths.ResolveDatabasePath(_appContext.Database.GetConnectionString());
        var directory = databasePath is not null
            ? DatabaseBackupPaths.ResolveDirectory(configuredPath ?? string.Empty, databasePath)
            : Path.GetFullPath(Environment.ExpandEnvironmentVariables(configuredPath ?? DatabaseBackupPaths.DefaultDirectoryName));

        return new BackupSettings(
            enabled,
            configuredPath,
            DatabaseBackupPaths.ResolveRetentionCount(stored.GetValueOrDefault(ApplicationSetting.DatabaseBackupRetentionCountKey)),
            databasePath,
            directory);
    }

    /// <summary>Scheduled and pre-migration backups of this database, newest first.</summary>
    public IReadOnlyList<BackupFile> ListBackups(BackupSettings settings)
    {
        if (settings.DatabasePath is null || !Directory.Exists(settings.Directory))
        {
            return Array.Empty<BackupFile>();
        }

        return new DirectoryInfo(settings.Directory)
            .EnumerateFiles("*.db")
            .Where(file => DatabaseBackupPaths.IsBackupFileName(settings.DatabasePath, file.Name))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Select(file => new BackupFile(
                file.Name,
                file.Length,
                file.LastWriteTimeUtc,
                file.Name.Contains("-" + DatabaseBackupPaths.PreMigrationFamily + "-", StringComparison.Ordinal)
                    ? DatabaseBackupPaths.PreMigrationFamily
                    : DatabaseBackupPaths.ScheduledFamily))
            .ToList();
    }

    /// <summary>
    /// Deletes one backup. Only a bare file name of this database's backups, inside the backup
    /// folder, is accepted.
    /// </summary>
    public bool DeleteBackup(BackupSettings settings, string fileName)
    {
        if (settings.DatabasePath is null
            || string.IsNullOrWhiteSpace(fileName)
            || !string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal)
            || !DatabaseBackupPaths.IsBackupFileName(settings.DatabasePath, fileName))
        {
            return false;
        }

        var path = Path.Combine(settings.Directory, fileName);
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            File.Delete(path);
            _logger.LogInformation("Deleted database backup {BackupPath}.", path);
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not delete database backup {BackupPath}.", path);
            return false;
        }
    }

    /// <summary>
    /// Copies the database through SQLite's online backup (committed pages still in the WAL are
    /// included), checks the copy's integrity, prunes the oldest scheduled backups past the
    /// retention count, and records the outcome in the database_backup_last_* settings.
    /// </summary>
    public async Task<BackupRunResult> RunAsync(int userId, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var settings = await GetSettingsAsync(cancellationToken);
        BackupRunResult result;
        if (settings.DatabasePath is null)
        {
            result = new BackupRunResult(false, "The application database has no file to back up.", stopwatch.Elapsed, 0);
        }
        else
        {
            string? backupPath = null;
            try
            {
                Directory.CreateDirectory(settings.Directory);
                var fileName = DatabaseBackupPaths.BuildFileName(settings.DatabasePath, DatabaseBackupPaths.ScheduledFamily, DateTime.UtcNow);
                backupPath = Path.Combine(settings.Directory, fileName);
                await Task.Run(() => CopyDatabase(backupPath), cancellationToken);
                var check = await Task.Run(() => CheckIntegrity(backupPath), cancellationToken);
                if (!string.Equals(check, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(backupPath);
                    result = new BackupRunResult(false, $"The copy failed its integrity check ({check}) and was removed.", stopwatch.Elapsed, 0);
                }
                else
                {
                    var pruned = DatabaseBackupPaths.Prune(settings.Directory, settings.DatabasePath, DatabaseBackupPaths.ScheduledFamily, settings.RetentionCount, _logger);
                    result = new BackupRunResult(true, $"Backed up to {fileName} ({FormatSize(new FileInfo(backupPath).Length)}).", stopwatch.Elapsed, pruned);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogError(exception, "Database backup to {BackupPath} failed.", backupPath ?? settings.Directory);
                result = new BackupRunResult(false, exception.Message, stopwatch.Elapsed, 0);
            }
        }

        await RecordRunAsync(result, userId, cancellationToken);
        if (result.Ok)
        {
            _logger.LogInformation("{Message} Pruned {PrunedCount} older backup(s).", result.Message, result.PrunedCount);
        }

        return result;
    }

    private void CopyDatabase(string backupPath)
    {
        using var source = new SqliteConnection(_appContext.Database.GetConnectionString());
        using var destination = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = backupPath, Pooling = false }.ToString());
        source.Open();
        destination.Open();
        source.BackupDatabase(destination);
        // The copy takes the source's WAL mode; a rollback journal keeps each backup one file.
        using var command = destination.CreateCommand();
        command.CommandText = "PRAGMA journal_mode=DELETE;";
        command.ExecuteNonQuery();
    }

    private static string CheckIntegrity(string backupPath)
    {
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = backupPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
    }

    private async Task RecordRunAsync(BackupRunResult result, int userId, CancellationToken cancellationToken)
    {
        var values = new Dictionary<string, string>
        {
            [ApplicationSetting.DatabaseBackupLastRunAtKey] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            [ApplicationSetting.DatabaseBackupLastOkKey] = result.Ok ? "true" : "false",
            [ApplicationSetting.DatabaseBackupLastMessageKey] = result.Message
        };
        var keys = values.Keys.ToArray();
        var rows = await _appContext.ApplicationSettings
            .Where(setting => keys.Contains(setting.Key))
            .ToDictionaryAsync(setting => setting.Key, cancellationToken);
        foreach (var (key, value) in values)
        {
            if (!rows.TryGetValue(key, out var row))
            {
                row = new ApplicationSetting { Key = key, CreatedAt = DateTime.UtcNow };
                _appContext.ApplicationSettings.Add(row);
            }

            row.Value = value;
            row.UpdatedAt = DateTime.UtcNow;
            // A scheduled run has no user.
            row.UpdatedByUserId = userId > 0 ? userId : null;
        }

        await _appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Binary units with at most one decimal, e.g. 1536 bytes shows as "1.5 KB".
    /// </summary>
    public static string FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return index == 0
            ? bytes.ToString(CultureInfo.InvariantCulture) + " B"
            : value.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[index];
    }
}
