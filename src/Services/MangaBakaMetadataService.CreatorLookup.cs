/*
 * Builds a lookup table of author and artist credits for active series in the SQLite catalog, so
 * that creators can be matched by name. A readiness check runs before and after taking a shared
 * build lock, so concurrent callers build the table at most once. The table is dropped, recreated,
 * filled and indexed inside one transaction. Only then is the credit count logged.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services;

public partial class MangaBakaMetadataService
{
    /// <summary>
    /// Returns true when the lookup is usable and false when a SQLite error stops the build.
    /// </summary>
    private async Task<bool> EnsureSeriesCreatorLookupAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        if (await PersistentSeriesCreatorLookupReadyAsync(connection, cancellationToken))
        {
            return true;
        }

        // The second readiness check under the lock lets callers that waited skip a rebuild
        // another caller just finished.
        await CreatorLookupBuildLock.WaitAsync(cancellationToken);
        try
        {
            if (await PersistentSeriesCreatorLookupReadyAsync(connection, cancellationToken))
            {
                return true;
            }

            // If any step before commit fails, disposing the uncommitted transaction leaves no
            // half-built table behind.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);

            await using (var createCommand = connection.CreateCommand())
            {
                createCommand.Transaction = transaction;
                // Dropping first means each build starts from an empty table with this exact
                // schema.
                createCommand.CommandText = "\nDROP TABLE IF EXISTS series_creator_lookup_v1;\nCREATE TABLE series_creator_lookup_v1 (\n    series_id INTEGER NOT NULL,\n    creator_name TEXT NOT NULL,\n    role TEXT NOT NULL,\n    PRIMARY KEY (series_id, creator_name, role)\n) WITHOUT ROWID;";
                await createCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var insertCommand = connection.CreateCommand())
            {
                insertCommand.Transaction = transaction;
                // Malformed JSON counts as an empty array, and non-text or blank entries are
                // skipped. The primary key with OR IGNORE collapses repeats, so authors ["A", " A
                // "] give one ('A', author) row.
                insertCommand.CommandText = "\nINSERT OR IGNORE INTO series_creator_lookup_v1 (series_id, creator_name, role)\nSELECT series.id, trim(creator.value), 'author'\nFROM series\nINNER JOIN json_each(\n    CASE WHEN json_valid(series.authors) THEN series.authors ELSE '[]' END\n) AS creator\nWHERE series.state = 'active'\n  AND creator.type = 'text'\n  AND trim(creator.value) <> ''\nUNION ALL\nSELECT series.id, trim(creator.value), 'artist'\nFROM series\nINNER JOIN json_each(\n    CASE WHEN json_valid(series.artists) THEN series.artists ELSE '[]' END\n) AS creator\nWHERE series.state = 'active'\n  AND creator.type = 'text'\n  AND trim(creator.value) <> '';";
                await insertCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            await using (var indexCommand = connection.CreateCommand())
            {
                indexCommand.Transaction = transaction;
                // NOCASE on the name lets lookups match creator names regardless of letter case.
                indexCommand.CommandText = "CREATE INDEX \"IX_series_creator_lookup_v1_name\" ON series_creator_lookup_v1 (creator_name COLLATE NOCASE, series_id);";
                await indexCommand.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);

            // The count runs after commit, outside the transaction, and only feeds the log
            // message.
            await using var countCommand = connection.CreateCommand();
            countCommand.CommandText = "SELECT COUNT(1) FROM series_creator_lookup_v1;";
            var countResult = await countCommand.ExecuteScalarAsync(cancellationToken);
            // A null scalar is treated as zero.
            var creditCount = Convert.ToInt64(countResult ?? (object)0L, CultureInfo.InvariantCulture);
            _logger.LogInformation("Prepared {CreditCount} MangaBaka creator credits for catalog discovery.", creditCount);
            return true;
        }
        catch (SqliteException exception)
        {
            // Only SQLite errors become false; the finally block still releases the lock.
            _logger.LogWarning(exception, "Could not materialize the MangaBaka creator lookup. The configured dump must be writable for background warming.");
            return false;
        }
        finally
        {
            CreatorLookupBuildLock.Release();
        }
    }
}
