using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace KavitaDiscordWeb.Data;

/// <summary>
/// Sets PRAGMA synchronous=NORMAL on every SQLite connection. WAL with synchronous=FULL
/// fsyncs after every commit; synchronous=NORMAL fsyncs only at WAL checkpoints.
/// </summary>
public sealed class SqliteSynchronousNormalInterceptor : DbConnectionInterceptor
{
    private const string Pragma = "PRAGMA synchronous=NORMAL;";

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = Pragma;
        cmd.ExecuteNonQuery();
    }

    public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = Pragma;
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
