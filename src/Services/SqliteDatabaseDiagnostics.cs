using System.Diagnostics;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Finds out whether the app's SQLite databases are actually intact. It covers the
/// application's database, the <b>Kavita series database</b> and the
/// <b>MangaBaka / comics.org / ComicVine dumps</b>.
///
/// Probing is deliberately <b>read-only and on its own short-lived connection</b>. The
/// probe does not run through <c>AppDbContext</c> or a Kavita context, so it never enlists
/// a database in a change tracker.
///
/// A quick probe reads only the header and the schema. A deep probe also runs
/// <c>quick_check(1)</c>. On a very large dump that can take far longer than any sensible
/// request timeout, so a deep probe is bounded. It reports
/// <see cref="ProbeState.Inconclusive"/> when the budget expires, rather than hanging on the
/// spinner forever and being treated as a fault.
/// </summary>
public sealed class SqliteDatabaseDiagnostics
{
    /// <summary>SQLITE_CORRUPT — the database disk image is malformed.</summary>
    private const int SqliteCorrupt = 11;

    /// <summary>SQLITE_NOTADB — the file is not a database at all.</summary>
    private const int SqliteNotADatabase = 26;

    /// <summary>SQLITE_INTERRUPT — our own cancellation was observed mid-step.</summary>
    private const int SqliteInterrupt = 9;

    public const string AppDatabaseKey      = "application-database";
    public const string KavitaDatabaseKey   = "kavita-database";
    public const string MangaBakaDatabaseKey = "mangabaka-database";
    public const string ComicsOrgDatabaseKey = "comicsorg-database";
    public const string CvDumpDatabaseKey    = "cvdump-database";

    /// <summary>
    /// How long a deep probe is allowed to run before it is abandoned as
    /// <see cref="ProbeState.Inconclusive"/>. Bounded so an admin page load can't be wedged
    /// behind a multi-gigabyte scan that is merely slow, not broken.
    /// </summary>
    public static readonly TimeSpan DefaultDeepCheckBudget = TimeSpan.FromSeconds(30);

    private readonly AppDbContext _appContext;
    private readonly KavitaDbContext _kavitaContext;
    private readonly ILogger<SqliteDatabaseDiagnostics> _logger;

    public SqliteDatabaseDiagnostics(
        AppDbContext appContext,
        KavitaDbContext kavitaContext,
        ILogger<SqliteDatabaseDiagnostics> logger)
    {
        _appContext = appContext;
        _kavitaContext = kavitaContext;
        _logger = logger;
    }

