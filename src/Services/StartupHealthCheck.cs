using KavitaDiscordWeb.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services;

public static class StartupHealthCheck
{
    private const string KavitaDatabaseDisplayName = "Kavita database";

    public static async Task RunAsync(WebApplication app)
    {
        // The scope is what lets this static check resolve scoped services such as the database
        // context; disposing it at the end releases them.
        using var scope = app.Services.CreateScope();
        var services = scope.ServiceProvider;
        var loggerFactory = services.GetRequiredService<ILoggerFactory>();
        var logger = loggerFactory.CreateLogger("StartupHealthCheck");
        var health = services.GetRequiredService<SystemHealthService>();

        // The timezone probe is independent of SQLite, so it reports first regardless of
        // whether the Kavita health check below succeeds.
        CheckTimeZoneDatabase(logger);

        // Where both databases live, and whether that is safe for SQLite. Independent of the
        // connection probe below — it reports a finding, not a pass/fail result.
        await CheckDatabaseStorageAsync(services, logger, health);

        var db = services.GetRequiredService<KavitaDbContext>();
        var connection = db.Database.GetDbConnection();
        var resolvedPath = ResolveSqliteDatabasePath(connection.ConnectionString);

        try
        {
            // Opening the connection is the real reachability probe: a wrong path or unreadable
            // file throws here and lands in the catch below, which reports the outage.
            await connection.OpenAsync();
            try
            {
                await using var cmd = connection.CreateCommand();
                cmd.CommandText = "PRAGMA journal_mode;";
                // A null result becomes "unknown", which is not "wal", so the warning below fires
                // rather than the check passing silently.
                var journalMode = (await cmd.ExecuteScalarAsync())?.ToString() ?? "unknown";

                logger.LogInformation(
                    "Kavita database reachable at {DatabasePath}. Journal mode: {JournalMode}.",
                    resolvedPath ?? "(unresolved path)",
                    journalMode);

                // Only a warning: a non-WAL database still counts as healthy, because the service
                // is reported healthy once the connection closes.
                if (!string.Equals(journalMode, "wal", StringComparison.OrdinalIgnoreCase))
                {
                    logger.LogWarning(
                        "Kavita database is NOT in WAL mode (current: {JournalMode}). Concurrent reads may encounter SQLITE_BUSY errors under load.",
                        journalMode);
                }
            }
            finally
            {
                await connection.CloseAsync();
            }

            // Reached only when open, query and close all succeeded; any throw before this skips
            // straight to the Unhealthy report.
            health.ReportHealthy("kavita-database", KavitaDatabaseDisplayName, isCritical: true);
        }
        catch (Exception ex)
        {
            // Distinguish "file missing" from "file present but unreadable" — both are
            // configuration problems, but the fix is different, so say which one it is.
            var missing = resolvedPath != null && !File.Exists(resolvedPath);
            // The test runs after the failure, so a file created between the open and this check
            // reads as "could not be opened". An unresolved path also lands in that branch.
            var summary = missing
                ? "The Kavita database file was not found."
                : "The Kavita database could not be opened.";
            var cwd = Directory.GetCurrentDirectory();
            var detail = $"Expected path: {resolvedPath ?? "(could not resolve)"}\n"
                         + $"Working directory: {cwd}\n"
                         + ex.Message;
            // Marked critical, so this one failure is what drives the app into maintenance mode
            // rather than being one finding among many.
            health.Report("kavita-database", KavitaDatabaseDisplayName,
                SystemHealthService.HealthState.Unhealthy, isCritical: true, summary, detail);

            // A wrong DB path must not leave the app looking like a sign-in outage. The
            // operator is more likely to have mistyped/omitted --kavita-db than to have
            // Kavita actually down, so this is treated as a maintenance condition.
            logger.LogCritical(ex,
                "Startup self-check failed: {Summary} Expected path: {DatabasePath}. Working directory: {WorkingDirectory}. Entering maintenance mode (error code {ErrorCode}); set the path with the --kavita-db flag, the KAVITA_DB environment variable, or the web UI.",
                summary, resolvedPath ?? "(unresolved)", cwd, "DEADBEEF");

            // The chat alert is sent last, after the health state and log entry are recorded, so a
            // throw from the notifier cannot hide the failure from either.
            var notifier = services.GetRequiredService<ServerStatusNotifier>();
            var fields = new List<DiscordWebhookService.ServerMessageField>
            {
                new("Error Code", "DEADBEEF", Inline: true),
                new("Expected DB Path", resolvedPath ?? "(could not resolve)", Inline: false),
                new("Working Directory", cwd, Inline: false)
            };
            // The same summary text goes to the log, the health report and the chat message, so
            // all three describe the failure the same way.
            var description = $"{summary} The web UI started in **maintenance mode** — sign-in and most features are offline until this is fixed. Point the app at your Kavita database by launching with `--kavita-db <path>` (or setting the `KAVITA_DB` environment variable), then restart. In a container, make sure the database is mounted to that path.";
            await notifier.NotifyAsync(
                "⚠\uFE0F Maintenance Mode (Guru Meditation #DEADBEEF)", description,
                isError: true, fields: fields);
        }
    }

