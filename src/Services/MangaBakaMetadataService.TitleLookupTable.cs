/*
 * Builds a lookup table of series titles, each paired with a series id, where merged series point
 * to the series their merge chain ends at. The table is created as a regular table when persistent
 * and as a TEMP table otherwise; in persistent mode the legacy table names are dropped first. If
 * the table already holds rows, the method returns before filling it or creating indexes, so an
 * existing table is reused as it stands. The fill query calls normalize_title and compact_title,
 * which are not built into SQLite and must already exist on the connection.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace KavitaDiscordWeb.Services;

public partial class MangaBakaMetadataService
{
    private static async Task EnsureSeriesTitleLookupTableAsync(
        SqliteConnection connection,
        bool persistent,
        CancellationToken cancellationToken)
    {
        const string tablePrefixSql = "TEMP ";
        // An empty prefix gives a regular table, while "TEMP " gives a table that only this
        // connection can see and that is dropped when the connection closes.
        string tablePrefix = persistent ? string.Empty : tablePrefixSql;
        const string createLookupTableSql = """
CREATE {0}TABLE IF NOT EXISTS {1} (
    series_id INTEGER NOT NULL,
    title TEXT NOT NULL,
    normalized_title TEXT,
    compact_title TEXT
);
""";
        // merge_chain starts at each merged series that has a merged_with value and follows the
        // links, stopping at deleted targets or after 16 hops; survivor_of keeps the first series
        // reached that is not merged. For example, if A merged into B and B merged into active C,
        // both A and B map to C. Series with no survivor keep their own id through COALESCE, and
        // rows with blank titles are skipped.
        const string repopulateSql = """
WITH RECURSIVE merge_chain(start_id, current_id, current_state, current_merged_with, depth) AS (
    SELECT id, id, state, merged_with, 0
    FROM series
    WHERE state = 'merged' AND merged_with IS NOT NULL
    UNION ALL
    SELECT mc.start_id, s.id, s.state, s.merged_with, mc.depth + 1
    FROM merge_chain AS mc
    INNER JOIN series AS s ON s.id = CAST(mc.current_merged_with AS INTEGER)
    WHERE mc.current_state = 'merged'
      AND mc.current_merged_with IS NOT NULL
      AND s.state <> 'deleted'
      AND mc.depth < 16
),
survivor_of(start_id, survivor_id) AS (
    SELECT start_id, current_id
    FROM merge_chain
    WHERE current_state <> 'merged'
)
INSERT INTO series_title_lookup_v3 (series_id, title, normalized_title, compact_title)
SELECT DISTINCT
    COALESCE(survivor_of.survivor_id, series.id),
    trim(json_extract(title_entry.value, '$.title')),
    normalize_title(json_extract(title_entry.value, '$.title')),
    compact_title(json_extract(title_entry.value, '$.title'))
FROM series
INNER JOIN json_each(series.titles) AS title_entry
LEFT JOIN survivor_of ON survivor_of.start_id = series.id
WHERE series.state <> 'deleted'
  AND json_extract(title_entry.value, '$.title') IS NOT NULL
  AND trim(json_extract(title_entry.value, '$.title')) <> '';
""";
        const string countRowsSql = "SELECT COUNT(1) FROM series_title_lookup_v3;";
        // Legacy tables are dropped only in persistent mode, and a temporary build leaves them in
        // place.
        string[] legacyDropSql = persistent
            ? LegacySeriesTitleLookupTableNames
                .Select(tableName => $"DROP TABLE IF EXISTS {tableName};")
                .ToArray()
            : [];
        string[] indexSql =
        [
            "CREATE INDEX IF NOT EXISTS \"IX_series_title_lookup_v3_title\" ON series_title_lookup_v3 (title COLLATE NOCASE);",
            "CREATE INDEX IF NOT EXISTS \"IX_series_title_lookup_v3_normalized_title\" ON series_title_lookup_v3 (normalized_title);",
            "CREATE INDEX IF NOT EXISTS \"IX_series_title_lookup_v3_compact_title\" ON series_title_lookup_v3 (compact_title);"
        ];

        // Avoid temp-file/page-cache pressure during rebuilding this recursive-CTE-backed
        // ephemeral lookup table.
        if (!persistent)
        {
            await using var tempCommand = connection.CreateCommand();
            tempCommand.CommandText = "PRAGMA temp_store = MEMORY;";
            await tempCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        foreach (var dropSql in legacyDropSql)
        {
            await using var dropCommand = connection.CreateCommand();
            dropCommand.CommandText = dropSql;
            await dropCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (var createCommand = connection.CreateCommand())
        {
            createCommand.CommandText = string.Format(
                CultureInfo.InvariantCulture,
                createLookupTableSql,
                tablePrefix,
                SeriesTitleLookupTableName);
            await createCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (var countCommand = connection.CreateCommand())
        {
            countCommand.CommandText = countRowsSql;
            var existing = await countCommand.ExecuteScalarAsync(cancellationToken);
            // A null scalar counts as zero rows.
            var rowCount = Convert.ToInt32(existing ?? 0, CultureInfo.InvariantCulture);
            // Any row at all marks the table as built. An empty table, for instance one with no
            // eligible titles, is refilled on every call.
            if (rowCount > 0)
            {
                return;
            }
        }

        await using (var insertCommand = connection.CreateCommand())
        {
            insertCommand.CommandText = repopulateSql;
            await insertCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        // The indexes are created after the bulk insert rather than before it, and only on the
        // path that just filled the table.
        foreach (var idx in indexSql)
        {
            await using var indexCommand = connection.CreateCommand();
            indexCommand.CommandText = idx;
            await indexCommand.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
