/*
 * Brings the application's SQLite database up to the current schema at startup and then seeds
 * default settings. Initialize runs four steps in a fixed order. First, a bootstrap pass
 * reconciles databases that were built without full migration history: it creates missing tables
 * and columns with raw SQL and stamps history rows for migrations whose schema is already present.
 * Next comes an Entity Framework migration run, guarded by a backup file that is copied back if
 * migrating throws. Then the journal mode is switched to WAL, and finally any missing default
 * settings are inserted. The bootstrap helpers all work on one open connection passed between
 * them, and their CREATE, ADD COLUMN and INSERT statements are written so that repeating them is a
 * no-op, which lets the pass run on every start.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.Backups;

namespace KavitaDiscordWeb.Data
{
    /// <summary>
    /// Stateless static initializer. Every member takes the context or an open connection as a
    /// parameter, so nothing is shared between calls except the database file itself.
    /// </summary>
    public static class DbInitializer
    {
        /// <summary>
        /// These IDs must equal the MigrationId values Entity Framework writes to
        /// __EFMigrationsHistory, because StampKnownMigrations inserts them verbatim. A mismatch
        /// would leave that migration counted as pending, and Migrate would then try to build
        /// tables and columns that already exist. The baseline ID also decides, in
        /// BootstrapExistingDatabaseIfNeeded, whether the full raw-SQL schema pass runs.
        /// </summary>
        private const string BaselineMigrationId = "20260425170000_ConsolidatedInitialSchema";
        private const string AddPublicProfileNameMigrationId = "20260426123000_AddPublicProfileNameToUserProfiles";
        private const string AddBookmarkSharesMigrationId = "20260426170000_AddBookmarkShares";
        private const string AddUserLoginAccessesMigrationId = "20260426193000_AddUserLoginAccesses";
        private const string AddScanSummariesMigrationId = "20260427110000_AddScanSummariesAndAppBaseUrl";
        private const string AddHiddenSeriesMigrationId = "20260427133000_AddHiddenSeriesToWatchlists";
        private const string AddMangaBakaPublishingStatusTrackingMigrationId = "20260508120000_AddMangaBakaPublishingStatusTracking";
        private const string AddSeriesMetadataCachesMigrationId = "20260508143000_AddSeriesMetadataCaches";
        private const string AddLibraryInventoryScanningMigrationId = "20260516120828_AddLibraryInventoryScanning";
        private const string AddLibraryInventoryManualOverridesMigrationId = "20260518184039_AddLibraryInventoryManualOverrides";
        private const string AddLibraryPathNsfwFlagMigrationId = "20260519103000_AddLibraryPathNsfwFlag";
        private const string AddLibraryIngestFrameworkMigrationId = "20260525205922_AddLibraryIngestFramework";
        private const string AddLibraryIngestMatchingMetadataMigrationId = "20260526003348_AddLibraryIngestMatchingMetadata";
        private const string AddLibraryPreferredTitleLanguagesMigrationId = "20260726134135_AddLibraryPreferredTitleLanguages";
        /// <summary>
        /// Stamped only when both split columns and the SafeModeHiddenLibraries table are present.
        /// A database that still carries the single IsNsfw flag leaves this migration pending for
        /// Migrate.
        /// </summary>
        private const string SplitLibraryNsfwFlagMigrationId = "20260731143014_SplitLibraryNsfwFlagAndAddSafeModeHiddenLibraries";

        /// <summary>
        /// The order is required. Bootstrap must stamp pre-existing schema before Migrate runs, or
        /// Migrate would replay migrations against tables that already exist. Settings are seeded
        /// last because on a fresh file the ApplicationSettings table only exists once migrations
        /// have run. Bootstrap and migration failures propagate to the caller, while journal-mode
        /// problems are only logged.
        /// </summary>
        public static void Initialize(AppDbContext appContext, Microsoft.Extensions.Logging.ILogger? logger = null)
        {
            BootstrapExistingDatabaseIfNeeded(appContext, logger);
            ApplyMigrationsWithBackup(appContext, logger);
            EnsureWriteAheadLogging(appContext, logger);
            EnsureDefaultApplicationSettings(appContext, logger);
        }

        /// <summary>
        /// Uses the context's own connection. It opens the connection only if it was closed and
        /// closes it again afterwards, so a caller holding it open keeps it open. Any exception is
        /// logged as a warning and swallowed, so startup continues in whatever journal mode the
        /// file already has.
        /// </summary>
        private static void EnsureWriteAheadLogging(AppDbContext appContext, Microsoft.Extensions.Logging.ILogger? logger)
        {
            try
            {
                var connection = appContext.Database.GetDbConnection();
                var wasOpen = connection.State == System.Data.ConnectionState.Open;
                if (!wasOpen)
                {
                    connection.Open();
                }

                // journal_mode persists in the database file, so one successful
                // switch covers every later connection until it is changed back.
                using var command = connection.CreateCommand();
                command.CommandText = "PRAGMA journal_mode=WAL;";
                var mode = command.ExecuteScalar()?.ToString();
                // Compared case-insensitively, so any casing of "wal" counts as success. A null
                // result from ExecuteScalar falls into the warning branch with a null mode in the
                // message.
                if (string.Equals(mode, "wal", StringComparison.OrdinalIgnoreCase))
                {
                    logger?.LogInformation("Application database journal mode: WAL.");
                }
                else
                {
                    logger?.LogWarning(
                        "Application database could not be switched to WAL journal mode (current: {JournalMode}). Writers will block readers, so page loads may stall behind background jobs.",
                        mode);
                }

                // Returns the connection to the state it had on entry, so the context's later
                // operations see no difference.
                if (!wasOpen)
                {
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Failed to ensure WAL journal mode on the application database.");
            }
        }

        /// <summary>
        /// Inserts only the default keys that have no row yet and never changes an existing value.
        /// Settings an operator has already saved survive every restart. For example, if four of
        /// the six keys exist, only the other two rows are added, a single SaveChanges writes them,
        /// and the log reports 2.
        /// </summary>
        private static void EnsureDefaultApplicationSettings(AppDbContext appContext, Microsoft.Extensions.Logging.ILogger? logger)
        {
            // Keys are matched with ordinal comparison, so a differently cased key in the table
            // would not count as present. Every value is stored as text; the boolean defaults use
            // bool.FalseString.
            var defaults = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["cron_library_ingest_import"] = "0 4 * * *",
                ["library_ingest_auto_import_after_scan"] = bool.FalseString,
                ["library_ingest_preserve_original_filename"] = bool.FalseString,
                ["library_ingest_temp_work_path"] = string.Empty,
                ["library_ingest_conversion_quality"] = "82",
                ["library_ingest_conversion_min_savings_pct"] = "5"
            };
            // The Contains over the local key collection is part of the EF Core query, so only
            // rows for these six keys are read, not the whole settings table. The result is
            // collected into an ordinal HashSet for the per-key check below.
            var existingKeys = appContext.ApplicationSettings
                .Where(setting => defaults.Keys.Contains(setting.Key))
                .Select(setting => setting.Key)
                .ToHashSet(StringComparer.Ordinal);
            // All seeded rows share one timestamp for both CreatedAt and UpdatedAt, so a batch
            // inserted together reads as created at the same instant.
            var now = DateTime.UtcNow;
            var added = 0;
            foreach (var entry in defaults)
            {
                if (existingKeys.Contains(entry.Key))
                {
                    continue;
                }

                appContext.ApplicationSettings.Add(new ApplicationSetting
                {
                    Key = entry.Key,
                    Value = entry.Value,
                    CreatedAt = now,
                    UpdatedAt = now
                });
                added++;
            }

            // When every key already exists, nothing is tracked, so SaveChanges and the log line
            // are both skipped.
            if (added == 0)
            {
                return;
            }

            // One SaveChanges call writes all added rows together. The unique index on
            // ApplicationSettings.Key means a key inserted by someone else between the read and
            // this save would make the save throw.
            appContext.SaveChanges();
            logger?.LogInformation("Seeded {Count} default library ingest import application settings.", added);
        }

        /// <summary>
        /// Runs Migrate only when something is pending, and makes a file backup first. If Migrate
        /// throws and a backup exists, the backup is copied over the database file and a new
        /// exception is thrown in either case. Without a backup, the migration exception propagates
        /// unchanged.
        /// </summary>
        private static void ApplyMigrationsWithBackup(AppDbContext appContext, Microsoft.Extensions.Logging.ILogger? logger)
        {
            // Materialised once, so the emptiness check and the list written to the backup log
            // come from the same query.
            var pendingMigrations = appContext.Database.GetPendingMigrations().ToArray();
            // With nothing pending, no backup file is written and Migrate is never called, which
            // keeps normal restarts from creating backups.
            if (pendingMigrations.Length == 0)
            {
                return;
            }

            // Returns null when the path cannot be resolved or the file does not exist yet. An
            // exception raised while creating the backup propagates from here, before Migrate is
            // called.
            var backupInfo = TryCreateMigrationBackup(appContext, logger, pendingMigrations);

            try
            {
                // If this throws while backupInfo is null, the when filter on the catch is false.
                // The exception then leaves the method as-is, and no restore is attempted.
                appContext.Database.Migrate();
            }
            catch (Exception migrationException) when (backupInfo is not null)
            {
                try
                {
                    // Restores the pre-migration copy over the live file before reporting, so the
                    // file on disk is left as it was before Migrate started.
                    RestoreBackup(appContext, backupInfo, logger);
                }
                catch (Exception restoreException)
                {
                    // Both failures are kept: the migration exception and the restore exception go
                    // into one AggregateException. The database file may then be in a partly
                    // migrated state, and the message names the backup file to recover from by
                    // hand.
                    throw new AggregateException(
                        $"Application database migration failed, and restoring backup '{backupInfo.BackupPath}' also failed.",
                        migrationException,
                        restoreException);
                }

                // Even after a successful restore, startup still fails. The migration exception is
                // carried as InnerException so its cause is not lost, while the file itself holds
                // the pre-migration content again.
                throw new InvalidOperationException(
                    $"Application database migration failed. Restored backup from '{backupInfo.BackupPath}'.",
                    migrationException);
            }
        }

        /// <summary>
        /// Writes a consistent copy of the database file next to the other pre-migration backups
        /// and prunes older ones. It returns both paths so RestoreBackup knows which file to
        /// overwrite and where to copy from. It returns null when there is nothing to back up.
        /// </summary>
        private static MigrationBackupInfo? TryCreateMigrationBackup(
            AppDbContext appContext,
            Microsoft.Extensions.Logging.ILogger? logger,
            IReadOnlyCollection<string> pendingMigrations)
        {
            // A null path means the connection string names no usable file (empty, in-memory, or
            // unresolvable), so the caller migrates without a safety copy.
            var databasePath = TryResolveSqliteDatabasePath(appContext.Database.GetConnectionString());
            if (databasePath is null)
            {
                logger?.LogWarning("Skipping pre-migration backup because the application database path could not be resolved from the configured connection string.");
                return null;
            }

            // A configured path whose file does not exist yet means Migrate will create a new
            // database, so there is nothing to protect.
            if (!File.Exists(databasePath))
            {
                logger?.LogInformation("Skipping pre-migration backup because the application database file does not exist yet: {DatabasePath}", databasePath);
                return null;
            }

            // The backup directory setting lives in the ApplicationSettings table of the very
            // database being migrated, so it is read with raw SQL before any schema change.
            // ResolveDirectory receives null when the setting is absent or unreadable.
            var directory = DatabaseBackupPaths.ResolveDirectory(TryReadConfiguredBackupPath(appContext), databasePath);
            // CreateDirectory does nothing when the directory already exists, so repeated startups
            // reuse it.
            Directory.CreateDirectory(directory);

            // The file name is built from the database path, the "premigration" tag and the
            // current UTC time. Prune below is given the same database path and tag to find files
            // of this kind.
            var backupPath = Path.Combine(
                directory,
                DatabaseBackupPaths.BuildFileName(databasePath, "premigration", DateTime.UtcNow));

            // Two fresh connections, separate from the context's, are used for SQLite's online
            // backup. It copies a consistent page image of the database, including committed
            // changes still held in the WAL file, which a plain file copy of the main file alone
            // would miss.
            using var sourceConnection = new SqliteConnection(appContext.Database.GetConnectionString());
            // Opening a connection on a path that does not exist makes SQLite create an empty file
            // there, which BackupDatabase then fills.
            using var backupConnection = new SqliteConnection($"Data Source={backupPath}");
            sourceConnection.Open();
            backupConnection.Open();
            sourceConnection.BackupDatabase(backupConnection);
            logger?.LogInformation(
                "Created application database backup at {BackupPath} before applying migrations: {PendingMigrations}",
                backupPath,
                string.Join(", ", pendingMigrations));
            // Pruning runs after the new file has been written, so the newest backup counts toward
            // PreMigrationRetentionCount and is the last one to be removed.
            DatabaseBackupPaths.Prune(
                directory,
                databasePath,
                "premigration",
                DatabaseBackupPaths.PreMigrationRetentionCount,
                logger);

            // DatabasePath is the absolute path resolved above, not the raw connection string
            // value, so RestoreBackup can delete sidecars and copy by path.
            return new MigrationBackupInfo(databasePath, backupPath);
        }

        /// <summary>
        /// Reads the database_backup_path setting with plain ADO.NET rather than through the DbSet.
        /// It runs before migrations, when the file may be older than the model. Any failure, such
        /// as an older file without an ApplicationSettings table, returns null instead of throwing.
        /// </summary>
        private static string? TryReadConfiguredBackupPath(AppDbContext appContext)
        {
            try
            {
                var connection = appContext.Database.GetDbConnection();
                // Like the journal-mode step, this opens only a closed connection and closes it in
                // the finally block below, leaving a caller-held connection open.
                var wasOpen = connection.State == System.Data.ConnectionState.Open;
                if (!wasOpen)
                {
                    connection.Open();
                }

                try
                {
                    using var command = connection.CreateCommand();
                    // The key is bound as a parameter. LIMIT 1 returns a single value; the unique
                    // index on Key already allows at most one row.
                    command.CommandText = "SELECT Value FROM ApplicationSettings WHERE Key = $key LIMIT 1;";
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "$key";
                    parameter.Value = "database_backup_path";
                    command.Parameters.Add(parameter);

                    // The as cast turns DBNull or any non-text value into null, so a missing row,
                    // a NULL value and a numeric value all behave the same way.
                    var value = command.ExecuteScalar() as string;
                    // Whitespace-only values count as not configured, and real values are trimmed.
                    // For example, "  /backups " becomes "/backups".
                    return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                }
                finally
                {
                    // Closing in finally keeps the connection from staying open when the query
                    // throws, for example on a missing table, before the outer catch returns null.
                    if (!wasOpen)
                    {
                        connection.Close();
                    }
                }
            }
            catch
            {
                // Swallows every exception, so a broken or missing settings table never blocks the
                // backup. The directory is then resolved from a null setting.
                return null;
            }
        }

        /// <summary>
        /// Puts the backup file back in place of the live database after a failed migration. The
        /// connection is closed, pooled handles are released, and SQLite's sidecar files are
        /// removed first, so nothing reads or rewrites the file during the copy.
        /// </summary>
        private static void RestoreBackup(
            AppDbContext appContext,
            MigrationBackupInfo backup,
            Microsoft.Extensions.Logging.ILogger? logger)
        {
            // The context's connection is closed whatever state it is in (open or broken) so it
            // stops holding the database file.
            var connection = appContext.Database.GetDbConnection();
            if (connection.State != System.Data.ConnectionState.Closed)
            {
                connection.Close();
            }

            // Closed connections go back to the pool and keep the file open, so the pools are
            // emptied before any file is touched.
            SqliteConnection.ClearAllPools();

            // SQLite treats a -wal, -shm or -journal file beside the database as part of that
            // database. Left over from the failed migration, such files would be applied to or
            // checked against the restored copy, so all three are removed before the copy. Each
            // deletion is skipped when its file is absent.
            DeleteSqliteSidecarIfExists(backup.DatabasePath, "-wal");
            DeleteSqliteSidecarIfExists(backup.DatabasePath, "-shm");
            DeleteSqliteSidecarIfExists(backup.DatabasePath, "-journal");
            // overwrite: true replaces the live file in place. If it is locked or missing,
            // File.Copy throws, and ApplyMigrationsWithBackup reports the failure as an
            // AggregateException.
            File.Copy(backup.BackupPath, backup.DatabasePath, overwrite: true);

            logger?.LogWarning("Restored application database from backup {BackupPath} after migration failure.", backup.BackupPath);
        }

        /// <summary>
        /// Builds the sidecar name by appending the suffix to the full path; for example,
        /// "/data/app.db" plus "-wal" gives "/data/app.db-wal". A missing file is skipped. A delete
        /// that fails throws, and that ends the restore.
        /// </summary>
        private static void DeleteSqliteSidecarIfExists(string databasePath, string suffix)
        {
            var path = databasePath + suffix;
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Turns the connection string into an absolute file path, or returns null when it names no
        /// file. A null result makes TryCreateMigrationBackup skip the backup.
        /// </summary>
        private static string? TryResolveSqliteDatabasePath(string? connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return null;
            }

            // SqliteConnectionStringBuilder parses the string the same way the provider does, so
            // DataSource here is the path the provider will open.
            var builder = new SqliteConnectionStringBuilder(connectionString);
            // An empty data source or ":memory:" (in any casing) has no file behind it to copy.
            if (string.IsNullOrWhiteSpace(builder.DataSource) ||
                string.Equals(builder.DataSource, ":memory:", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (Uri.TryCreate(builder.DataSource, UriKind.Absolute, out var uri) && uri.IsFile)
            {
                return uri.LocalPath;
            }

            // A relative path is resolved against the current working directory; with
            // "data/app.db" and a working directory of /srv/app, the result is
            // "/srv/app/data/app.db". An absolute path comes back unchanged.
            return Path.GetFullPath(builder.DataSource, Directory.GetCurrentDirectory());
        }

        /// <summary>
        /// Reconciles a database that already exists but whose migration history does not describe
        /// its schema, so that Migrate afterwards applies only what is really missing. It opens the
        /// context's connection for the whole pass, and every helper below runs on it.
        /// </summary>
        private static void BootstrapExistingDatabaseIfNeeded(AppDbContext appContext, Microsoft.Extensions.Logging.ILogger? logger)
        {
            var databaseCreator = appContext.Database.GetService<IRelationalDatabaseCreator>();
            // When the database does not exist yet there is nothing to reconcile, and Migrate
            // builds it from scratch.
            if (!databaseCreator.Exists())
            {
                return;
            }

            var connection = appContext.Database.GetDbConnection();
            // Opened explicitly so the many probe and DDL commands below share one connection. The
            // finally block closes it even when a step throws.
            connection.Open();

            try
            {
                var hasMigrationHistoryTable = TableExists(connection, "__EFMigrationsHistory");
                var hasApplicationSchema = HasApplicationSchema(connection);
                // Both lookups into the history table are short-circuited by
                // hasMigrationHistoryTable. Querying a table that is not there would throw.
                var hasMigrationHistoryRows = hasMigrationHistoryTable && HasAnyMigrationHistoryRows(connection);
                var baselineStampPresent = hasMigrationHistoryTable && MigrationHistoryContains(connection, BaselineMigrationId);

                // A file with none of the known tables and no history rows is treated as empty. It
                // is left entirely to Migrate, which creates everything and records every
                // migration itself.
                if (!hasApplicationSchema && !hasMigrationHistoryRows)
                {
                    return;
                }

                // The full raw-SQL schema pass runs when there is no history or the baseline is
                // not stamped. A file that only has tables and no history table takes this branch,
                // for example. Databases whose history already includes the baseline are left to
                // migrations, apart from the inventory and ingest checks below.
                if (!hasMigrationHistoryRows || !baselineStampPresent)
                {
                    EnsureCurrentSchema(connection);
                }

                if (!hasMigrationHistoryTable)
                {
                    // Created before the checks below because MigrationHistoryContains and the
                    // stamping step query this table. Without it, those queries would fail on
                    // files that never had history.
                    CreateMigrationHistoryTable(connection);
                }

                // Runs even on migration-managed databases whenever any inventory table exists or
                // its migration is stamped. Outdated or partial inventory tables are then dropped
                // or completed before stamping inspects them.
                if (HasAnyLibraryInventorySchema(connection) || MigrationHistoryContains(connection, AddLibraryInventoryScanningMigrationId))
                {
                    EnsureLibraryInventorySchema(connection);
                }

                // The same rule as above, for the ingest tables. EnsureLibraryIngestSchema only
                // creates missing tables, columns and indexes, so running it on a complete schema
                // changes nothing.
                if (HasAnyLibraryIngestSchema(connection) || MigrationHistoryContains(connection, AddLibraryIngestFrameworkMigrationId))
                {
                    EnsureLibraryIngestSchema(connection);
                }

                // Stamping comes last so every probe sees the schema as repaired above. A
                // migration gets a history row only when its tables or columns now exist.
                StampKnownMigrations(connection, logger);
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// A single table from this list is enough for the file to count as an existing application
        /// database. Each name is one sqlite_master query, and Any stops at the first hit.
        /// </summary>
        private static bool HasApplicationSchema(System.Data.Common.DbConnection connection)
        {
            var requiredObjects = new[]
            {
                "EventSubscriptions",
                "SeriesWatchlists",
                "NotificationSettings",
                "UserAchievements",
                "ServerAchievements",
                "ServerAchievementMetricStates",
                "UserAchievementMetricStates",
                "AchievementProcessingCheckpoints",
                "UserAchievementBackfillStates",
                "UserProfiles",
                "BookmarkShares",
                "UserLoginAccesses",
                "ApplicationSettings",
                "ScanSummaries",
                "ScanSummarySeriesItems",
                "LibraryPathMappings",
                "LibraryInventoryScanRuns",
                "LibraryInventorySeries",
                "LibraryInventorySightings",
                "LibraryIngestFolderMappings",
                "LibraryIngestScanRuns",
                "LibraryIngestItems",
                "LibraryIngestTitleAliases"
            };

            return requiredObjects.Any(tableName => TableExists(connection, tableName));
        }

        /// <summary>
        /// True when any one of the four inventory tables is present, so partial inventory schemas
        /// also trigger reconciliation.
        /// </summary>
        private static bool HasAnyLibraryInventorySchema(System.Data.Common.DbConnection connection)
        {
            return TableExists(connection, "LibraryPathMappings")
                || TableExists(connection, "LibraryInventoryScanRuns")
                || TableExists(connection, "LibraryInventorySeries")
                || TableExists(connection, "LibraryInventorySightings");
        }

        /// <summary>
        /// True when any one of the four ingest tables is present, which triggers
        /// EnsureLibraryIngestSchema even on migration-managed files.
        /// </summary>
        private static bool HasAnyLibraryIngestSchema(System.Data.Common.DbConnection connection)
        {
            return TableExists(connection, "LibraryIngestFolderMappings")
                || TableExists(connection, "LibraryIngestScanRuns")
                || TableExists(connection, "LibraryIngestItems")
                || TableExists(connection, "LibraryIngestTitleAliases");
        }

        /// <summary>
        /// Callers must already know the history table exists; the bootstrap guards this with
        /// hasMigrationHistoryTable.
        /// </summary>
        private static bool HasAnyMigrationHistoryRows(System.Data.Common.DbConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM \"__EFMigrationsHistory\";";
            var count = Convert.ToInt32(command.ExecuteScalar());
            return count > 0;
        }

        /// <summary>
        /// The ID is bound as a parameter and must match exactly. Any count above zero counts as
        /// present, though the primary key allows at most one row.
        /// </summary>
        private static bool MigrationHistoryContains(System.Data.Common.DbConnection connection, string migrationId)
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT COUNT(*)
                FROM "__EFMigrationsHistory"
                WHERE "MigrationId" = $migrationId;
                """;

            var parameter = command.CreateParameter();
            parameter.ParameterName = "$migrationId";
            parameter.Value = migrationId;
            command.Parameters.Add(parameter);

            var count = Convert.ToInt32(command.ExecuteScalar());
            return count > 0;
        }

        /// <summary>
        /// Final guard for the schema pass: it throws InvalidOperationException naming the table.
        /// Nothing in this file catches it, so startup stops.
        /// </summary>
        private static void TableExistsOrThrow(System.Data.Common.DbConnection connection, string tableName)
        {
            if (!TableExists(connection, tableName))
            {
                throw new InvalidOperationException($"Expected table '{tableName}' to exist after schema reconciliation.");
            }
        }

        /// <summary>
        /// Looks the name up in sqlite_master with type = 'table', so an index or view with the
        /// same name does not count. The name is bound as a parameter, so no validation is needed
        /// here.
        /// </summary>
        private static bool TableExists(System.Data.Common.DbConnection connection, string tableName)
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT COUNT(*)
                FROM sqlite_master
                WHERE type = 'table' AND name = $tableName;
                """;

            var parameter = command.CreateParameter();
            parameter.ParameterName = "$tableName";
            parameter.Value = tableName;
            command.Parameters.Add(parameter);

            var count = Convert.ToInt32(command.ExecuteScalar());
            return count > 0;
        }

        /// <summary>
        /// Creates the history table with the MigrationId primary key and ProductVersion column
        /// that Entity Framework reads and writes. IF NOT EXISTS makes a repeated call harmless.
        /// </summary>
        private static void CreateMigrationHistoryTable(System.Data.Common.DbConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS "__EFMigrationsHistory" (
                    "MigrationId" TEXT NOT NULL CONSTRAINT "PK___EFMigrationsHistory" PRIMARY KEY,
                    "ProductVersion" TEXT NOT NULL
                );
                """;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// INSERT OR IGNORE turns a duplicate MigrationId into a no-op through the primary key, so
        /// stamping an already recorded migration never fails.
        /// </summary>
        private static void InsertMigrationHistoryRow(System.Data.Common.DbConnection connection, string migrationId)
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT OR IGNORE INTO "__EFMigrationsHistory" ("MigrationId", "ProductVersion")
                VALUES ($migrationId, $productVersion);
                """;

            var migrationIdParameter = command.CreateParameter();
            migrationIdParameter.ParameterName = "$migrationId";
            migrationIdParameter.Value = migrationId;
            command.Parameters.Add(migrationIdParameter);

            var productVersionParameter = command.CreateParameter();
            productVersionParameter.ParameterName = "$productVersion";
            // ProductVersion is the version of the assembly that contains DbContext. The literal
            // is used only when that assembly has no version.
            productVersionParameter.Value = typeof(DbContext).Assembly.GetName().Version?.ToString() ?? "10.0.0";
            command.Parameters.Add(productVersionParameter);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Each migration is judged on its own by probing the live schema for what it adds. The
        /// order therefore does not change the outcome. For example, a file reconciled by
        /// EnsureCurrentSchema while still having IsNsfw gets the content policy flag migration
        /// stamped but not the split, so Migrate runs only the split.
        /// </summary>
        private static void StampKnownMigrations(System.Data.Common.DbConnection connection, Microsoft.Extensions.Logging.ILogger? logger)
        {
            // Needs all eleven tables checked by HasBaselineSchema; one missing table leaves the
            // baseline unstamped.
            StampMigrationIfNeeded(
                connection,
                BaselineMigrationId,
                HasBaselineSchema(connection),
                logger,
                "baseline schema");

            StampMigrationIfNeeded(
                connection,
                AddPublicProfileNameMigrationId,
                ColumnExists(connection, "UserProfiles", "PublicProfileName"),
                logger,
                "UserProfiles.PublicProfileName");

            StampMigrationIfNeeded(
                connection,
                AddBookmarkSharesMigrationId,
                TableExists(connection, "BookmarkShares"),
                logger,
                "BookmarkShares table");

            StampMigrationIfNeeded(
                connection,
                AddUserLoginAccessesMigrationId,
                TableExists(connection, "UserLoginAccesses"),
                logger,
                "UserLoginAccesses table");

            // Needs both tables present. Having only one of them leaves this migration pending.
            StampMigrationIfNeeded(
                connection,
                AddScanSummariesMigrationId,
                TableExists(connection, "ScanSummaries")
                    && TableExists(connection, "ScanSummarySeriesItems"),
                logger,
                "scan summary tables");

            StampMigrationIfNeeded(
                connection,
                AddHiddenSeriesMigrationId,
                ColumnExists(connection, "SeriesWatchlists", "IsHidden"),
                logger,
                "SeriesWatchlists.IsHidden");

            // Both columns must be present before the migration is treated as applied.
            StampMigrationIfNeeded(
                connection,
                AddMangaBakaPublishingStatusTrackingMigrationId,
                ColumnExists(connection, "SeriesWatchlists", "LastObservedMangaBakaSeriesId")
                    && ColumnExists(connection, "SeriesWatchlists", "LastObservedMangaBakaStatus"),
                logger,
                "SeriesWatchlists MangaBaka publishing status columns");

            StampMigrationIfNeeded(
                connection,
                AddSeriesMetadataCachesMigrationId,
                TableExists(connection, "SeriesMetadataCaches"),
                logger,
                "SeriesMetadataCaches table");

            StampMigrationIfNeeded(
                connection,
                AddLibraryInventoryScanningMigrationId,
                HasCurrentLibraryInventorySchema(connection),
                logger,
                "library inventory tables");

            StampMigrationIfNeeded(
                connection,
                AddLibraryInventoryManualOverridesMigrationId,
                HasLibraryInventoryManualOverrideSchema(connection),
                logger,
                "library inventory manual override columns");

            // Either the older IsNsfw column or the newer HideInSafeMode column satisfies this
            // check. A database created directly with the split columns, and so without IsNsfw,
            // still gets this earlier migration stamped.
            StampMigrationIfNeeded(
                connection,
                AddLibraryPathNsfwFlagMigrationId,
                ColumnExists(connection, "LibraryPathMappings", "IsNsfw")
                    || ColumnExists(connection, "LibraryPathMappings", "HideInSafeMode"),
                logger,
                "LibraryPathMappings content policy flag");

            // Stamped only when BlockOutsideSharing, HideInSafeMode and SafeModeHiddenLibraries
            // all exist. EnsureLibraryContentPolicyColumns does not add them while IsNsfw is still
            // present.
            StampMigrationIfNeeded(
                connection,
                SplitLibraryNsfwFlagMigrationId,
                HasLibraryContentPolicySplitSchema(connection),
                logger,
                "split library content policy columns");

            // CreateLibraryPathMappingsTableIfNotExists always adds this column to LibraryPathMappings, so this migration is
            // stamped whenever that table exists.
            StampMigrationIfNeeded(
                connection,
                AddLibraryPreferredTitleLanguagesMigrationId,
                ColumnExists(connection, "LibraryPathMappings", "PreferredTitleLanguages"),
                logger,
                "LibraryPathMappings.PreferredTitleLanguages");

            // Checks the four ingest tables and one identifying column of each, via
            // HasCurrentLibraryIngestSchema.
            StampMigrationIfNeeded(
                connection,
                AddLibraryIngestFrameworkMigrationId,
                HasCurrentLibraryIngestSchema(connection),
                logger,
                "library ingest tables");

            // A table built by CreateLibraryIngestItemsTableIfNotExists always passes this check,
            // because that method adds all six probed columns.
            StampMigrationIfNeeded(
                connection,
                AddLibraryIngestMatchingMetadataMigrationId,
                HasLibraryIngestMatchingMetadataSchema(connection),
                logger,
                "library ingest matching metadata columns");
        }

        /// <summary>
        /// Probes all four inventory tables plus the key columns that mark the current layout.
        /// Other columns are not checked individually, so a table with these keys counts as
        /// current.
        /// </summary>
        private static bool HasCurrentLibraryInventorySchema(System.Data.Common.DbConnection connection)
        {
            return TableExists(connection, "LibraryPathMappings")
                && ColumnExists(connection, "LibraryPathMappings", "LibraryId")
                && ColumnExists(connection, "LibraryPathMappings", "SelectedFolderPathId")
                && TableExists(connection, "LibraryInventoryScanRuns")
                && ColumnExists(connection, "LibraryInventoryScanRuns", "Trigger")
                && TableExists(connection, "LibraryInventorySeries")
                && ColumnExists(connection, "LibraryInventorySeries", "LibraryPathMappingId")
                && TableExists(connection, "LibraryInventorySightings")
                && ColumnExists(connection, "LibraryInventorySightings", "LibraryInventorySeriesId");
        }

        /// <summary>
        /// All four manual override columns on LibraryInventorySeries must exist.
        /// CreateLibraryInventorySeriesTableIfNotExists adds each of them.
        /// </summary>
        private static bool HasLibraryInventoryManualOverrideSchema(System.Data.Common.DbConnection connection)
        {
            return TableExists(connection, "LibraryInventorySeries")
                && ColumnExists(connection, "LibraryInventorySeries", "HasManualMangaBakaOverride")
                && ColumnExists(connection, "LibraryInventorySeries", "ManualMangaBakaSeriesId")
                && ColumnExists(connection, "LibraryInventorySeries", "ManualMangaBakaOverrideAtUtc")
                && ColumnExists(connection, "LibraryInventorySeries", "ManualMangaBakaOverrideByUserId");
        }

        /// <summary>
        /// The same pattern as the inventory probe: all four ingest tables, each with the column
        /// that identifies its current shape.
        /// </summary>
        private static bool HasCurrentLibraryIngestSchema(System.Data.Common.DbConnection connection)
        {
            return TableExists(connection, "LibraryIngestFolderMappings")
                && ColumnExists(connection, "LibraryIngestFolderMappings", "LibraryId")
                && ColumnExists(connection, "LibraryIngestFolderMappings", "SourcePath")
                && TableExists(connection, "LibraryIngestScanRuns")
                && ColumnExists(connection, "LibraryIngestScanRuns", "Trigger")
                && TableExists(connection, "LibraryIngestItems")
                && ColumnExists(connection, "LibraryIngestItems", "LibraryIngestFolderMappingId")
                && TableExists(connection, "LibraryIngestTitleAliases")
                && ColumnExists(connection, "LibraryIngestTitleAliases", "NormalizedTitle");
        }

        /// <summary>
        /// Six columns, and every one must be present. A missing table makes ColumnExists return
        /// false, but the TableExists check short-circuits first.
        /// </summary>
        private static bool HasLibraryIngestMatchingMetadataSchema(System.Data.Common.DbConnection connection)
        {
            return TableExists(connection, "LibraryIngestItems")
                && ColumnExists(connection, "LibraryIngestItems", "HasMangaBakaMatch")
                && ColumnExists(connection, "LibraryIngestItems", "MangaBakaSeriesId")
                && ColumnExists(connection, "LibraryIngestItems", "MangaBakaStatus")
                && ColumnExists(connection, "LibraryIngestItems", "MangaBakaTitle")
                && ColumnExists(connection, "LibraryIngestItems", "MatchedAtUtc")
                && ColumnExists(connection, "LibraryIngestItems", "ProposedSeriesName");
        }

        /// <summary>
        /// Marks the older inventory layout: either the LibraryScanRoots table exists, or series
        /// rows are keyed by LibraryScanRootId rather than by a path mapping.
        /// </summary>
        private static bool HasLegacyLibraryInventorySchema(System.Data.Common.DbConnection connection)
        {
            return TableExists(connection, "LibraryScanRoots")
                || (TableExists(connection, "LibraryInventorySeries") && ColumnExists(connection, "LibraryInventorySeries", "LibraryScanRootId"));
        }

        /// <summary>
        /// Besides the legacy layout, an existing series or sightings table without its current key
        /// column also counts as incompatible. An absent table never counts, so a file without
        /// inventory tables returns false.
        /// </summary>
        private static bool HasIncompatibleLibraryInventorySchema(System.Data.Common.DbConnection connection)
        {
            return HasLegacyLibraryInventorySchema(connection)
                || (TableExists(connection, "LibraryInventorySeries") && !ColumnExists(connection, "LibraryInventorySeries", "LibraryPathMappingId"))
                || (TableExists(connection, "LibraryInventorySightings") && !ColumnExists(connection, "LibraryInventorySightings", "LibraryInventorySeriesId"));
        }

        /// <summary>
        /// Adds a history row only when the schema is present and the ID is not yet recorded.
        /// Re-running it on a stamped database writes and logs nothing.
        /// </summary>
        private static void StampMigrationIfNeeded(
            System.Data.Common.DbConnection connection,
            string migrationId,
            bool schemaAlreadyPresent,
            Microsoft.Extensions.Logging.ILogger? logger,
            string schemaDescription)
        {
            // Skips both schemas that are absent, which are left for Migrate to create, and
            // migrations already in history.
            if (!schemaAlreadyPresent || MigrationHistoryContains(connection, migrationId))
            {
                return;
            }

            logger?.LogInformation("Detected existing {SchemaDescription}; stamping migration {MigrationId} to keep migration history in sync.", schemaDescription, migrationId);
            InsertMigrationHistoryRow(connection, migrationId);
        }

        /// <summary>
        /// Checks eleven core tables, and all of them must exist. AchievementMetricEpochs,
        /// BookmarkShares and the later feature tables are not part of this check.
        /// </summary>
        private static bool HasBaselineSchema(System.Data.Common.DbConnection connection)
        {
            return TableExists(connection, "EventSubscriptions")
                && TableExists(connection, "SeriesWatchlists")
                && TableExists(connection, "NotificationSettings")
                && TableExists(connection, "UserAchievements")
                && TableExists(connection, "UserAchievementMetricStates")
                && TableExists(connection, "AchievementProcessingCheckpoints")
                && TableExists(connection, "UserAchievementBackfillStates")
                && TableExists(connection, "ServerAchievements")
                && TableExists(connection, "ServerAchievementMetricStates")
                && TableExists(connection, "UserProfiles")
                && TableExists(connection, "ApplicationSettings");
        }

        /// <summary>
        /// Builds every table with CREATE TABLE IF NOT EXISTS, then adds columns that older files
        /// lack, then replaces NULLs in flag columns. On a current file every statement is a no-op.
        /// Tables are created before the columns that extend them, and referenced tables before the
        /// tables that point at them.
        /// </summary>
        private static void EnsureCurrentSchema(System.Data.Common.DbConnection connection)
        {
            CreateEventSubscriptionsTableIfNotExists(connection);
            CreateNotificationSettingsTableIfNotExists(connection);
            CreateSeriesWatchlistsTableIfNotExists(connection);
            // Added as plain nullable types because SQLite's ADD COLUMN cannot add a NOT NULL
            // column without a default. Rows that existed before get NULL in the new column.
            AddColumnIfNotExists(connection, "SeriesWatchlists", "WebhookUrl", "TEXT");
            AddColumnIfNotExists(connection, "SeriesWatchlists", "LastChecked", "TEXT");
            AddColumnIfNotExists(connection, "SeriesWatchlists", "LastNotified", "TEXT");
            AddColumnIfNotExists(connection, "SeriesWatchlists", "LastSeenMangaFileId", "INTEGER");
            AddColumnIfNotExists(connection, "SeriesWatchlists", "AlertThresholdPercentage", "INTEGER");
            AddColumnIfNotExists(connection, "SeriesWatchlists", "LastObservedReadPercentage", "REAL");
            AddColumnIfNotExists(connection, "SeriesWatchlists", "LastObservedMangaBakaSeriesId", "INTEGER");
            AddColumnIfNotExists(connection, "SeriesWatchlists", "LastObservedMangaBakaStatus", "TEXT");
            AddColumnIfNotExists(connection, "SeriesWatchlists", "IsHidden", "INTEGER");
            // The NULLs just introduced by the new column are set to 0 right away, so every
            // existing watchlist reads as not hidden.
            UpdateNullValues(connection, "SeriesWatchlists", "IsHidden", "0");
            AddColumnIfNotExists(connection, "SeriesWatchlists", "PublishingStatusAlertsEnabled", "INTEGER");
            // The same pattern as IsHidden: after the column is added, existing rows get 0 instead
            // of NULL.
            UpdateNullValues(connection, "SeriesWatchlists", "PublishingStatusAlertsEnabled", "0");

            // ServerMessageWebhookUrl is already in the CREATE statement for new tables, so for
            // those the add below finds the column and does nothing.
            AddColumnIfNotExists(connection, "NotificationSettings", "LastSeenSeriesId", "INTEGER");
            AddColumnIfNotExists(connection, "NotificationSettings", "AchievementWebhookUrl", "TEXT");
            AddColumnIfNotExists(connection, "NotificationSettings", "ServerMessageWebhookUrl", "TEXT");
            AddColumnIfNotExists(connection, "NotificationSettings", "ServerAchievementWebhookUrl", "TEXT");
            AddColumnIfNotExists(connection, "NotificationSettings", "ServerAchievementWebhookMuteStartMinutesUtc", "INTEGER");
            AddColumnIfNotExists(connection, "NotificationSettings", "ServerAchievementWebhookMuteEndMinutesUtc", "INTEGER");
            AddColumnIfNotExists(connection, "NotificationSettings", "ServerAchievementWebhookRoleIds", "TEXT");
            AddColumnIfNotExists(connection, "NotificationSettings", "IsProfilePublic", "INTEGER");
            AddColumnIfNotExists(connection, "NotificationSettings", "CatchUpAlertsPausedUntilUtc", "TEXT");
            AddColumnIfNotExists(connection, "NotificationSettings", "PublishingAlertsPausedUntilUtc", "TEXT");
            AddColumnIfNotExists(connection, "NotificationSettings", "NewChapterScope", "INTEGER");
            // Only these two NotificationSettings columns are backfilled. The other added columns
            // keep NULL for existing rows.
            UpdateNullValues(connection, "NotificationSettings", "IsProfilePublic", "0");
            UpdateNullValues(connection, "NotificationSettings", "NewChapterScope", "0");

            CreateUserAchievementsTableIfNotExists(connection);
            CreateUserAchievementMetricStatesTableIfNotExists(connection);
            CreateAchievementProcessingCheckpointsTableIfNotExists(connection);
            CreateUserAchievementBackfillStatesTableIfNotExists(connection);
            CreateServerAchievementsTableIfNotExists(connection);
            CreateServerAchievementMetricStatesTableIfNotExists(connection);
            // Created here only. It is not in HasApplicationSchema or HasBaselineSchema, so on its
            // own it never triggers the bootstrap or the baseline stamp.
            CreateAchievementMetricEpochsTableIfNotExists(connection);
            CreateUserProfilesTableIfNotExists(connection);
            AddColumnIfNotExists(connection, "UserProfiles", "PublicProfileName", "TEXT");
            AddColumnIfNotExists(connection, "UserProfiles", "HideCompletedSeries", "INTEGER");
            // Existing profiles get 0 for HideCompletedSeries. A new table already declares it NOT
            // NULL DEFAULT 0.
            UpdateNullValues(connection, "UserProfiles", "HideCompletedSeries", "0");
            CreateBookmarkSharesTableIfNotExists(connection);
            CreateUserLoginAccessesTableIfNotExists(connection);
            CreateApplicationSettingsTableIfNotExists(connection);
            CreateSeriesMetadataCachesTableIfNotExists(connection);
            CreateScanSummariesTableIfNotExists(connection);
            CreateScanSummarySeriesItemsTableIfNotExists(connection);
            // Both feature schemas are ensured here unconditionally.
            // BootstrapExistingDatabaseIfNeeded may run them again under its own conditions, which
            // changes nothing the second time.
            EnsureLibraryInventorySchema(connection);
            EnsureLibraryIngestSchema(connection);
            // Checks one table after the whole pass. A failure aborts startup with
            // InvalidOperationException.
            TableExistsOrThrow(connection, "AchievementProcessingCheckpoints");
        }

        /// <summary>
        /// First drops tables in an incompatible older layout, then creates any missing table,
        /// column or index. Creation follows foreign key order: mappings, scan runs, series, then
        /// sightings.
        /// </summary>
        private static void EnsureLibraryInventorySchema(System.Data.Common.DbConnection connection)
        {
            if (HasIncompatibleLibraryInventorySchema(connection))
            {
                // Dropping happens before creation so that the CREATE statements below rebuild the
                // tables in the current layout. All series and sightings rows are lost.
                // LibraryPathMappings and the scan run history are not touched.
                ResetLibraryInventoryDerivedTables(connection);
            }

            CreateLibraryPathMappingsTableIfNotExists(connection);
            CreateLibraryInventoryScanRunsTableIfNotExists(connection);
            CreateLibraryInventorySeriesTableIfNotExists(connection);
            CreateLibraryInventorySightingsTableIfNotExists(connection);
        }

        /// <summary>
        /// Sightings reference series, so they are dropped first. LibraryScanRoots belongs only to
        /// the older layout and is not recreated.
        /// </summary>
        private static void ResetLibraryInventoryDerivedTables(System.Data.Common.DbConnection connection)
        {
            DropTableIfExists(connection, "LibraryInventorySightings");
            DropTableIfExists(connection, "LibraryInventorySeries");
            DropTableIfExists(connection, "LibraryScanRoots");
        }

        /// <summary>
        /// Folder mappings come first because LibraryIngestItems holds a foreign key to them. Title
        /// aliases reference no other ingest table.
        /// </summary>
        private static void EnsureLibraryIngestSchema(System.Data.Common.DbConnection connection)
        {
            CreateLibraryIngestFolderMappingsTableIfNotExists(connection);
            CreateLibraryIngestScanRunsTableIfNotExists(connection);
            CreateLibraryIngestTitleAliasesTableIfNotExists(connection);
            CreateLibraryIngestItemsTableIfNotExists(connection);
        }

        /// <summary>
        /// Chooses between the two content policy layouts of LibraryPathMappings. A table still on
        /// the single IsNsfw flag is left as it is, so Migrate can apply the split. Otherwise the
        /// split columns and their companion table are created.
        /// </summary>
        private static void EnsureLibraryContentPolicyColumns(System.Data.Common.DbConnection connection)
        {
            // With IsNsfw present, only its NULLs are set to 0. Returning here leaves
            // HasLibraryContentPolicySplitSchema false, so the split migration stays pending.
            if (ColumnExists(connection, "LibraryPathMappings", "IsNsfw"))
            {
                UpdateNullValues(connection, "LibraryPathMappings", "IsNsfw", "0");
                return;
            }

            // ADD COLUMN with NOT NULL is accepted because a default is given, and every existing
            // row receives 0. The definition also passes ValidateColumnDefinition, which allows
            // only letters, digits, underscores, parentheses, commas and spaces.
            AddColumnIfNotExists(connection, "LibraryPathMappings", "BlockOutsideSharing", "INTEGER NOT NULL DEFAULT 0");
            AddColumnIfNotExists(connection, "LibraryPathMappings", "HideInSafeMode", "INTEGER NOT NULL DEFAULT 0");
            UpdateNullValues(connection, "LibraryPathMappings", "BlockOutsideSharing", "0");
            UpdateNullValues(connection, "LibraryPathMappings", "HideInSafeMode", "0");

            // The companion table is part of the split layout that
            // HasLibraryContentPolicySplitSchema probes, so it is created together with the two
            // columns.
            CreateSafeModeHiddenLibrariesTableIfNotExists(connection);
        }

        /// <summary>
        /// All three parts are required: the two columns and the SafeModeHiddenLibraries table.
        /// </summary>
        private static bool HasLibraryContentPolicySplitSchema(System.Data.Common.DbConnection connection)
        {
            return ColumnExists(connection, "LibraryPathMappings", "BlockOutsideSharing")
                && ColumnExists(connection, "LibraryPathMappings", "HideInSafeMode")
                && TableExists(connection, "SafeModeHiddenLibraries");
        }

        /// <summary>
        /// The unique pair index lets each user list a given library at most once.
        /// </summary>
        private static void CreateSafeModeHiddenLibrariesTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "SafeModeHiddenLibraries" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_SafeModeHiddenLibraries" PRIMARY KEY AUTOINCREMENT,
                        "UserId" INTEGER NOT NULL,
                        "LibraryId" INTEGER NOT NULL,
                        "CreatedAtUtc" TEXT NOT NULL
                    );
                    """;
                command.ExecuteNonQuery();
            }

            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE UNIQUE INDEX IF NOT EXISTS "IX_SafeModeHiddenLibraries_UserId_LibraryId"
                    ON "SafeModeHiddenLibraries" ("UserId", "LibraryId");
                    """;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// For a new table, the CREATE statement gives the full current layout. For an older table
        /// CREATE does nothing, and the additions below bring it up to date. Because
        /// PreferredTitleLanguages is always ensured here, its migration is stamped whenever this
        /// table exists.
        /// </summary>
        private static void CreateLibraryPathMappingsTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "LibraryPathMappings" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_LibraryPathMappings" PRIMARY KEY AUTOINCREMENT,
                        "LibraryId" INTEGER NOT NULL,
                        "SelectedFolderPathId" INTEGER NULL,
                        "LocalPath" TEXT NULL,
                        "IsEnabled" INTEGER NOT NULL,
                        "BlockOutsideSharing" INTEGER NOT NULL DEFAULT 0,
                        "HideInSafeMode" INTEGER NOT NULL DEFAULT 0,
                        "PreferredTitleLanguages" TEXT NULL,
                        "CreatedAtUtc" TEXT NOT NULL,
                        "UpdatedAtUtc" TEXT NULL,
                        "UpdatedByUserId" INTEGER NULL,
                        "LastScannedAtUtc" TEXT NULL,
                        "LastScanStatus" TEXT NULL,
                        "LastScanMessage" TEXT NULL
                    );
                    """;
                command.ExecuteNonQuery();

                // Columns added to an older table are nullable even where the new table declares
                // NOT NULL, so rows that existed before keep NULL in them.
                AddColumnIfNotExists(connection, "LibraryPathMappings", "LibraryId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryPathMappings", "SelectedFolderPathId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryPathMappings", "LocalPath", "TEXT");
                AddColumnIfNotExists(connection, "LibraryPathMappings", "IsEnabled", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryPathMappings", "PreferredTitleLanguages", "TEXT");
                AddColumnIfNotExists(connection, "LibraryPathMappings", "CreatedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryPathMappings", "UpdatedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryPathMappings", "UpdatedByUserId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryPathMappings", "LastScannedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryPathMappings", "LastScanStatus", "TEXT");
                AddColumnIfNotExists(connection, "LibraryPathMappings", "LastScanMessage", "TEXT");
                // Runs after the plain columns because it decides between the IsNsfw layout and
                // the split layout by looking at the columns actually present.
                EnsureLibraryContentPolicyColumns(connection);

                // Indexes are created only after the columns exist, since an index on a missing
                // column fails. This unique index allows one mapping per library, and creating it
                // throws if an older table already holds duplicate LibraryId values.
                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE UNIQUE INDEX IF NOT EXISTS "IX_LibraryPathMappings_LibraryId"
                        ON "LibraryPathMappings" ("LibraryId");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryPathMappings_SelectedFolderPathId"
                        ON "LibraryPathMappings" ("SelectedFolderPathId");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryPathMappings_IsEnabled"
                        ON "LibraryPathMappings" ("IsEnabled");
                        """;
                    indexCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// New tables get the full layout; older ones get the listed columns as nullable additions.
        /// The composite index serves lookups by status ordered by start time.
        /// </summary>
        private static void CreateLibraryInventoryScanRunsTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "LibraryInventoryScanRuns" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_LibraryInventoryScanRuns" PRIMARY KEY AUTOINCREMENT,
                        "Trigger" TEXT NOT NULL,
                        "Status" TEXT NOT NULL,
                        "StartedByUserId" INTEGER NULL,
                        "StartedAtUtc" TEXT NOT NULL,
                        "CompletedAtUtc" TEXT NULL,
                        "RootCount" INTEGER NOT NULL,
                        "DiscoveryCount" INTEGER NOT NULL,
                        "MatchedCount" INTEGER NOT NULL,
                        "UnmatchedCount" INTEGER NOT NULL,
                        "StaleCount" INTEGER NOT NULL,
                        "ErrorMessage" TEXT NULL
                    );
                    """;
                command.ExecuteNonQuery();

                AddColumnIfNotExists(connection, "LibraryInventoryScanRuns", "Trigger", "TEXT");
                AddColumnIfNotExists(connection, "LibraryInventoryScanRuns", "Status", "TEXT");
                AddColumnIfNotExists(connection, "LibraryInventoryScanRuns", "StartedByUserId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventoryScanRuns", "StartedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryInventoryScanRuns", "CompletedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryInventoryScanRuns", "RootCount", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventoryScanRuns", "DiscoveryCount", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventoryScanRuns", "MatchedCount", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventoryScanRuns", "UnmatchedCount", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventoryScanRuns", "StaleCount", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventoryScanRuns", "ErrorMessage", "TEXT");

                using var indexCommand = connection.CreateCommand();
                indexCommand.CommandText = """
                    CREATE INDEX IF NOT EXISTS "IX_LibraryInventoryScanRuns_Status_StartedAtUtc"
                    ON "LibraryInventoryScanRuns" ("Status", "StartedAtUtc");
                    """;
                indexCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The full current layout, with a cascading foreign key to LibraryPathMappings, so
        /// deleting a mapping also removes its series rows. Older tables are brought up to date
        /// column by column below.
        /// </summary>
        private static void CreateLibraryInventorySeriesTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "LibraryInventorySeries" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_LibraryInventorySeries" PRIMARY KEY AUTOINCREMENT,
                        "LibraryPathMappingId" INTEGER NOT NULL,
                        "RelativePath" TEXT NOT NULL,
                        "FullPath" TEXT NOT NULL,
                        "DisplayName" TEXT NOT NULL,
                        "IsActive" INTEGER NOT NULL,
                        "FileCount" INTEGER NOT NULL,
                        "DirectoryCount" INTEGER NOT NULL,
                        "FirstSeenAtUtc" TEXT NOT NULL,
                        "LastSeenAtUtc" TEXT NOT NULL,
                        "LastScannedAtUtc" TEXT NOT NULL,
                        "HasKavitaMatch" INTEGER NOT NULL,
                        "KavitaSeriesId" INTEGER NULL,
                        "KavitaLibraryId" INTEGER NULL,
                        "KavitaMatchMethod" TEXT NULL,
                        "HasMangaBakaMatch" INTEGER NOT NULL,
                        "MangaBakaSeriesId" INTEGER NULL,
                        "MangaBakaStatus" TEXT NULL,
                        "MangaBakaMatchMethod" TEXT NULL,
                        "HasManualMangaBakaOverride" INTEGER NOT NULL DEFAULT 0,
                        "ManualMangaBakaSeriesId" INTEGER NULL,
                        "ManualMangaBakaOverrideAtUtc" TEXT NULL,
                        "ManualMangaBakaOverrideByUserId" INTEGER NULL,
                        "LookupSignature" TEXT NULL,
                        "DatabaseVersion" TEXT NULL,
                        "MatchedAtUtc" TEXT NULL,
                        CONSTRAINT "FK_LibraryInventorySeries_LibraryPathMappings_LibraryPathMappingId" FOREIGN KEY ("LibraryPathMappingId") REFERENCES "LibraryPathMappings" ("Id") ON DELETE CASCADE
                    );
                    """;
                command.ExecuteNonQuery();

                // Like the other catch-up additions, these are nullable, so rows that existed
                // before keep NULL where a new table would demand a value.
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "LibraryPathMappingId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "RelativePath", "TEXT");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "FullPath", "TEXT");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "DisplayName", "TEXT");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "IsActive", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "FileCount", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "DirectoryCount", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "FirstSeenAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "LastSeenAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "LastScannedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "HasKavitaMatch", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "KavitaSeriesId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "KavitaLibraryId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "KavitaMatchMethod", "TEXT");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "HasMangaBakaMatch", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "MangaBakaSeriesId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "MangaBakaStatus", "TEXT");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "MangaBakaMatchMethod", "TEXT");
                // The one added column declared NOT NULL DEFAULT 0, so existing rows read as
                // having no manual override.
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "HasManualMangaBakaOverride", "INTEGER NOT NULL DEFAULT 0");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "ManualMangaBakaSeriesId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "ManualMangaBakaOverrideAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "ManualMangaBakaOverrideByUserId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "LookupSignature", "TEXT");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "DatabaseVersion", "TEXT");
                AddColumnIfNotExists(connection, "LibraryInventorySeries", "MatchedAtUtc", "TEXT");

                // One series row per relative folder path within a mapping. Creating this index
                // fails if an older table already holds duplicate pairs.
                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE UNIQUE INDEX IF NOT EXISTS "IX_LibraryInventorySeries_LibraryPathMappingId_RelativePath"
                        ON "LibraryInventorySeries" ("LibraryPathMappingId", "RelativePath");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryInventorySeries_LibraryPathMappingId_IsActive"
                        ON "LibraryInventorySeries" ("LibraryPathMappingId", "IsActive");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryInventorySeries_KavitaSeriesId"
                        ON "LibraryInventorySeries" ("KavitaSeriesId");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryInventorySeries_MangaBakaSeriesId"
                        ON "LibraryInventorySeries" ("MangaBakaSeriesId");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryInventorySeries_HasManualMangaBakaOverride"
                        ON "LibraryInventorySeries" ("HasManualMangaBakaOverride");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryInventorySeries_ManualMangaBakaSeriesId"
                        ON "LibraryInventorySeries" ("ManualMangaBakaSeriesId");
                        """;
                    indexCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Unlike the other tables, this one has no column catch-up. An existing table is checked
        /// only by HasIncompatibleLibraryInventorySchema, which drops it when its series key column
        /// is missing.
        /// </summary>
        private static void CreateLibraryInventorySightingsTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "LibraryInventorySightings" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_LibraryInventorySightings" PRIMARY KEY AUTOINCREMENT,
                        "LibraryInventorySeriesId" INTEGER NOT NULL,
                        "RelativePath" TEXT NOT NULL,
                        "FullPath" TEXT NOT NULL,
                        "EntryName" TEXT NOT NULL,
                        "EntryType" TEXT NOT NULL,
                        "FileSizeBytes" INTEGER NULL,
                        "LastModifiedUtc" TEXT NULL,
                        "IsActive" INTEGER NOT NULL,
                        "FirstSeenAtUtc" TEXT NOT NULL,
                        "LastSeenAtUtc" TEXT NOT NULL,
                        CONSTRAINT "FK_LibraryInventorySightings_LibraryInventorySeries_LibraryInventorySeriesId" FOREIGN KEY ("LibraryInventorySeriesId") REFERENCES "LibraryInventorySeries" ("Id") ON DELETE CASCADE
                    );
                    """;
                command.ExecuteNonQuery();

                // One sighting per relative path within a series. Rows cascade away when their
                // series row is deleted.
                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE UNIQUE INDEX IF NOT EXISTS "IX_LibraryInventorySightings_LibraryInventorySeriesId_RelativePath"
                        ON "LibraryInventorySightings" ("LibraryInventorySeriesId", "RelativePath");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryInventorySightings_LibraryInventorySeriesId_IsActive"
                        ON "LibraryInventorySightings" ("LibraryInventorySeriesId", "IsActive");
                        """;
                    indexCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// LibraryId has a plain index here, so a library can have several ingest folders, while
        /// each SourcePath may appear only once.
        /// </summary>
        private static void CreateLibraryIngestFolderMappingsTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "LibraryIngestFolderMappings" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_LibraryIngestFolderMappings" PRIMARY KEY AUTOINCREMENT,
                        "LibraryId" INTEGER NOT NULL,
                        "SourcePath" TEXT NOT NULL,
                        "LocalPath" TEXT NULL,
                        "IsEnabled" INTEGER NOT NULL,
                        "AllowCreateNewSeriesFolders" INTEGER NOT NULL,
                        "CreatedAtUtc" TEXT NOT NULL,
                        "UpdatedAtUtc" TEXT NULL,
                        "UpdatedByUserId" INTEGER NULL,
                        "LastScannedAtUtc" TEXT NULL,
                        "LastScanStatus" TEXT NULL,
                        "LastScanMessage" TEXT NULL
                    );
                    """;
                command.ExecuteNonQuery();

                AddColumnIfNotExists(connection, "LibraryIngestFolderMappings", "LibraryId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestFolderMappings", "SourcePath", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestFolderMappings", "LocalPath", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestFolderMappings", "IsEnabled", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestFolderMappings", "AllowCreateNewSeriesFolders", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestFolderMappings", "CreatedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestFolderMappings", "UpdatedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestFolderMappings", "UpdatedByUserId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestFolderMappings", "LastScannedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestFolderMappings", "LastScanStatus", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestFolderMappings", "LastScanMessage", "TEXT");

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryIngestFolderMappings_LibraryId"
                        ON "LibraryIngestFolderMappings" ("LibraryId");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryIngestFolderMappings_IsEnabled"
                        ON "LibraryIngestFolderMappings" ("IsEnabled");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                // Unique SourcePath: a source folder can feed only one mapping. The index fails to
                // build if duplicate paths already exist.
                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE UNIQUE INDEX IF NOT EXISTS "IX_LibraryIngestFolderMappings_SourcePath"
                        ON "LibraryIngestFolderMappings" ("SourcePath");
                        """;
                    indexCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Same pattern as the inventory scan runs: full layout when the table is new, nullable
        /// column additions when it already exists, and a status/start time index.
        /// </summary>
        private static void CreateLibraryIngestScanRunsTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "LibraryIngestScanRuns" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_LibraryIngestScanRuns" PRIMARY KEY AUTOINCREMENT,
                        "Trigger" TEXT NOT NULL,
                        "Status" TEXT NOT NULL,
                        "StartedByUserId" INTEGER NULL,
                        "StartedAtUtc" TEXT NOT NULL,
                        "CompletedAtUtc" TEXT NULL,
                        "MappingCount" INTEGER NOT NULL,
                        "DiscoveryCount" INTEGER NOT NULL,
                        "MatchedCount" INTEGER NOT NULL,
                        "PendingCount" INTEGER NOT NULL,
                        "ImportedCount" INTEGER NOT NULL,
                        "BlockedCount" INTEGER NOT NULL,
                        "FailedCount" INTEGER NOT NULL,
                        "ErrorMessage" TEXT NULL
                    );
                    """;
                command.ExecuteNonQuery();

                AddColumnIfNotExists(connection, "LibraryIngestScanRuns", "Trigger", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestScanRuns", "Status", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestScanRuns", "StartedByUserId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestScanRuns", "StartedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestScanRuns", "CompletedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestScanRuns", "MappingCount", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestScanRuns", "DiscoveryCount", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestScanRuns", "MatchedCount", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestScanRuns", "PendingCount", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestScanRuns", "ImportedCount", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestScanRuns", "BlockedCount", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestScanRuns", "FailedCount", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestScanRuns", "ErrorMessage", "TEXT");

                using var indexCommand = connection.CreateCommand();
                indexCommand.CommandText = """
                    CREATE INDEX IF NOT EXISTS "IX_LibraryIngestScanRuns_Status_StartedAtUtc"
                    ON "LibraryIngestScanRuns" ("Status", "StartedAtUtc");
                    """;
                indexCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The unique pair index gives each normalized title at most one alias row per library, and
        /// each row points at one series ID.
        /// </summary>
        private static void CreateLibraryIngestTitleAliasesTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "LibraryIngestTitleAliases" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_LibraryIngestTitleAliases" PRIMARY KEY AUTOINCREMENT,
                        "LibraryId" INTEGER NOT NULL,
                        "NormalizedTitle" TEXT NOT NULL,
                        "RawTitleExample" TEXT NULL,
                        "KavitaSeriesId" INTEGER NOT NULL,
                        "KavitaSeriesName" TEXT NULL,
                        "Source" TEXT NOT NULL,
                        "Confidence" TEXT NULL,
                        "CreatedAtUtc" TEXT NOT NULL,
                        "UpdatedAtUtc" TEXT NULL,
                        "UpdatedByUserId" INTEGER NULL
                    );
                    """;
                command.ExecuteNonQuery();

                AddColumnIfNotExists(connection, "LibraryIngestTitleAliases", "LibraryId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestTitleAliases", "NormalizedTitle", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestTitleAliases", "RawTitleExample", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestTitleAliases", "KavitaSeriesId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestTitleAliases", "KavitaSeriesName", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestTitleAliases", "Source", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestTitleAliases", "Confidence", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestTitleAliases", "CreatedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestTitleAliases", "UpdatedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestTitleAliases", "UpdatedByUserId", "INTEGER");

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE UNIQUE INDEX IF NOT EXISTS "IX_LibraryIngestTitleAliases_LibraryId_NormalizedTitle"
                        ON "LibraryIngestTitleAliases" ("LibraryId", "NormalizedTitle");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryIngestTitleAliases_KavitaSeriesId"
                        ON "LibraryIngestTitleAliases" ("KavitaSeriesId");
                        """;
                    indexCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Items cascade with their folder mapping. The CREATE statement does not contain the six
        /// matching-metadata columns; those are added by the ADD COLUMN steps below, even on a new
        /// table.
        /// </summary>
        private static void CreateLibraryIngestItemsTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "LibraryIngestItems" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_LibraryIngestItems" PRIMARY KEY AUTOINCREMENT,
                        "LibraryIngestFolderMappingId" INTEGER NOT NULL,
                        "RelativePath" TEXT NOT NULL,
                        "FullPath" TEXT NOT NULL,
                        "FileName" TEXT NOT NULL,
                        "FileExtension" TEXT NULL,
                        "FileSizeBytes" INTEGER NULL,
                        "LastModifiedUtc" TEXT NULL,
                        "SourceFingerprint" TEXT NULL,
                        "ParsedTitle" TEXT NULL,
                        "NormalizedParsedTitle" TEXT NULL,
                        "Status" TEXT NOT NULL,
                        "MatchedKavitaSeriesId" INTEGER NULL,
                        "MatchedKavitaSeriesName" TEXT NULL,
                        "MatchMethod" TEXT NULL,
                        "MatchConfidence" TEXT NULL,
                        "RequiresNewSeriesFolder" INTEGER NOT NULL,
                        "DestinationRelativePath" TEXT NULL,
                        "DestinationFullPath" TEXT NULL,
                        "FirstSeenAtUtc" TEXT NOT NULL,
                        "LastSeenAtUtc" TEXT NOT NULL,
                        "LastScannedAtUtc" TEXT NOT NULL,
                        "ImportedAtUtc" TEXT NULL,
                        "FailureMessage" TEXT NULL,
                        CONSTRAINT "FK_LibraryIngestItems_LibraryIngestFolderMappings_LibraryIngestFolderMappingId" FOREIGN KEY ("LibraryIngestFolderMappingId") REFERENCES "LibraryIngestFolderMappings" ("Id") ON DELETE CASCADE
                    );
                    """;
                command.ExecuteNonQuery();

                AddColumnIfNotExists(connection, "LibraryIngestItems", "LibraryIngestFolderMappingId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "RelativePath", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "FullPath", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "FileName", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "FileExtension", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "FileSizeBytes", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "LastModifiedUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "SourceFingerprint", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "ParsedTitle", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "NormalizedParsedTitle", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "Status", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "MatchedKavitaSeriesId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "MatchedKavitaSeriesName", "TEXT");
                // Declared NOT NULL DEFAULT 0 so existing and new rows read as unmatched. The
                // other matching-metadata columns stay nullable.
                AddColumnIfNotExists(connection, "LibraryIngestItems", "HasMangaBakaMatch", "INTEGER NOT NULL DEFAULT 0");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "MangaBakaSeriesId", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "MangaBakaTitle", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "MangaBakaStatus", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "MatchMethod", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "MatchConfidence", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "RequiresNewSeriesFolder", "INTEGER");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "ProposedSeriesName", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "DestinationRelativePath", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "DestinationFullPath", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "FirstSeenAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "LastSeenAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "LastScannedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "MatchedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "ImportedAtUtc", "TEXT");
                AddColumnIfNotExists(connection, "LibraryIngestItems", "FailureMessage", "TEXT");
                // Replaces any NULLs left in this flag column with 0.
                UpdateNullValues(connection, "LibraryIngestItems", "HasMangaBakaMatch", "0");

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE UNIQUE INDEX IF NOT EXISTS "IX_LibraryIngestItems_LibraryIngestFolderMappingId_RelativePath"
                        ON "LibraryIngestItems" ("LibraryIngestFolderMappingId", "RelativePath");
                        """;
                    // One item per relative path within a folder mapping, so a rescan finds the
                    // existing row for a file instead of adding a second one.
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryIngestItems_LibraryIngestFolderMappingId_Status"
                        ON "LibraryIngestItems" ("LibraryIngestFolderMappingId", "Status");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryIngestItems_MatchedKavitaSeriesId"
                        ON "LibraryIngestItems" ("MatchedKavitaSeriesId");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryIngestItems_MangaBakaSeriesId"
                        ON "LibraryIngestItems" ("MangaBakaSeriesId");
                        """;
                    // This index can only be built because the column was added above. Placing it
                    // before the ADD COLUMN would fail on a new table.
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryIngestItems_NormalizedParsedTitle"
                        ON "LibraryIngestItems" ("NormalizedParsedTitle");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_LibraryIngestItems_SourceFingerprint"
                        ON "LibraryIngestItems" ("SourceFingerprint");
                        """;
                    // Non-unique, so several items may share the same SourceFingerprint value.
                    indexCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// No column catch-up, so an existing table is used as it is. Token is unique, so each
        /// token identifies a single summary.
        /// </summary>
        private static void CreateScanSummariesTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "ScanSummaries" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_ScanSummaries" PRIMARY KEY AUTOINCREMENT,
                        "UserId" INTEGER NOT NULL,
                        "Token" TEXT NOT NULL,
                        "Kind" TEXT NOT NULL,
                        "Title" TEXT NOT NULL,
                        "ItemCount" INTEGER NOT NULL,
                        "TotalNewFiles" INTEGER NOT NULL,
                        "GeneratedAtUtc" TEXT NOT NULL
                    );
                    """;
                command.ExecuteNonQuery();

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE UNIQUE INDEX IF NOT EXISTS "IX_ScanSummaries_Token"
                        ON "ScanSummaries" ("Token");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_ScanSummaries_UserId_GeneratedAtUtc"
                        ON "ScanSummaries" ("UserId", "GeneratedAtUtc");
                        """;
                    indexCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Rows cascade with their summary. The second index combines summary and series ID for
        /// lookups within one summary.
        /// </summary>
        private static void CreateScanSummarySeriesItemsTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "ScanSummarySeriesItems" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_ScanSummarySeriesItems" PRIMARY KEY AUTOINCREMENT,
                        "ScanSummaryId" INTEGER NOT NULL,
                        "SeriesId" INTEGER NOT NULL,
                        "LibraryId" INTEGER NOT NULL,
                        "SeriesName" TEXT NOT NULL,
                        "LocalizedName" TEXT NULL,
                        "OriginalName" TEXT NULL,
                        "SortName" TEXT NULL,
                        "LibraryName" TEXT NULL,
                        "Format" INTEGER NOT NULL,
                        "NewFileCount" INTEGER NOT NULL,
                        "VolumeCount" INTEGER NOT NULL,
                        "ChapterCount" INTEGER NOT NULL,
                        "PageCount" INTEGER NOT NULL,
                        "WordCount" INTEGER NOT NULL,
                        "AvgHoursToRead" REAL NOT NULL,
                        "MinHoursToRead" INTEGER NOT NULL,
                        "MaxHoursToRead" INTEGER NOT NULL,
                        "CreatedUtc" TEXT NOT NULL,
                        "LastChapterAddedUtc" TEXT NOT NULL,
                        "LastFolderScannedUtc" TEXT NOT NULL,
                        "LastModifiedUtc" TEXT NOT NULL,
                        "LowestFolderPath" TEXT NULL,
                        "CoverImage" TEXT NULL,
                        "PrimaryColor" TEXT NULL,
                        "SecondaryColor" TEXT NULL,
                        "AniListId" INTEGER NOT NULL,
                        "ComicVineId" TEXT NULL,
                        "HardcoverId" INTEGER NOT NULL,
                        "MalId" INTEGER NOT NULL,
                        "MangaBakaId" INTEGER NOT NULL,
                        "MetronId" INTEGER NOT NULL,
                        CONSTRAINT "FK_ScanSummarySeriesItems_ScanSummaries_ScanSummaryId" FOREIGN KEY ("ScanSummaryId") REFERENCES "ScanSummaries" ("Id") ON DELETE CASCADE
                    );
                    """;
                command.ExecuteNonQuery();

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_ScanSummarySeriesItems_ScanSummaryId"
                        ON "ScanSummarySeriesItems" ("ScanSummaryId");
                        """;
                    indexCommand.ExecuteNonQuery();
                }

                using (var indexCommand = connection.CreateCommand())
                {
                    indexCommand.CommandText = """
                        CREATE INDEX IF NOT EXISTS "IX_ScanSummarySeriesItems_ScanSummaryId_SeriesId"
                        ON "ScanSummarySeriesItems" ("ScanSummaryId", "SeriesId");
                        """;
                    indexCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Only the base columns and no indexes. Nothing else in this file changes the table
        /// afterwards.
        /// </summary>
        private static void CreateEventSubscriptionsTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS "EventSubscriptions" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_EventSubscriptions" PRIMARY KEY AUTOINCREMENT,
                    "UserId" INTEGER NOT NULL,
                    "EventType" TEXT NOT NULL,
                    "IsEnabled" INTEGER NOT NULL,
                    "CreatedAt" TEXT NOT NULL,
                    "UpdatedAt" TEXT NULL
                );
                """;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The CREATE statement holds the base columns; EnsureCurrentSchema adds the rest. The
        /// unique UserId index gives each user a single settings row.
        /// </summary>
        private static void CreateNotificationSettingsTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "NotificationSettings" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_NotificationSettings" PRIMARY KEY AUTOINCREMENT,
                        "UserId" INTEGER NOT NULL,
                        "GlobalWebhookUrl" TEXT NULL,
                        "ServerMessageWebhookUrl" TEXT NULL,
                        "CreatedAt" TEXT NOT NULL,
                        "UpdatedAt" TEXT NULL
                    );
                    """;
                command.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                    CREATE UNIQUE INDEX IF NOT EXISTS "IX_NotificationSettings_UserId"
                    ON "NotificationSettings" ("UserId");
                    """;
                indexCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The base columns only. Webhook, tracking and flag columns are added afterwards in
        /// EnsureCurrentSchema, for new and old tables alike.
        /// </summary>
        private static void CreateSeriesWatchlistsTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS "SeriesWatchlists" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_SeriesWatchlists" PRIMARY KEY AUTOINCREMENT,
                    "UserId" INTEGER NOT NULL,
                    "SeriesId" INTEGER NOT NULL,
                    "SeriesName" TEXT NOT NULL,
                    "IsEnabled" INTEGER NOT NULL,
                    "CreatedAt" TEXT NOT NULL,
                    "UpdatedAt" TEXT NULL
                );
                """;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// PublicProfileSlug is unique. Since a SQLite unique index treats NULLs as distinct, any
        /// number of profiles can have no slug.
        /// </summary>
        private static void CreateUserProfilesTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "UserProfiles" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_UserProfiles" PRIMARY KEY AUTOINCREMENT,
                        "UserId" INTEGER NOT NULL,
                        "PublicProfileName" TEXT NULL,
                        "PublicProfileSlug" TEXT NULL,
                        "HideCompletedSeries" INTEGER NOT NULL DEFAULT 0,
                        "CreatedAt" TEXT NOT NULL,
                        "UpdatedAt" TEXT NULL
                    );
                    """;
                command.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                    CREATE UNIQUE INDEX IF NOT EXISTS "IX_UserProfiles_UserId"
                    ON "UserProfiles" ("UserId");
                    """;
                indexCommand.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                    CREATE UNIQUE INDEX IF NOT EXISTS "IX_UserProfiles_PublicProfileSlug"
                    ON "UserProfiles" ("PublicProfileSlug");
                    """;
                indexCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each bookmark can have one share row. ShareToken is unique but nullable, so shares
        /// without a token do not collide.
        /// </summary>
        private static void CreateBookmarkSharesTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "BookmarkShares" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_BookmarkShares" PRIMARY KEY AUTOINCREMENT,
                        "UserId" INTEGER NOT NULL,
                        "BookmarkId" INTEGER NOT NULL,
                        "ShareToken" TEXT NULL,
                        "CreatedUtc" TEXT NOT NULL,
                        "UpdatedUtc" TEXT NULL,
                        "RevokedUtc" TEXT NULL
                    );
                    """;
                command.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                    CREATE UNIQUE INDEX IF NOT EXISTS "IX_BookmarkShares_BookmarkId"
                    ON "BookmarkShares" ("BookmarkId");
                    """;
                indexCommand.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                    CREATE UNIQUE INDEX IF NOT EXISTS "IX_BookmarkShares_ShareToken"
                    ON "BookmarkShares" ("ShareToken");
                    """;
                indexCommand.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                    CREATE INDEX IF NOT EXISTS "IX_BookmarkShares_UserId"
                    ON "BookmarkShares" ("UserId");
                    """;
                indexCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The unique pair index means a user can hold each achievement key once. The separate
        /// UserId index covers per-user listing.
        /// </summary>
        private static void CreateUserAchievementsTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                 CREATE TABLE IF NOT EXISTS "UserAchievements" (
                     "Id" INTEGER NOT NULL CONSTRAINT "PK_UserAchievements" PRIMARY KEY AUTOINCREMENT,
                     "UserId" INTEGER NOT NULL,
                     "AchievementKey" TEXT NOT NULL,
                     "MetricType" TEXT NOT NULL,
                     "TargetValue" INTEGER NOT NULL,
                     "AchievedValue" INTEGER NOT NULL,
                     "EarnedAt" TEXT NOT NULL
                 );
                 """;
                command.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                 CREATE UNIQUE INDEX IF NOT EXISTS "IX_UserAchievements_UserId_AchievementKey"
                 ON "UserAchievements" ("UserId", "AchievementKey");
                 """;
                indexCommand.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                 CREATE INDEX IF NOT EXISTS "IX_UserAchievements_UserId"
                 ON "UserAchievements" ("UserId");
                 """;
                indexCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One metric state per user and metric type, enforced by the unique index.
        /// </summary>
        private static void CreateUserAchievementMetricStatesTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                 CREATE TABLE IF NOT EXISTS "UserAchievementMetricStates" (
                     "Id" INTEGER NOT NULL CONSTRAINT "PK_UserAchievementMetricStates" PRIMARY KEY AUTOINCREMENT,
                     "UserId" INTEGER NOT NULL,
                     "MetricType" TEXT NOT NULL,
                     "CurrentValue" INTEGER NOT NULL,
                     "UpdatedAt" TEXT NOT NULL,
                     "LastSourceActivityAt" TEXT NULL,
                     "BackfilledAt" TEXT NULL
                 );
                 """;
                command.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                 CREATE UNIQUE INDEX IF NOT EXISTS "IX_UserAchievementMetricStates_UserId_MetricType"
                 ON "UserAchievementMetricStates" ("UserId", "MetricType");
                 """;
                indexCommand.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                 CREATE INDEX IF NOT EXISTS "IX_UserAchievementMetricStates_UserId"
                 ON "UserAchievementMetricStates" ("UserId");
                 """;
                indexCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A single table without indexes. Its existence is also the final check at the end of
        /// EnsureCurrentSchema.
        /// </summary>
        private static void CreateAchievementProcessingCheckpointsTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS "AchievementProcessingCheckpoints" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_AchievementProcessingCheckpoints" PRIMARY KEY AUTOINCREMENT,
                    "LastProcessedLastModifiedUtc" TEXT NULL,
                    "LastProcessedProgressId" INTEGER NULL,
                    "UpdatedAt" TEXT NOT NULL
                );
                """;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// One backfill state per user. The IsBackfilled index supports finding users whose
        /// backfill has not run.
        /// </summary>
        private static void CreateUserAchievementBackfillStatesTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                 CREATE TABLE IF NOT EXISTS "UserAchievementBackfillStates" (
                     "Id" INTEGER NOT NULL CONSTRAINT "PK_UserAchievementBackfillStates" PRIMARY KEY AUTOINCREMENT,
                     "UserId" INTEGER NOT NULL,
                     "IsBackfilled" INTEGER NOT NULL,
                     "BackfilledAt" TEXT NULL,
                     "LastAttemptedAt" TEXT NULL,
                     "LastSourceActivityAt" TEXT NULL
                 );
                 """;
                command.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                 CREATE UNIQUE INDEX IF NOT EXISTS "IX_UserAchievementBackfillStates_UserId"
                 ON "UserAchievementBackfillStates" ("UserId");
                 """;
                indexCommand.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                 CREATE INDEX IF NOT EXISTS "IX_UserAchievementBackfillStates_IsBackfilled"
                 ON "UserAchievementBackfillStates" ("IsBackfilled");
                 """;
                indexCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Server-wide achievements are keyed by AchievementKey alone, so each can be earned once.
        /// </summary>
        private static void CreateServerAchievementsTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                 CREATE TABLE IF NOT EXISTS "ServerAchievements" (
                     "Id" INTEGER NOT NULL CONSTRAINT "PK_ServerAchievements" PRIMARY KEY AUTOINCREMENT,
                     "AchievementKey" TEXT NOT NULL,
                     "MetricType" TEXT NOT NULL,
                     "TargetValue" INTEGER NOT NULL,
                     "AchievedValue" INTEGER NOT NULL,
                     "EarnedAt" TEXT NOT NULL
                 );
                 """;
                command.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                    CREATE UNIQUE INDEX IF NOT EXISTS "IX_ServerAchievements_AchievementKey"
                    ON "ServerAchievements" ("AchievementKey");
                    """;
                indexCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One server-wide metric state per metric type.
        /// </summary>
        private static void CreateServerAchievementMetricStatesTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "ServerAchievementMetricStates" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_ServerAchievementMetricStates" PRIMARY KEY AUTOINCREMENT,
                        "MetricType" TEXT NOT NULL,
                        "CurrentValue" INTEGER NOT NULL,
                        "UpdatedAt" TEXT NOT NULL
                    );
                    """;
                command.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                    CREATE UNIQUE INDEX IF NOT EXISTS "IX_ServerAchievementMetricStates_MetricType"
                    ON "ServerAchievementMetricStates" ("MetricType");
                    """;
                indexCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The unique index allows one epoch per scope and metric type pair.
        /// </summary>
        private static void CreateAchievementMetricEpochsTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "AchievementMetricEpochs" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_AchievementMetricEpochs" PRIMARY KEY AUTOINCREMENT,
                        "Scope" TEXT NOT NULL,
                        "MetricType" TEXT NOT NULL,
                        "StartedAtUtc" TEXT NOT NULL
                    );
                    """;
                command.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                    CREATE UNIQUE INDEX IF NOT EXISTS "IX_AchievementMetricEpochs_Scope_MetricType"
                    ON "AchievementMetricEpochs" ("Scope", "MetricType");
                    """;
                indexCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The unique index on Key is what EnsureDefaultApplicationSettings and
        /// TryReadConfiguredBackupPath rely on, expecting one row per key.
        /// </summary>
        private static void CreateApplicationSettingsTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "ApplicationSettings" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_ApplicationSettings" PRIMARY KEY AUTOINCREMENT,
                        "Key" TEXT NOT NULL,
                        "Value" TEXT NULL,
                        "UpdatedByUserId" INTEGER NULL,
                        "CreatedAt" TEXT NOT NULL,
                        "UpdatedAt" TEXT NULL
                    );
                    """;
                command.ExecuteNonQuery();
            }

            using var indexCommand = connection.CreateCommand();
            indexCommand.CommandText = """
                CREATE UNIQUE INDEX IF NOT EXISTS "IX_ApplicationSettings_Key"
                ON "ApplicationSettings" ("Key");
                """;
            indexCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// One cache row per series ID. The second index combines DatabaseVersion and HasMatch.
        /// </summary>
        private static void CreateSeriesMetadataCachesTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "SeriesMetadataCaches" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_SeriesMetadataCaches" PRIMARY KEY AUTOINCREMENT,
                        "SeriesId" INTEGER NOT NULL,
                        "LibraryId" INTEGER NOT NULL,
                        "LookupSignature" TEXT NOT NULL,
                        "DatabaseVersion" TEXT NOT NULL,
                        "HasMatch" INTEGER NOT NULL,
                        "MangaBakaSeriesId" INTEGER NULL,
                        "Status" TEXT NULL,
                        "MatchMethod" TEXT NULL,
                        "RefreshedAtUtc" TEXT NOT NULL,
                        "MatchedAtUtc" TEXT NULL
                    );
                    """;
                command.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                    CREATE UNIQUE INDEX IF NOT EXISTS "IX_SeriesMetadataCaches_SeriesId"
                    ON "SeriesMetadataCaches" ("SeriesId");
                    """;
                indexCommand.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                    CREATE INDEX IF NOT EXISTS "IX_SeriesMetadataCaches_DatabaseVersion_HasMatch"
                    ON "SeriesMetadataCaches" ("DatabaseVersion", "HasMatch");
                    """;
                indexCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One login access row per user, enforced by the unique UserId index.
        /// </summary>
        private static void CreateUserLoginAccessesTableIfNotExists(System.Data.Common.DbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS "UserLoginAccesses" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_UserLoginAccesses" PRIMARY KEY AUTOINCREMENT,
                        "UserId" INTEGER NOT NULL,
                        "IsLoginEnabled" INTEGER NOT NULL,
                        "UpdatedByUserId" INTEGER NULL,
                        "CreatedAt" TEXT NOT NULL,
                        "UpdatedAt" TEXT NULL
                    );
                    """;
                command.ExecuteNonQuery();
            }

            using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.CommandText = """
                    CREATE UNIQUE INDEX IF NOT EXISTS "IX_UserLoginAccesses_UserId"
                    ON "UserLoginAccesses" ("UserId");
                    """;
                indexCommand.ExecuteNonQuery();
            }
        }

        private static void AddColumnIfNotExists(System.Data.Common.DbConnection connection, string tableName, string columnName, string columnType)
        {
            ValidateIdentifier(tableName);
            ValidateIdentifier(columnName);
            ValidateColumnDefinition(columnType);

            using var pragmaCommand = connection.CreateCommand();
            pragmaCommand.CommandText = $"PRAGMA table_info({tableName})";
            var exists = false;
            using (var reader = pragmaCommand.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Compared without regard to case, matching how SQLite resolves column names.
                    // An existing column "isenabled" therefore satisfies a request for
                    // "IsEnabled".
                    if (string.Equals(reader["name"]?.ToString(), columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }
            }

            if (!exists)
            {
                using var alterCommand = connection.CreateCommand();
                // The validated type or definition text is appended as is, for example INTEGER or
                // "INTEGER NOT NULL DEFAULT 0".
                alterCommand.CommandText = $"ALTER TABLE \"{tableName}\" ADD COLUMN \"{columnName}\" {columnType}";
                alterCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns false for a missing table as well as a missing column. That lets the stamp
        /// probes be called without checking for the table first.
        /// </summary>
        private static bool ColumnExists(System.Data.Common.DbConnection connection, string tableName, string columnName)
        {
            ValidateIdentifier(tableName);
            ValidateIdentifier(columnName);

            using var pragmaCommand = connection.CreateCommand();
            pragmaCommand.CommandText = $"PRAGMA table_info({tableName})";
            using var reader = pragmaCommand.ExecuteReader();
            while (reader.Read())
            {
                if (string.Equals(reader["name"]?.ToString(), columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sets every NULL in the column to the given literal. The literal is placed into the SQL
        /// text exactly as passed, and every call in this file passes "0".
        /// </summary>
        private static void UpdateNullValues(System.Data.Common.DbConnection connection, string tableName, string columnName, string sqlLiteralValue)
        {
            ValidateIdentifier(tableName);
            ValidateIdentifier(columnName);

            using var updateCommand = connection.CreateCommand();
            updateCommand.CommandText = $"UPDATE \"{tableName}\" SET \"{columnName}\" = {sqlLiteralValue} WHERE \"{columnName}\" IS NULL";
            updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Validated like the other identifiers because the name is interpolated. IF EXISTS makes
        /// dropping an absent table a no-op.
        /// </summary>
        private static void DropTableIfExists(System.Data.Common.DbConnection connection, string tableName)
        {
            ValidateIdentifier(tableName);

            using var command = connection.CreateCommand();
            command.CommandText = $"DROP TABLE IF EXISTS \"{tableName}\";";
            command.ExecuteNonQuery();
        }

        // Only check for safe characters allowed in SQLite identifiers
        private static void ValidateIdentifier(string identifier)
        {
            // Validate that identifier contains only alphanumeric characters and underscores
            if (string.IsNullOrEmpty(identifier) || !Regex.IsMatch(identifier, @"^[A-Za-z0-9_]+$"))
            {
                // Any character outside letters, digits and underscore is rejected; for example,
                // "Library Paths" fails because of the space, while "LibraryPathMappings" passes.
                throw new ArgumentException($"Invalid SQL identifier: '{identifier}'");
            }
        }

        /// <summary>
        /// Accepts only letters, digits, underscores, parentheses, commas and spaces. For example,
        /// "INTEGER NOT NULL DEFAULT 0" passes, while a definition with a quoted default such as
        /// DEFAULT 'x' is rejected because of the quotes.
        /// </summary>
        private static void ValidateColumnDefinition(string columnDefinition)
        {
            if (string.IsNullOrWhiteSpace(columnDefinition) || !Regex.IsMatch(columnDefinition, @"^[A-Za-z0-9_(), ]+$"))
            {
                throw new ArgumentException($"Invalid SQL column definition: '{columnDefinition}'");
            }
        }

        /// <summary>
        /// Carries the resolved live database path and the backup file path from
        /// TryCreateMigrationBackup to RestoreBackup.
        /// </summary>
        private sealed record MigrationBackupInfo(string DatabasePath, string BackupPath);
    }
}
