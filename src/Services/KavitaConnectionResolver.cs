using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Resolves which SQLite file to open as Kavita's database.
/// Precedence is launch override (<c>--kavita-db</c> / <c>KAVITA_DB</c>) &gt; DB-backed
/// application setting &gt; <c>appsettings.json</c> &gt; built-in default.
/// </summary>
public static class KavitaConnectionResolver
{
    /// <summary>
    /// The default and every connection string built from a path open Kavita's file read-only with
    /// a shared cache.
    /// </summary>
    public const string DefaultConnectionString = "Data Source=kavita.db;Mode=ReadOnly;Cache=Shared";
    public const string CommandLineSwitch = "--kavita-db";
    public const string ConfigKey = "KavitaDb";
    public const string EnvironmentVariableName = "KAVITA_DB";

    public static string BuildConnectionStringFromPath(string path) =>
        new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Cache = SqliteCacheMode.Shared }.ToString();

    public static Resolution Resolve(IConfiguration configuration, string? appConnectionString)
    {
        // `??` alone isn't enough here: treat whitespace-only values as unset rather than as
        // an explicit (broken) path.
        var launchOverride = configuration[ConfigKey];
        // The configuration key is checked before the environment variable, so it wins when both
        // are set.
        if (string.IsNullOrWhiteSpace(launchOverride))
        {
            launchOverride = Environment.GetEnvironmentVariable(EnvironmentVariableName);
        }

        if (!string.IsNullOrWhiteSpace(launchOverride))
        {
            var resolved = launchOverride.Trim();
            // Only a launch override is handed on for persisting, because the other sources are
            // already stored in settings or config.
            return new Resolution(BuildConnectionStringFromPath(resolved), resolved, "command-line/environment override", PathToPersist: resolved);
        }

        var storedPath = TryReadStoredPath(appConnectionString);
        if (!string.IsNullOrWhiteSpace(storedPath))
        {
            return new Resolution(BuildConnectionStringFromPath(storedPath), storedPath, "stored application setting", PathToPersist: null);
        }

        var fromConfig = configuration.GetConnectionString("KavitaConnection");
        if (!string.IsNullOrWhiteSpace(fromConfig))
        {
            // The configured string is used verbatim, so its mode and cache come from whatever it
            // specifies. Its data source is extracted separately into ResolvedPath, which is null
            // if the string can't be parsed.
            return new Resolution(fromConfig, ExtractDataSource(fromConfig), "appsettings.json", PathToPersist: null);
        }

        // Here ResolvedPath is "kavita.db", a relative path.
        return new Resolution(DefaultConnectionString, ExtractDataSource(DefaultConnectionString), "built-in default", PathToPersist: null);
    }

    /// <summary>
    /// When the effective resolution came from a launch override, mirror the path into
    /// <c>ApplicationSettings</c> so the app's own UI reflects where Kavita's DB is. Matching
    /// logic stays pathless either way; this is for consistency, not a requirement.
    /// </summary>
    public static async Task PersistResolvedPathIfNeededAsync(Resolution resolution, AppDbContext appContext, ILogger logger, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(resolution.PathToPersist))
        {
            return;
        }

        var existing = await appContext.ApplicationSettings
            .FirstOrDefaultAsync(setting => setting.Key == "kavita_database_path", cancellationToken);

        // The write is skipped when the stored value already matches. The comparison is ordinal,
        // so a path that differs only in case is rewritten.
        if (existing is not null && string.Equals(existing.Value, resolution.PathToPersist, StringComparison.Ordinal))
        {
            return;
        }

        if (existing is null)
        {
            appContext.ApplicationSettings.Add(new ApplicationSetting
            {
                Key = "kavita_database_path",
                Value = resolution.PathToPersist,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            });
        }
        else
        {
            existing.Value = resolution.PathToPersist;
            existing.UpdatedAt = DateTime.UtcNow;
        }

        await appContext.SaveChangesAsync(cancellationToken);
        logger.LogInformation("Persisted Kavita database path from launch override into application settings: {Path}", resolution.PathToPersist);
    }

    /// <summary>
    /// Confirms a candidate Kavita database path points at something that looks like an actual
    /// Kavita database (same check used by both the one-time setup page and the settings-page
    /// override adoption). Returns false with a user-facing <paramref name="error"/> message if
    /// not.
    /// </summary>
    public static bool ValidateKavitaDatabase(string? path, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "Enter the path to the Kavita database file.";
            return false;
        }

        var trimmed = path.Trim();
        if (!File.Exists(trimmed))
        {
            error = $"No file exists at \"{trimmed}\" on this server. If you run in a container, make sure the Kavita database is mounted to this path.";
            return false;
        }

        try
        {
            // The file is opened read-only, so validation never creates or alters it. A file that
            // isn't SQLite fails on open or on the query and ends up in the catch below.
            using var connection = new SqliteConnection(BuildConnectionStringFromPath(trimmed));
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('Series', 'AspNetUsers');";
            var found = Convert.ToInt64(command.ExecuteScalar());
            // Both table names must be present; either one alone counts as not a Kavita database.
            if (found < 2)
            {
                error = "That file is a SQLite database, but it doesn't look like a Kavita database (its Series/AspNetUsers tables are missing).";
                return false;
            }
        }
        catch (Exception ex)
        {
            error = $"Could not open that file as a Kavita database: {ex.Message}";
            return false;
        }

        return true;
    }

    private static string? TryReadStoredPath(string? appConnectionString)
    {
        try
        {
            using var connection = new SqliteConnection(appConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Value FROM ApplicationSettings WHERE Key = $key LIMIT 1;";
            command.Parameters.AddWithValue("$key", "kavita_database_path");
            var value = command.ExecuteScalar() as string;
            // A stored value is trimmed, and a blank one is reported as null so resolution falls
            // through to the next source.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch
        {
            // Table missing / schema not ready yet (e.g. very first run before migrations) --
            // treat as "no stored value" rather than failing service-scope construction.
            return null;
        }
    }

    private static string? ExtractDataSource(string connectionString)
    {
        try
        {
            return new SqliteConnectionStringBuilder(connectionString).DataSource;
        }
        catch
        {
            return null;
        }
    }

    public sealed record Resolution(string ConnectionString, string? ResolvedPath, string Source, string? PathToPersist);
}
