/*
 * Names, finds and deletes timestamped copies of a database file. Each name is the database stem,
 * a family and a UTC timestamp. SearchPattern matches the names BuildFileName makes, and Prune
 * uses that pattern to keep the newest copies. ResolveDatabasePath turns a SQLite connection
 * string into a full file path. ResolveRetentionCount turns a raw setting into a bounded count.
 */
using KavitaDiscordWeb.Models;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services.Backups;

/// <summary>
/// Central management-store backup naming and retention conventions.
///
/// family is the component after the database stem. Names begin with the
/// database stem, e.g. Database-backup-*.db and Database-premigration-*.db.
/// </summary>
public static class DatabaseBackupPaths
{
    public const string ScheduledFamily = "backup";
    public const string PreMigrationFamily = "premigration";
    public const string DefaultDirectoryName = "backups";
    public const int PreMigrationRetentionCount = 5;

    private const string TimestampFormat = "yyyyMMdd-HHmmss";

    public static string ResolveDirectory(string configuredPath, string databasePath)
    {
        // A configured path takes priority: it is trimmed, its environment variables are expanded
        // and it is made absolute. Otherwise backups go in a "backups" folder next to the database
        // file.
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            var expanded = Environment.ExpandEnvironmentVariables(configuredPath.Trim());
            return Path.GetFullPath(expanded);
        }

        var databaseDirectory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        if (!string.IsNullOrWhiteSpace(databaseDirectory))
        {
            return Path.Combine(databaseDirectory, DefaultDirectoryName);
        }

        // Reached when the database path has no directory part, for example a root path, so the
        // folder resolves against the current working directory.
        return Path.GetFullPath(DefaultDirectoryName);
    }

    public static string SearchPattern(string databasePath, string family)
    {
        var stem = Path.GetFileNameWithoutExtension(databasePath);
        return $"{stem}-{family}-*.db";
    }

    public static string BuildFileName(string databasePath, string family, DateTime timestampUtc)
    {
        var stem = Path.GetFileNameWithoutExtension(databasePath);
        // A databasePath of "/data/Database.db" with family "backup" gives
        // Database-backup-yyyyMMdd-HHmmss.db. The invariant culture keeps the digits stable across
        // locales.
        return $"{stem}-{family}-{timestampUtc.ToString(TimestampFormat, CultureInfo.InvariantCulture)}.db";
    }

    public static bool IsBackupFileName(string databasePath, string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(databasePath);
        // The stem match is case-sensitive, but the ".db" match ignores case. Either family is
        // accepted, not just one.
        return fileName.StartsWith(stem + "-", StringComparison.Ordinal)
            && fileName.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
            && (fileName.Contains("-backup-", StringComparison.Ordinal)
                || fileName.Contains("-premigration-", StringComparison.Ordinal));
    }

    public static int ResolveRetentionCount(string? rawValue)
    {
        // Unparseable values fall back to 7. Parsed values clamp to 1..90,
        // so a typed 0 or -1 keeps one backup rather than none.
        if (!int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return ApplicationSetting.DefaultDatabaseBackupRetentionCount;
        }
        return Math.Clamp(value, ApplicationSetting.MinDatabaseBackupRetentionCount, ApplicationSetting.MaxDatabaseBackupRetentionCount);
    }

    public static string? ResolveDatabasePath(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }

        try
        {
            // The builder throws ArgumentException on a malformed string, which is caught below.
            // ":memory:" is excluded because it has no file behind it.
            var dataSource = new SqliteConnectionStringBuilder(connectionString).DataSource;
            if (string.IsNullOrWhiteSpace(dataSource) ||
                string.Equals(dataSource, ":memory:", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The data source may carry environment-variable tokens.
            var dataSourceExpanded = Environment.ExpandEnvironmentVariables(dataSource);
            return Path.GetFullPath(dataSourceExpanded);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    public static int Prune(
        string directory,
        string databasePath,
        string family,
        int keep,
        ILogger? logger = null)
    {
        // A negative keep deletes nothing, while a keep of 0 deletes every matching file.
        if (!Directory.Exists(directory) || keep < 0)
        {
            return 0;
        }

        var deleted = 0;
        var stalePastCutoff = new DirectoryInfo(directory)
            .EnumerateFiles(SearchPattern(databasePath, family))
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Skip(keep)
            .ToList();

        foreach (var file in stalePastCutoff)
        {
            try
            {
                file.Delete();
                deleted++;
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Could not prune old database backup {BackupPath}.", file.FullName);
            }
        }

        return deleted;
    }
}
