using System.IO;
using KavitaDiscordWeb.Services.Backups;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Verifies the application's own database before anything is allowed to migrate or write to it.
///
/// Migrations rewrite the file. They must never run against a database that is already known to be
/// damaged — that is exactly how a corruption report becomes an unrecoverable one. This guard checks
/// the file first, and when it fails, leaves the process in maintenance mode pointed at the newest
/// backup.
/// </summary>
/// <remarks>
/// A database that does not exist yet (first start on a fresh volume) is not an error and is left to
/// be created by the migration below it.
/// </remarks>
public static class ApplicationDatabaseGuard
{
    // The application database is small, so this check is normally a few seconds. It still gets a
    // budget, because this path can also be reached against storage that is hung rather than damaged,
    // and a first check that can wedge startup forever would be worse than no check at all.
    private static readonly TimeSpan CheckBudget = TimeSpan.FromSeconds(45);

    private const string DisplayName = "Application database";

    /// <summary>
    /// Returns <c>true</c> when it is safe to migrate and start normally; <c>false</c> when the caller
    /// must start in maintenance mode instead.
    /// </summary>
    public static async Task<bool> VerifyAsync(
        string appConnectionString,
        SystemHealthService health,
        ILogger logger,
        CancellationToken cancellationToken = default)
    {
        // A connection string with no file path, or a file not created yet, has nothing to damage,
        // so startup proceeds and the migration creates the database.
        var databasePath = DatabaseBackupPaths.ResolveDatabasePath(appConnectionString);
        if (databasePath is null || !File.Exists(databasePath))
        {
            return true;
        }

        SqliteDatabaseDiagnostics.ProbeResult probe;
        try
        {
            probe = await SqliteDatabaseDiagnostics.ProbeAsync(
                new SqliteDatabaseDiagnostics.DatabaseTarget(
                    "application-database",
                    DisplayName,
                    databasePath,
                    "Read-write — every ingest run, watchlist, and setting"),
                deep: true,
                budget: CheckBudget,
                logger: logger,
                cancellationToken: cancellationToken);
        }
        catch (Exception exception)
        {
            // A failure to *check* is not a finding of corruption. Refusing to start because the check
            // itself could not run would turn a storage hiccup into an outage, so an inconclusive
            // result proceeds and is reported through the console health row instead.
            logger.LogWarning(exception, "Could not run the startup integrity check on the application database; continuing.");
            return true;
        }

        // Only a definite Corrupt result blocks startup. Any other state proceeds, and only an
        // Ok one logs its duration.
        if (probe.State != SqliteDatabaseDiagnostics.ProbeState.Corrupt)
        {
            if (probe.State == SqliteDatabaseDiagnostics.ProbeState.Ok)
            {
                logger.LogInformation(
                    "Application database passed its startup integrity check in {Duration:N1}s.",
                    probe.Duration.TotalSeconds);
            }

            return true;
        }

        // Built once because the same text goes into both the console health row and the critical
        // log entry.
        var restoreGuidance = DescribeRestorePoints(appConnectionString, databasePath, logger);
        const string summary = "The application database is damaged.";
        var detail =
            $"Database: {databasePath}\n" +
            $"SQLite reported: {probe.Message?.Trim()}\n" +
            $"Storage: {probe.Storage.FilesystemType ?? "unknown"} at {probe.Storage.MountPoint ?? "unknown mount"}\n\n" +
            "Migrations and background writers were not started, so the file is exactly as it was found.\n\n" +
            restoreGuidance +
            "\n\nTo restore: stop the app, move the damaged database and its -wal/-shm sidecars aside, " +
            "copy the chosen backup into place under the original database's name, and start the app again." +
            (probe.Storage.IsUnsafeForSqlite ? "\n\n" + probe.Storage.DescribeRisk() : string.Empty);

        // Marked critical so the console shows the damage. Returning false below is what keeps the
        // caller in maintenance mode.
        health.Report(
            "application-database",
            DisplayName,
            SystemHealthService.HealthState.Unhealthy,
            isCritical: true,
            summary: summary,
            detail: detail);

        logger.LogCritical(
            "Startup integrity check failed: the application database at {DatabasePath} is damaged ({Message}). " +
            "Entering maintenance mode (error code {ErrorCode}) without migrating or writing to it. {RestorePoints}",
            databasePath,
            probe.Message,
            "DEADBEEF",
            restoreGuidance);

        return false;
    }

    private static string DescribeRestorePoints(string appConnectionString, string databasePath, ILogger logger)
    {
        // A backup folder configured inside the damaged database takes precedence. When it cannot
        // be read, the default location derived from the database path is used.
        var backupDirectory = DatabaseBackupPaths.ResolveDirectory(TryReadConfiguredBackupPath(appConnectionString, logger), databasePath);

        List<FileInfo> backups;
        try
        {
            // Only .db files that match this database's backup naming are listed, newest first by
            // last write time, capped at five.
            backups = Directory.Exists(backupDirectory)
                ? new DirectoryInfo(backupDirectory).EnumerateFiles("*.db")
                    .Where(file => DatabaseBackupPaths.IsBackupFileName(databasePath, file.Name))
                    .OrderByDescending(file => file.LastWriteTimeUtc).Take(5).ToList()
                : [];
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Could not list database backups in {BackupDirectory}.", backupDirectory);
            // A listing failure becomes text rather than an exception, so the damage report is
            // still produced.
            return $"Backups were expected in {backupDirectory}, but that folder could not be read.";
        }

        if (backups.Count == 0)
        {
            return $"No backups were found in {backupDirectory}.";
        }

        var listed = backups.Select(file => $"  {file.Name}  ({DatabaseBackupService.FormatSize(file.Length)}, {file.LastWriteTimeUtc:yyyy-MM-dd HH:mm} UTC)");
        return $"Backups available in {backupDirectory} (newest first):\n" + string.Join("\n", listed);
    }

    private static string? TryReadConfiguredBackupPath(string appConnectionString, ILogger logger)
    {
        // Read it directly rather than through the EF context: the context builds a LINQ-to-EF model
        // over this very table, and keeping this off that path means a database too damaged for
        // migrations can still be asked where its backups are.
        try
        {
            var databasePath = DatabaseBackupPaths.ResolveDatabasePath(appConnectionString);
            if (databasePath is null)
            {
                return null;
            }

            // Opened read-only so the damaged file is never written to. Pooling is off so no
            // pooled handle stays open on it after this method returns. Commands give up after 10
            // seconds.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
                Cache = SqliteCacheMode.Private,
                DefaultTimeout = 10
            };

            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Value FROM ApplicationSettings WHERE Key = $key LIMIT 1;";
            command.Parameters.AddWithValue("$key", "database_backup_path");

            // A missing row, a NULL, or a non-text value all come back as null here and fall back
            // to the default location.
            var value = command.ExecuteScalar() as string;
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch (Exception exception)
        {
            // Any failure, including a settings table too damaged to query, is treated the same as
            // having no configured path.
            logger.LogDebug(exception, "Could not read the configured backup path from the damaged database; assuming the default location.");
            return null;
        }
    }
}
