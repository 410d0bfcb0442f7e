using Serilog.Events;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Resolves the effective minimum application log level. The
/// <c>MARGINALIA_LOG_LEVEL</c> environment variable wins over settings so
/// operators can enforce a level that the admin UI respects.
/// </summary>
public static class LogLevelSettings
{
    public const string EnvironmentVariableName = "MARGINALIA_LOG_LEVEL";
    public const LogEventLevel DefaultLevel = LogEventLevel.Information;
    public const string SqlSourceContext = "Microsoft.EntityFrameworkCore.Database.Command";
    public const LogEventLevel SqlDisabledLevel = LogEventLevel.Warning;
    public const LogEventLevel SqlEnabledLevel = LogEventLevel.Debug;

    public static LogEventLevel Resolve(string? rawValue)
    {
        return TryParse(rawValue, out var level) ? level : DefaultLevel;
    }

    public sealed record LogLevelOption(
        LogEventLevel Level,
        string Label,
        string Description
    )
    {
        public string StorageValue => ToStorageValue(Level);
    }

    /// <summary>
    /// Levels shown in the admin UI, in the order an operator thinks about
    /// verbosity (quietest first). Trace/Verbose alias the same enum member,
    /// so it is listed once.
    /// </summary>
    public static IReadOnlyList<LogLevelOption> SelectableLevels { get; } =
        [
            new LogLevelOption(
                LogEventLevel.Warning,
                "Warning",
                "Problems only — warnings, errors, and startup failures."
            ),
            new LogLevelOption(
                LogEventLevel.Information,
                "Information",
                "Default. Lifecycle events, background jobs, and everything above."
            ),
            new LogLevelOption(
                LogEventLevel.Debug,
                "Debug",
                "Adds the app's own step-by-step detail. Useful when chasing a bug."
            ),
            new LogLevelOption(
                LogEventLevel.Verbose,
                "Verbose",
                "Very noisy — every internal step. Expect large log files."
            ),
        ];

    public static bool TryParse(string? rawValue, out LogEventLevel level)
    {
        level = DefaultLevel;
        if (string.IsNullOrWhiteSpace(rawValue))
            return false;

        var trimmed = rawValue.Trim();
        // Unknown words make TryParse fail, so Resolve uses Information and Create treats the
        // environment value as absent.
        var parsed = trimmed.ToLowerInvariant() switch
        {
            "verbose" or "trace" => (LogEventLevel?)LogEventLevel.Verbose,
            "debug" => LogEventLevel.Debug,
            "information" or "info" => LogEventLevel.Information,
            "warning" or "warn" => LogEventLevel.Warning,
            "error" or "fatal" or "none" or "critical" => LogEventLevel.Warning,
            _ => null,
        };

        if (parsed is null)
            return false;

        level = parsed.Value;
        return true;
    }

    /// <summary>
    /// Stored as the enum name, e.g. "Debug", which TryParse reads back case-insensitively.
    /// </summary>
    public static string ToStorageValue(LogEventLevel level) => level.ToString();

    public static LogEventLevel ResolveSqlLevel(bool sqlLoggingEnabled)
    {
        return sqlLoggingEnabled ? SqlEnabledLevel : SqlDisabledLevel;
    }

    /// <summary>
    /// Parses the stored <c>log_sql_statements_enabled</c> value, falling back to the legacy
    /// <c>LogLevel:Microsoft.EntityFrameworkCore.Database.Command</c> config
    /// key (Verbose/Debug = on, anything else = off).
    /// </summary>
    public static bool ResolveSqlLoggingEnabled(string? rawValue, string? configuredOverrideLevel = null)
    {
        // A stored true/false always takes priority; the config key is consulted only when the
        // stored value is missing or not a boolean.
        if (bool.TryParse(rawValue, out var enabled))
            return enabled;

        // Serilog orders Verbose below Debug, so "<= Debug" means Verbose or Debug turns SQL
        // logging on.
        var enabledFromConfig = TryParse(configuredOverrideLevel, out var configuredLevel)
            && configuredLevel <= LogEventLevel.Debug;
        return enabledFromConfig;
    }
}