    // Where each database actually lives, and what kind of filesystem that is. Both files are
    // SQLite in WAL mode, which relies on file locking and shared-memory mapping that network and
    // FUSE filesystems do not implement reliably — and silent corruption is not detectable from
    // the connection. This reports a real, actionable finding rather than discarding it.
    private static async Task CheckDatabaseStorageAsync(
        IServiceProvider services, ILogger logger, SystemHealthService health)
    {
        try
        {
            var diagnostics = services.GetRequiredService<SqliteDatabaseDiagnostics>();
            var targets = await diagnostics.GetTargetsAsync();

            var unsafeDatabases = new List<(SqliteDatabaseDiagnostics.DatabaseTarget Target, StorageMediumDetector.StorageMedium Medium)>();

            // Targets whose path could not be resolved are skipped rather than classified, so they
            // never count toward the Degraded finding.
            foreach (var target in targets.Where(target => target.Path != null))
            {
                var medium = StorageMediumDetector.Detect(target.Path!);

                // Both unsafe and ephemeral storage are collected here. Unknown placement is
                // neither, so an undeterminable filesystem never produces a warning.
                if (medium.IsUnsafeForSqlite || medium.IsEphemeral)
                {
                    unsafeDatabases.Add((target, medium));
                }

                logger.LogInformation(
                    "{DisplayName} is on {FilesystemType} ({Placement}) at {MountPoint}: {DatabasePath}",
                    target.DisplayName,
                    medium.FilesystemType ?? "an unknown filesystem",
                    medium.Placement,
                    medium.MountPoint ?? "(unknown mount)",
                    target.Path);
            }

            // Reports Healthy explicitly, so a finding from an earlier run does not linger once
            // the storage is fixed.
            if (unsafeDatabases.Count == 0)
            {
                health.ReportHealthy("database-storage", "Database storage", isCritical: false);
                return;
            }

            // Warn in the log first so the problem is visible even when nobody is looking at /health.
            foreach (var (target, medium) in unsafeDatabases)
            {
                logger.LogWarning(
                    "{DisplayName} ({DatabasePath}) is on {FilesystemType}. {Risk}",
                    target.DisplayName, target.Path, medium.FilesystemType, medium.DescribeRisk());
            }

            // Only network and FUSE placements are named in the summary. When every finding is
            // ephemeral, the generic survive-a-restart wording is used instead.
            var unstable = unsafeDatabases
                .Where(entry => entry.Medium.IsUnsafeForSqlite)
                .Select(entry => entry.Target.DisplayName)
                .ToList();

            // Kept non-critical: storage problems degrade the status but never trigger maintenance
            // mode the way a missing database does.
            health.Report(
                "database-storage",
                "Database storage",
                SystemHealthService.HealthState.Degraded,
                isCritical: false,
                summary: unstable.Count > 0
                    ? $"{string.Join(", ", unstable)} on storage SQLite cannot be trusted on."
                    : "A database is on storage that will not survive a restart.",
                detail: string.Join(
                    "\n",
                    unsafeDatabases.Select(entry => $"{entry.Target.DisplayName}: {entry.Medium.DescribeRisk()}")));
        }
        catch (Exception ex)
        {
            // Diagnostics are best-effort — a storage probe problem must never take the app down.
            logger.LogWarning(ex, "Could not determine what filesystem the databases are on.");
        }
    }

    // The bundled NodaTime TZDB is the source of truth for per-user local time. If
    // it fails to load (or reports a suspiciously small zone set), local-time
    // features degrade, so this says so.
    private static void CheckTimeZoneDatabase(ILogger logger)
    {
        try
        {
            var count = UserTimeZone.AllZoneIds.Count;
            // One zone or fewer, or a missing common zone, means the bundled database did not
            // really load even though no exception was thrown.
            if (count <= 1 || !UserTimeZone.IsKnown("America/New_York"))
            {
                logger.LogWarning(
                    "Bundled time zone database looks unavailable (only {ZoneCount} zone(s) loaded). Per-user local time will fall back to UTC. This is unexpected — verify the NodaTime package shipped with the app.",
                    count);
            }
            else
            {
                logger.LogInformation("Bundled time zone database loaded ({ZoneCount} zones).", count);
            }
        }
        catch (Exception ex)
        {
            // Diagnostics must never take the app down.
            logger.LogWarning(ex, "Could not probe the bundled time zone database; local-time features may be degraded.");
        }
    }

    private static string? ResolveSqliteDatabasePath(string connectionString)
    {
        try
        {
            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connectionString);
            var dataSource = builder.DataSource;

            // An empty or in-memory data source has no file to check, so null makes callers print
            // the "unresolved" placeholder instead of a bogus path.
            if (string.IsNullOrWhiteSpace(dataSource) || string.Equals(dataSource, ":memory:", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A "file:" URI carries its real path; a plain path is resolved against the
            // working directory. Handle both.
            if (Uri.TryCreate(dataSource, UriKind.Absolute, out var uri) && uri.IsFile)
            {
                return uri.LocalPath;
            }

            // Relative paths are resolved against the current directory, matching how the path is
            // reported as "Working directory" on failure.
            return Path.GetFullPath(dataSource, Directory.GetCurrentDirectory());
        }
        catch
        {
            // A malformed connection string must not throw before the try block in RunAsync, so
            // any parse error just yields null.
            return null;
        }
    }
}
