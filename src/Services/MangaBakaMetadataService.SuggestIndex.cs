/*
 * Builds and checks a SQLite FTS5 table of series titles for search suggestions, and provides a
 * signal that coalesces refresh requests plus a helper that turns tag names into slugs. The build
 * is copied from series_title_lookup_v3, and the build method reports failure so the caller can
 * use a slower title scan instead.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services;

public partial class MangaBakaMetadataService
{
    public enum PopularityHistoryPeriod
    {
        OneDay,
        OneWeek,
        OneMonth,
        ThreeMonths,
        SixMonths,
        OneYear
    }

    /// <summary>
    /// Checks readiness, takes the build lock, then checks again, so callers queued behind a build
    /// return true without rebuilding. Returns false only when SQLite raises an error.
    /// </summary>
    private async Task<bool> EnsurePersistentSuggestFtsAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        if (await PersistentSuggestFtsReadyAsync(connection, cancellationToken))
        {
            return true;
        }

        await SuggestFtsBuildLock.WaitAsync(cancellationToken);
        try
        {
            if (await PersistentSuggestFtsReadyAsync(connection, cancellationToken))
            {
                return true;
            }

            try
            {
                await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);

                await using (var createCommand = connection.CreateCommand())
                {
                    createCommand.Transaction = transaction;
                    // Dropping first replaces any earlier table, so each build starts empty. Only
                    // normalized_title is indexed; series_id and title are just stored for
                    // retrieval.
                    createCommand.CommandText = "\nDROP TABLE IF EXISTS series_title_suggest_fts_v1;\nCREATE VIRTUAL TABLE series_title_suggest_fts_v1 USING fts5(\n    normalized_title,\n    series_id UNINDEXED,\n    title UNINDEXED,\n    tokenize = 'ascii'\n);";
                    await createCommand.ExecuteNonQueryAsync(cancellationToken);
                }

                await using (var insertCommand = connection.CreateCommand())
                {
                    insertCommand.Transaction = transaction;
                    // Copies only titles of series that are not deleted and not novels, and skips
                    // null or whitespace-only normalized titles.
                    insertCommand.CommandText = "\nINSERT INTO series_title_suggest_fts_v1 (normalized_title, series_id, title)\nSELECT lookup.normalized_title, lookup.series_id, lookup.title\nFROM series_title_lookup_v3 AS lookup\nINNER JOIN series ON series.id = lookup.series_id\nWHERE series.state <> 'deleted'\n  AND series.type <> 'novel'\n  AND lookup.normalized_title IS NOT NULL\n  AND trim(lookup.normalized_title) <> '';";
                    await insertCommand.ExecuteNonQueryAsync(cancellationToken);
                }

                // The count below runs after commit and only feeds the log message.
                await transaction.CommitAsync(cancellationToken);

                await using var countCommand = connection.CreateCommand();
                countCommand.CommandText = "SELECT COUNT(1) FROM series_title_suggest_fts_v1;";
                // A null scalar is read as zero.
                var titleCount = Convert.ToInt64(await countCommand.ExecuteScalarAsync(cancellationToken) ?? 0L, CultureInfo.InvariantCulture);
                _logger.LogInformation("Prepared {TitleCount} MangaBaka titles in the ingest suggestion index.", titleCount);
                return true;
            }
            catch (SqliteException ex)
            {
                // Disposing the uncommitted transaction rolls back a half-built table.
                _logger.LogWarning(ex, "Could not materialize the MangaBaka ingest suggestion index. Series suggestions will fall back to the slower title scan.");
                return false;
            }
        }
        finally
        {
            // Runs whenever the wait succeeded, including on failure or cancellation inside the
            // try.
            SuggestFtsBuildLock.Release();
        }
    }

    /// <summary>
    /// Checks sqlite_master first so the row query never runs against a missing table.
    /// </summary>
    private static async Task<bool> SeriesTitleLookupHasRowsAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using (var tableCommand = connection.CreateCommand())
        {
            tableCommand.CommandText = "\nSELECT 1\nFROM sqlite_master\nWHERE type = 'table'\n  AND name = $tableName\nLIMIT 1;";
            tableCommand.Parameters.AddWithValue("$tableName", SeriesTitleLookupTableName);
            if (await tableCommand.ExecuteScalarAsync(cancellationToken) == null)
            {
                return false;
            }
        }

        await using var rowsCommand = connection.CreateCommand();
        rowsCommand.CommandText = "SELECT EXISTS(SELECT 1 FROM series_title_lookup_v3);";
        // EXISTS yields 0 or 1.
        var hasRows = Convert.ToInt64(await rowsCommand.ExecuteScalarAsync(cancellationToken) ?? 0L, CultureInfo.InvariantCulture);
        return hasRows != 0;
    }
}

public sealed class MangaBakaRefreshSignal
{
    /// <summary>
    /// With an initial count of 0 and a maximum of 1, at most one request can be pending.
    /// </summary>
    private readonly SemaphoreSlim _signal = new SemaphoreSlim(0, 1);

    public void Request()
    {
        try
        {
            // When a request is already pending, Release throws SemaphoreFullException; ignoring
            // it merges repeated requests into one.
            _signal.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Completes with false when the timeout passes with no request.
        return _signal.WaitAsync(timeout, cancellationToken);
    }
}

public static class MangaBakaTagSlug
{
    public static string? From(string? name)
    {
        // A null result from normalization stays null; otherwise every space becomes a hyphen.
        return TitleNormalization.Normalize(name)?.Replace(' ', '-');
    }
}
