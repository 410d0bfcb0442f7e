using Serilog.Core;
using Serilog.Events;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Live Serilog switches for the running host. The app switch controls
/// application logs; the SQL switch silences EF Core command logging unless
/// enabled, so SQL verbosity never leaks into the admin level selector.
/// </summary>
public sealed class LogLevelSwitches
{
    private LogLevelSwitches(
        LogEventLevel appLevel,
        bool sqlLoggingEnabled,
        LogEventLevel? environmentOverride
    )
    {
        App = new LoggingLevelSwitch(appLevel);
        Sql = new LoggingLevelSwitch(LogLevelSettings.ResolveSqlLevel(sqlLoggingEnabled));
        SqlLoggingEnabled = sqlLoggingEnabled;
        EnvironmentOverride = environmentOverride;
    }

    public LoggingLevelSwitch App { get; }
    public LoggingLevelSwitch Sql { get; }
    public LogEventLevel? EnvironmentOverride { get; }
    public bool IsAppLevelLockedByEnvironment => EnvironmentOverride.HasValue;
    public bool SqlLoggingEnabled { get; private set; }
    public LogEventLevel AppLevel => App.MinimumLevel;

    public static LogLevelSwitches Create(
        string? environmentValue,
        string? storedLevel,
        string? storedSqlLogging,
        string? configuredSqlOverride = null
    )
    {
        // An unparseable environment value is treated as unset rather than forcing the default, so
        // the stored level still applies.
        LogEventLevel? environmentOverride = LogLevelSettings.TryParse(
            environmentValue,
            out var parsed
        )
            ? parsed
            : null;

        // When the environment override is present the stored level is ignored, and ApplyAppLevel
        // will refuse later changes.
        var appLevel = environmentOverride ?? LogLevelSettings.Resolve(storedLevel);
        var sqlEnabled = LogLevelSettings.ResolveSqlLoggingEnabled(
            storedSqlLogging,
            configuredSqlOverride
        );
        return new LogLevelSwitches(appLevel, sqlEnabled, environmentOverride);
    }

    /// <summary>
    /// Changes the app level unless <c>MARGINALIA_LOG_LEVEL</c>
    /// locked the value at startup.
    /// </summary>
    /// <returns>True when the effective level changed immediately.</returns>
    public bool ApplyAppLevel(LogEventLevel level)
    {
        // The lock is fixed at construction; EnvironmentOverride has no setter, so the UI can
        // never unlock it at runtime.
        if (IsAppLevelLockedByEnvironment)
            return false;

        // Takes effect on the live switch immediately; persisting the choice is left to the
        // caller.
        App.MinimumLevel = level;
        return true;
    }

    public void ApplySqlLogging(bool enabled)
    {
        // The flag and the switch level are updated together so the flag always matches the live
        // switch.
        SqlLoggingEnabled = enabled;
        Sql.MinimumLevel = LogLevelSettings.ResolveSqlLevel(enabled);
    }
}

/// <summary>
/// Exposes the resolved log directory to Razor pages without embedding
/// filesystem paths in other services.
/// </summary>
public sealed class LogPathProvider
{
    public LogPathProvider(string logDirectory)
    {
        LogDirectory = logDirectory;
    }

    public string LogDirectory { get; }
}