    /// <summary>
    /// Whether an exception indicates on-disk corruption, walking the full inner chain.
    /// Suitable for classifying failures that have already been wrapped by EF or a
    /// background-service catch block.
    /// </summary>
    public static bool LooksLikeCorruption(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // Both checks walk the full chain of inner exceptions, so a corrupt or not-a-database
            // code wrapped by EF or by a service catch block is still found. Any other SQLite
            // code, including SQLITE_INTERRUPT, returns false.
            if (current is SqliteException { SqliteErrorCode: SqliteCorrupt or SqliteNotADatabase })
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether free-text — e.g. a message already logged by a Background Services caller in a
    /// pattern that can't be recovered as a structured <see cref="SqliteException"/> — names a
    /// corruption error.
    /// </summary>
    public static bool MentionsCorruption(string? message)
        => !string.IsNullOrWhiteSpace(message)
           && (message.Contains("database disk image is malformed", StringComparison.OrdinalIgnoreCase)
               || message.Contains("file is not a database", StringComparison.OrdinalIgnoreCase)
               || message.Contains("SQLite Error 11", StringComparison.OrdinalIgnoreCase)
               || message.Contains("SQLite Error 26", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Paths of every SQLite file this product writes or reads.
    /// </summary>
    public async Task<IReadOnlyList<DatabaseTarget>> GetTargetsAsync(CancellationToken cancellationToken = default)
    {
        // ToDictionaryAsync throws on a duplicate key, so each of these setting keys must appear
        // at most once.
        var settings = await _appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting =>
                setting.Key == "mangabaka_series_database_path"
                || setting.Key == "comicsorg_series_database_path"
                || setting.Key == "cvdump_database_path")
            .ToDictionaryAsync(setting => setting.Key, setting => setting.Value, cancellationToken);

        return
        [
            // Read-write: ingest tracking, watchlist, settings.
            new DatabaseTarget(
                AppDatabaseKey,
                "Application database",
                ResolveDataSource(TryGetConnectionString(_appContext)),
                "Read-write — every ingest run, watchlist, and setting"),

            new DatabaseTarget(
                KavitaDatabaseKey,
                "Kavita database",
                ResolveDataSource(TryGetConnectionString(_kavitaContext)),
                "Read-only — libraries, series, users"),

            new DatabaseTarget(
                MangaBakaDatabaseKey,
                "MangaBaka dump",
                NullIfBlank(settings.GetValueOrDefault("mangabaka_series_database_path")),
                "Read-mostly — series matching (indexes are written once after download)"),

            new DatabaseTarget(
                ComicsOrgDatabaseKey,
                "Comics.org dump",
                NullIfBlank(settings.GetValueOrDefault("comicsorg_series_database_path")),
                "Read-mostly — comic metadata matching"),

            new DatabaseTarget(
                CvDumpDatabaseKey,
                "ComicVine dump",
                NullIfBlank(settings.GetValueOrDefault("cvdump_database_path")),
                "Read-only — comic metadata matching")
        ];
    }

    /// <summary>
    /// Probes every configured database. <paramref name="deep"/> requests a
    /// <c>quick_check</c> in addition to the always-performed header + schema read. It is
    /// still bounded by <paramref name="budgetPerDatabase"/> and still uses a read-only,
    /// non-pooled connection of its own.
    /// </summary>
    public async Task<IReadOnlyList<ProbeResult>> ProbeAllAsync(
        bool deep,
        TimeSpan? budgetPerDatabase = null,
        CancellationToken cancellationToken = default)
    {
        var targets = await GetTargetsAsync(cancellationToken);
        var results = new List<ProbeResult>(targets.Count);

        foreach (var target in targets)
        {
            // The probes run one after another, so the total time can reach the number of targets
            // times the budget. With five targets and the 30 s default, a deep run can take up to
            // 150 s.
            results.Add(await ProbeAsync(
                target,
                deep,
                budgetPerDatabase ?? DefaultDeepCheckBudget,
                _logger,
                cancellationToken));
        }

        return results;
    }

    /// <summary>Probes one configured database (the public, logger-bearing entry point).</summary>
    public Task<ProbeResult> ProbeOneAsync(DatabaseTarget target, bool deep, TimeSpan budget, CancellationToken cancellationToken = default)
        => ProbeAsync(target, deep, budget, _logger, cancellationToken);

    /// <summary>
    /// Probes a single database file on its own read-only, non-pooled connection.
    /// </summary>
    public static async Task<ProbeResult> ProbeAsync(
        DatabaseTarget target,
        bool deep,
        TimeSpan budget,
        ILogger? logger = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();

        // A blank path returns before storage detection, so NotConfigured always carries
        // UnknownStorage and never has an IsRisky warning.
        if (string.IsNullOrWhiteSpace(target.Path))
        {
            return Result(target, ProbeState.NotConfigured, "No database path is configured.", null, null, null, stopwatch, UnknownStorage);
        }

        // The drive is evidence about *cause*, not health, so it is collected first and
        // attached to whatever the engine then says.
        var storage = StorageMediumDetector.Detect(target.Path);

        // A path that exists but points to a directory also fails this test and is reported as
        // Missing.
        if (!File.Exists(target.Path))
        {
            return Result(target, ProbeState.Missing, "The database file does not exist at this path.", null, null, null, stopwatch, storage);
        }

        // The sizes are read before the connection opens, so every later result, including a
        // failed or timed-out one, can report them. Each stays null if the file is absent or the
        // lookup throws.
        var fileSize = TryGetFileSize(target.Path);
        // SQLite keeps WAL data in a sibling file named after the database with "-wal" appended. A
        // missing WAL file gives null, not zero.
        var walSize = TryGetFileSize(target.Path + "-wal");
        string? journalMode = null;

        // A dedicated CancellationTokenSource that bounds the whole probe *and* honours the
        // caller's token — so an abandoned page request stops the scan, and a genuinely slow
        // scan stops at the budget instead of holding a threadpool thread hostage.
        using var budgetSource = new CancellationTokenSource(budget);
        // Either source cancels the linked token. Only budgetSource tells whether the budget was
        // the cause, which the first catch clause relies on.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, budgetSource.Token);

        try
        {
            await using var connection = OpenReadOnly(target.Path);
            await connection.OpenAsync(linked.Token);

            // This read also opens the file, so a non-database can already fail here with
            // SQLITE_NOTADB. journalMode stays null in the result when the probe fails before this
            // point.
            journalMode = (await ExecuteScalarAsync(connection, "PRAGMA journal_mode;", linked.Token))?.ToString();

            // Touches the schema pages, so a file that's truncated, zeroed or not a database
            // at all fails here.
            await ExecuteScalarAsync(connection, "SELECT count(*) FROM sqlite_master;", linked.Token);

            if (!deep)
            {
                return Result(target, ProbeState.Ok, "Header and schema read cleanly (quick probe).", fileSize, walSize, journalMode, stopwatch, storage);
            }

            // quick_check(1) reports at most one problem row, so a damaged file yields its first
            // error message and not a full listing. Anything other than "ok", null included, is
            // classed as Corrupt.
            var integrity = (await ExecuteScalarAsync(connection, "PRAGMA quick_check(1);", linked.Token))?.ToString();

            return string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase)
                ? Result(target, ProbeState.Ok, "Integrity check passed.", fileSize, walSize, journalMode, stopwatch, storage)
                : Result(target, ProbeState.Corrupt, integrity ?? "Integrity check failed.", fileSize, walSize, journalMode, stopwatch, storage);
        }
        catch (Exception ex) when (budgetSource.IsCancellationRequested && (ex is OperationCanceledException || IsInterrupt(ex)))
        {
            // The scan was still reading when the budget expired. That says nothing about
            // the file.
            return Result(target, ProbeState.Inconclusive,
                $"The integrity check did not finish within {budget.TotalSeconds:0}s. This is normal for very large dumps and does not indicate damage.",
                fileSize, walSize, journalMode, stopwatch, storage);
        }
        catch (SqliteException sqliteEx) when (sqliteEx.SqliteErrorCode is SqliteCorrupt or SqliteNotADatabase)
        {
            return Result(target, ProbeState.Corrupt, sqliteEx.Message, fileSize, walSize, journalMode, stopwatch, storage);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Locks, permissions and the like: the file could not be read, but that is not
            // corruption.
            logger?.LogWarning(ex, "SQLite probe of {DisplayName} at {DatabasePath} failed.", target.DisplayName, target.Path);

            return Result(target, ProbeState.Unreadable, ex.Message, fileSize, walSize, journalMode, stopwatch, storage);
        }
    }

    /// <summary>
    /// A plain-English summary of probe results for the audit trail. It also surfaces the
    /// drive risk of every database that lives on risky storage.
    /// </summary>
    public static string SummarizeForAdmin(IReadOnlyList<ProbeResult> results)
    {
        var lines = new List<string>();
        var problems = results.Where(result => result.IsProblem).ToList();

        // When any problem exists, Inconclusive results are left out of the summary line, because
        // IsProblem never includes Inconclusive.
        if (problems.Count > 0)
        {
            lines.Add(string.Join("; ", problems.Select(result =>
                $"{result.DisplayName} ({result.Path}): {Describe(result.State)} — {result.Message?.Trim()}")));
        }
        else
        {
            var deepTimedOut = results.Where(result => result.State == ProbeState.Inconclusive).ToList();
            lines.Add(deepTimedOut.Count > 0
                ? "No damaged database was identified, but the check timed out on: "
                  + string.Join(", ", deepTimedOut.Select(result => result.DisplayName))
                  + ". Re-run the integrity check from Server → About."
                : "All configured databases passed an integrity check just now.");
        }

        // Risk lines are appended for every risky result whatever its state, so a healthy database
        // on unsafe storage is still flagged.
        foreach (var result in results.Where(result => result.IsRisky))
        {
            lines.Add($"{result.DisplayName}: {result.Storage.DescribeRisk()}");
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static string Describe(ProbeState state) => state switch
    {
        ProbeState.Corrupt => "CORRUPT",
        ProbeState.Missing => "file missing",
        ProbeState.Unreadable => "unreadable",
        _ => state.ToString()
    };

    private static bool IsInterrupt(Exception ex) => ex is SqliteException { SqliteErrorCode: SqliteInterrupt };

    private static async Task<object?> ExecuteScalarAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        return await command.ExecuteScalarAsync(cancellationToken);
    }

    /// <summary>
    /// A read-only, non-pooled connection to the file. Opened directly on the path so the
    /// application connection string can never be mutated into writability by accident.
    /// <c>Pooling=false</c> matters: a pooled connection would stay resident and keep the
    /// file open after the probe.
    /// </summary>
    private static SqliteConnection OpenReadOnly(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            Cache = SqliteCacheMode.Private,
            DefaultTimeout = 30
        };

        return new SqliteConnection(builder.ToString());
    }

    private static ProbeResult Result(
        DatabaseTarget target,
        ProbeState state,
        string? message,
        long? fileSize,
        long? walSize,
        string? journalMode,
        Stopwatch stopwatch,
        StorageMediumDetector.StorageMedium storage)
        => new(
            target.Key,
            target.DisplayName,
            target.Path,
            target.Role,
            state,
            message,
            fileSize,
            walSize,
            journalMode,
            stopwatch.Elapsed,
            storage);

    private static long? TryGetFileSize(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? TryGetConnectionString(DbContext context)
    {
        try
        {
            return context.Database.GetConnectionString();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The filesystem path a context's connection string actually points at, fully expanded
    /// and absolutised.
    /// </summary>
    private static string? ResolveDataSource(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }

        try
        {
            var dataSource = new SqliteConnectionStringBuilder(connectionString).DataSource;
            // An in-memory or blank data source has no file to probe, so it is treated the same as
            // an unconfigured path.
            if (string.IsNullOrWhiteSpace(dataSource)
                || string.Equals(dataSource, ":memory:", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A relative path is resolved against the process's current directory and not the
            // connection's. For example, "data/app.db" run from "/srv" becomes "/srv/data/app.db".
            var expanded = Environment.ExpandEnvironmentVariables(dataSource);
            return Path.IsPathRooted(expanded) ? expanded : Path.GetFullPath(expanded);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The value is trimmed so that stray whitespace in a stored setting does not make File.Exists
    /// fail.
    /// </summary>
    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static readonly StorageMediumDetector.StorageMedium UnknownStorage =
        new(StorageMediumDetector.Placement.Unknown, null, null, null, null);

    /// <summary>One SQLite file this product reads or writes.</summary>
    public sealed record DatabaseTarget(string Key, string DisplayName, string? Path, string Role);

    /// <summary>The verdict on one database file.</summary>
    public sealed record ProbeResult(
        string Key,
        string DisplayName,
        string? Path,
        string Role,
        ProbeState State,
        string? Message,
        long? FileSizeBytes,
        long? WalSizeBytes,
        string? JournalMode,
        TimeSpan Duration,
        StorageMediumDetector.StorageMedium Storage)
    {
        /// <summary>
        /// Inconclusive and NotConfigured are deliberately not problems, so neither one triggers
        /// the problem summary.
        /// </summary>
        public bool IsProblem => State is ProbeState.Corrupt or ProbeState.Missing or ProbeState.Unreadable;

        /// <summary>
        /// Whether the file lives somewhere unsafe for SQLite or on ephemeral storage.
        /// </summary>
        public bool IsRisky => Storage.IsUnsafeForSqlite || Storage.IsEphemeral;
    }

    public enum ProbeState
    {
        /// <summary>Read cleanly; integrity verified when a deep check was requested.</summary>
        Ok,

        /// <summary>The engine reported a corrupt image / not a database.</summary>
        Corrupt,

        /// <summary>The configured path does not exist.</summary>
        Missing,

        /// <summary>No path is configured for this database.</summary>
        NotConfigured,

        /// <summary>Could not be read for a non-corruption reason (lock, permissions, …).</summary>
        Unreadable,

        /// <summary>The deep check did not finish in its budget — not evidence of damage.</summary>
        Inconclusive
    }
}
