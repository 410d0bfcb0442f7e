/*
 * Hooks into EF Core command failures so failed commands, synchronous or asynchronous, are written
 * to the log before control returns to the base interceptor. Cancellations are skipped, and a
 * SqliteException gets its own message that includes the error code.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Logs failed database commands with the SQLite error code (when available), the database label and its path.
/// </summary>
public sealed class SqliteCommandFailureInterceptor : DbCommandInterceptor
{
    /// <summary>
    /// Free text passed in per instance and placed into every message as DatabaseLabel.
    /// </summary>
    private readonly string _databaseLabel;
    private readonly ILogger _logger;

    public SqliteCommandFailureInterceptor(string databaseLabel, ILogger logger)
    {
        _databaseLabel = databaseLabel;
        _logger = logger;
    }

    public override void CommandFailed(DbCommand command, CommandErrorEventData eventData)
    {
        // Both overrides share Log, so the sync and async paths produce the same messages.
        Log(command, eventData);
        base.CommandFailed(command, eventData);
    }

    public override Task CommandFailedAsync(DbCommand command, CommandErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        Log(command, eventData);
        return base.CommandFailedAsync(command, eventData, cancellationToken);
    }

    private void Log(DbCommand command, CommandErrorEventData eventData)
    {
        // Cancelled commands are skipped; TaskCanceledException derives from
        // OperationCanceledException, so it is skipped too.
        if (eventData.Exception is OperationCanceledException)
            return;

        var dataSource = TryGetDataSource(command);
        // SqliteErrorCode is the numeric SQLite result code carried by the exception.
        if (eventData.Exception is SqliteException sqlite)
        {
            _logger.LogError(
                "SQLite error {SqliteErrorCode} on the {DatabaseLabel} ({DatabasePath}): {Message}",
                sqlite.SqliteErrorCode, _databaseLabel, dataSource ?? "unknown path", sqlite.Message);
            return;
        }

        _logger.LogError(
            "Database command failed on the {DatabaseLabel} ({DatabasePath}): {Message}",
            _databaseLabel, dataSource ?? "unknown path", eventData.Exception.Message);
    }

    /// <summary>
    /// Returns null when the connection is not a SqliteConnection or when reading DataSource
    /// throws; the log messages then show "unknown path".
    /// </summary>
    private static string? TryGetDataSource(DbCommand command)
    {
        try
        {
            return (command.Connection as SqliteConnection)?.DataSource;
        }
        catch
        {
            return null;
        }
    }
}
