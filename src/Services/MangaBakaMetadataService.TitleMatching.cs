/*
 * Matches candidate titles against series in a SQLite database in three tiers: an exact
 * case-insensitive title, then a normalized title, then a compact title. Each later tier only
 * queries the candidates that earlier tiers did not match. Before querying, it registers custom
 * SQL functions on the connection and makes sure a series title lookup table exists. That table is
 * kept when the database accepts writes and is otherwise rebuilt for each connection. The memory
 * cache holds the outcomes of path validation, lookup-table setup and index creation, so a cached
 * failure changes behaviour until its entry expires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using KavitaDiscordWeb.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services
{
    public partial class MangaBakaMetadataService
    {
        /// <summary>
        /// Returns one dictionary per tier, each keyed by the matched title value. For example, if
        /// "One Piece" hits in the exact tier, its normalized and compact forms are never queried.
        /// </summary>
        private async Task<TitleMatchLookup> FindByTitlesAsync(
            SqliteConnection connection,
            string normalizedPath,
            IEnumerable<TitleCandidate> candidateTitles,
            CancellationToken cancellationToken)
        {
            // Drops candidates with a blank Value and collapses Values that differ only in case,
            // keeping the first occurrence and its normalized and compact forms.
            var distinctCandidateTitles = candidateTitles
                .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Value))
                .DistinctBy(candidate => candidate.Value, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // With nothing to look up, it returns three empty case-insensitive dictionaries
            // without registering functions or touching the lookup table.
            if (distinctCandidateTitles.Length == 0)
            {
                return new TitleMatchLookup(
                    new Dictionary<string, IReadOnlyList<SeriesMetadataMatch>>(StringComparer.OrdinalIgnoreCase),
                    new Dictionary<string, IReadOnlyList<SeriesMetadataMatch>>(StringComparer.OrdinalIgnoreCase),
                    new Dictionary<string, IReadOnlyList<SeriesMetadataMatch>>(StringComparer.OrdinalIgnoreCase));
            }

            // SQLite user functions belong to a single connection, so they are registered again on
            // every call before the lookup table is ensured and queried.
            RegisterNormalizeTitleFunction(connection);
            await EnsureSeriesTitleLookupAsync(connection, normalizedPath, cancellationToken);

            // The exact tier compares the lookup title column under NOCASE collation, so a stored
            // "one piece" matches a candidate "One Piece".
            var exactMatches = await FindTitleLookupMatchesAsync(
                connection,
                distinctCandidateTitles.Select(candidate => candidate.Value).ToArray(),
                "title",
                useNoCaseCollation: true,
                AddExactTitleMatches,
                cancellationToken);

            // exactMatches uses an ordinal case-insensitive comparer, so a candidate counts as
            // matched whatever the casing of the stored title. The Cast only narrows nullability
            // after blank values are filtered out.
            var normalizedCandidateTitles = distinctCandidateTitles
                .Where(candidate => !exactMatches.ContainsKey(candidate.Value))
                .Select(candidate => candidate.NormalizedValue)
                .Where(title => !string.IsNullOrWhiteSpace(title))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Cast<string>()
                .ToArray();

            // The query is skipped entirely when every candidate already matched or has no
            // normalized form.
            var normalizedMatches = normalizedCandidateTitles.Length == 0
                ? new Dictionary<string, IReadOnlyList<SeriesMetadataMatch>>(StringComparer.OrdinalIgnoreCase)
                : await FindTitleLookupMatchesAsync(
                    connection,
                    normalizedCandidateTitles,
                    "normalized_title",
                    useNoCaseCollation: false,
                    AddNormalizedTitleMatches,
                    cancellationToken);

            // A candidate reaches the compact tier only if it missed the exact tier and either has
            // no normalized form or missed the normalized tier.
            var compactCandidateTitles = distinctCandidateTitles
                .Where(candidate => !exactMatches.ContainsKey(candidate.Value)
                    && (string.IsNullOrWhiteSpace(candidate.NormalizedValue) || !normalizedMatches.ContainsKey(candidate.NormalizedValue)))
                .Select(candidate => candidate.CompactValue)
                .Where(title => !string.IsNullOrWhiteSpace(title))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Cast<string>()
                .ToArray();

            var compactMatches = compactCandidateTitles.Length == 0
                ? new Dictionary<string, IReadOnlyList<SeriesMetadataMatch>>(StringComparer.OrdinalIgnoreCase)
                : await FindTitleLookupMatchesAsync(
                    connection,
                    compactCandidateTitles,
                    CompactTitleFunctionName,
                    useNoCaseCollation: false,
                    AddCompactTitleMatches,
                    cancellationToken);

            return new TitleMatchLookup(exactMatches, normalizedMatches, compactMatches);
        }

        /// <summary>
        /// Adds a match under the trimmed field value when that value is one of the requested
        /// titles. The dictionary ignores case, so the first casing seen becomes the key. A series
        /// already listed under that key is not added again, even if several of its titles hit.
        /// </summary>
        private static void AddExactMatch(
            IDictionary<string, List<SeriesMetadataMatch>> matches,
            IReadOnlySet<string> candidateTitles,
            string? fieldValue,
            SeriesMetadataMatch match)
        {
            if (string.IsNullOrWhiteSpace(fieldValue))
            {
                return;
            }

            var trimmed = fieldValue.Trim();
            if (!candidateTitles.Contains(trimmed))
            {
                return;
            }

            if (!matches.TryGetValue(trimmed, out var existing))
            {
                existing = new List<SeriesMetadataMatch>();
                matches[trimmed] = existing;
            }

            if (!existing.Any(existingMatch => existingMatch.Id == match.Id))
            {
                existing.Add(match);
            }
        }

        /// <summary>
        /// Applies the same rules as the exact variant, but keys by the normalized form of the
        /// field value, and a blank normalized form is ignored.
        /// </summary>
        private static void AddNormalizedMatch(
            IDictionary<string, List<SeriesMetadataMatch>> matches,
            IReadOnlySet<string> candidateTitles,
            string? fieldValue,
            SeriesMetadataMatch match)
        {
            var normalized = NormalizeLookupTitle(fieldValue);
            if (string.IsNullOrWhiteSpace(normalized) || !candidateTitles.Contains(normalized))
            {
                return;
            }

            if (!matches.TryGetValue(normalized, out var existing))
            {
                existing = new List<SeriesMetadataMatch>();
                matches[normalized] = existing;
            }

            if (!existing.Any(existingMatch => existingMatch.Id == match.Id))
            {
                existing.Add(match);
            }
        }

        /// <summary>
        /// Applies the same rules again, keyed by the compact form of the field value.
        /// </summary>
        private static void AddCompactMatch(
            IDictionary<string, List<SeriesMetadataMatch>> matches,
            IReadOnlySet<string> candidateTitles,
            string? fieldValue,
            SeriesMetadataMatch match)
        {
            var compacted = CompactLookupTitle(fieldValue);
            if (string.IsNullOrWhiteSpace(compacted) || !candidateTitles.Contains(compacted))
            {
                return;
            }

            if (!matches.TryGetValue(compacted, out var existing))
            {
                existing = new List<SeriesMetadataMatch>();
                matches[compacted] = existing;
            }

            if (!existing.Any(existingMatch => existingMatch.Id == match.Id))
            {
                existing.Add(match);
            }
        }

        /// <summary>
        /// Tests every title variant of the series, so one series can appear under several compact
        /// keys but only once under each.
        /// </summary>
        private static void AddCompactTitleMatches(
            IDictionary<string, List<SeriesMetadataMatch>> matches,
            IReadOnlySet<string> candidateTitles,
            SeriesMetadataMatch match)
        {
            foreach (var variantTitle in match.EnumerateTitleVariants())
            {
                AddCompactMatch(matches, candidateTitles, variantTitle, match);
            }
        }

        /// <summary>
        /// Runs the lookup in chunks of at most MaxLookupChunkSize titles, and addMatch decides
        /// which key each returned row is filed under. The excludeNovels flag adds a filter that
        /// leaves out series whose type is novel.
        /// </summary>
        private async Task<Dictionary<string, IReadOnlyList<SeriesMetadataMatch>>> FindTitleLookupMatchesAsync(
            SqliteConnection connection,
            IReadOnlyList<string> candidateTitles,
            string lookupColumn,
            bool useNoCaseCollation,
            Action<IDictionary<string, List<SeriesMetadataMatch>>, IReadOnlySet<string>, SeriesMetadataMatch> addMatch,
            CancellationToken cancellationToken,
            bool excludeNovels = false)
        {
            var matches = new Dictionary<string, List<SeriesMetadataMatch>>(StringComparer.OrdinalIgnoreCase);

            foreach (var titleChunk in candidateTitles.Chunk(MaxLookupChunkSize))
            {
                // Each chunk gets a fresh command, so parameter names restart at $title0 and never
                // collide.
                await using var command = connection.CreateCommand();
                var titleParameters = new List<string>(titleChunk.Length);
                for (var index = 0; index < titleChunk.Length; index++)
                {
                    var parameterName = $"$title{index}";
                    titleParameters.Add(parameterName);
                    command.Parameters.AddWithValue(parameterName, titleChunk[index]);
                }

                var titleInClause = string.Join(", ", titleParameters);
                // Only the column name and the optional filters are interpolated into the SQL; the
                // titles themselves are bound as parameters. Series whose state is deleted are
                // never returned.
                command.CommandText = $"""
    SELECT{SeriesMetadataSelectColumns},
    lookup.title AS {MatchedLookupTitleColumn}
    FROM series
    INNER JOIN {SeriesTitleLookupTableName} AS lookup
        ON lookup.series_id = series.id
    WHERE series.state <> 'deleted'
      {(excludeNovels ? "AND series.type <> 'novel'" : string.Empty)}
      AND lookup.{lookupColumn}{(useNoCaseCollation ? " COLLATE NOCASE" : string.Empty)} IN ({titleInClause});
""";

                // The set holds only this chunk's titles and ignores case, so a row is filed only
                // under titles requested in the same query.
                var chunkTitleSet = new HashSet<string>(titleChunk, StringComparer.OrdinalIgnoreCase);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var match = ReadMatch(reader, string.Empty);
                    var matchedLookupTitle = GetStringOrNull(reader, MatchedLookupTitleColumn);
                    if (!string.IsNullOrWhiteSpace(matchedLookupTitle))
                    {
                        // The match records the lookup title that the row joined on. When that
                        // title is blank, the match keeps whatever ReadMatch produced.
                        match = match with
                        {
                            MatchedLookupTitles = new[] { matchedLookupTitle }
                        };
                    }

                    addMatch(matches, chunkTitleSet, match);
                }
            }

            // The lists are exposed through IReadOnlyList by a cast, so the same list instances
            // are returned under a new case-insensitive dictionary.
            return matches.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyList<SeriesMetadataMatch>)pair.Value,
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Makes sure the title lookup table is usable on this connection.
        /// </summary>
        private async Task EnsureSeriesTitleLookupAsync(
            SqliteConnection connection,
            string? normalizedPath,
            CancellationToken cancellationToken)
        {
            var cacheKey = BuildTitleLookupCacheKey(normalizedPath);
            // A cached false means persisting failed earlier, so until that entry expires a
            // per-connection table is built on every call. A cached true does not skip the row
            // check below.
            if (_memoryCache.TryGetValue<bool>(cacheKey, out var cachedReady) && !cachedReady)
            {
                await EnsureSeriesTitleLookupTableAsync(connection, persistent: false, cancellationToken);
                return;
            }

            // When the persistent table already has rows, it is used as it is and readiness is
            // cached.
            var persistentReady = await SeriesTitleLookupHasRowsAsync(connection, cancellationToken);
            if (persistentReady)
            {
                _memoryCache.Set(cacheKey, true, TitleLookupCheckCacheDuration);
                return;
            }

            try
            {
                await EnsureSeriesTitleLookupTableAsync(connection, persistent: true, cancellationToken);
                _memoryCache.Set(cacheKey, true, TitleLookupCheckCacheDuration);
            }
            catch (SqliteException exception)
            {
                // The failure is cached for IndexFailureCacheDuration so later calls skip the
                // persistent attempt until it expires; this call then falls back to a
                // per-connection table.
                _memoryCache.Set(cacheKey, false, IndexFailureCacheDuration);
                _logger.LogWarning(exception,
                    "Could not persist the MangaBaka title lookup table for {DatabasePath}. The database appears read-only to SQLite, so the table will be rebuilt per connection.",
                    normalizedPath);
                await EnsureSeriesTitleLookupTableAsync(connection, persistent: false, cancellationToken);
            }
        }

        /// <summary>
        /// Returns true only when sqlite_master lists both the creator lookup table and its name
        /// index; a count of one or zero means at least one is absent.
        /// </summary>
        private static async Task<bool> PersistentSeriesCreatorLookupReadyAsync(
            SqliteConnection connection,
            CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = """
SELECT COUNT(1)
FROM sqlite_master
WHERE (type = 'table' AND name = $tableName)
   OR (type = 'index' AND name = $indexName);
""";
            command.Parameters.AddWithValue("$tableName", SeriesCreatorLookupTableName);
            command.Parameters.AddWithValue("$indexName", SeriesCreatorLookupNameIndexName);

            // A null scalar is treated as zero rows.
            var count = Convert.ToInt32(
                await command.ExecuteScalarAsync(cancellationToken) ?? 0,
                CultureInfo.InvariantCulture);
            return count == 2;
        }

        /// <summary>
        /// Checks only that the suggest FTS table exists, not that it holds any rows.
        /// </summary>
        private static async Task<bool> PersistentSuggestFtsReadyAsync(
            SqliteConnection connection,
            CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = """
SELECT 1
FROM sqlite_master
WHERE type = 'table'
  AND name = $tableName
LIMIT 1;
""";
            command.Parameters.AddWithValue("$tableName", SeriesTitleSuggestFtsTableName);

            var result = await command.ExecuteScalarAsync(cancellationToken);
            return result != null;
        }

        private static void RegisterNormalizeTitleFunction(SqliteConnection connection)
        {
            // The deterministic flag tells SQLite that equal inputs always give equal outputs.
            connection.CreateFunction(NormalizeTitleFunctionName, (string? value) => NormalizeLookupTitle(value), isDeterministic: true);
            connection.CreateFunction(CompactTitleFunctionName, (string? value) => CompactLookupTitle(value), isDeterministic: true);
        }

        /// <summary>
        /// Caches each validation result under a key built from the configured path. A cached null
        /// entry counts as a miss and triggers a fresh validation.
        /// </summary>
        private async Task<DatabasePathValidationResult> ValidateConfiguredPathAsync(
            string? configuredPath,
            CancellationToken cancellationToken)
        {
            var cacheKey = BuildValidationCacheKey(configuredPath);
            if (_memoryCache.TryGetValue<DatabasePathValidationResult>(cacheKey, out var cachedResult) && cachedResult != null)
            {
                return cachedResult;
            }

            var validationResult = await ValidateDatabasePathAsync(configuredPath, cancellationToken);
            _memoryCache.Set(cacheKey, validationResult, ValidationCacheDuration);
            return validationResult;
        }

        /// <summary>
        /// Returns false without opening a connection when the configured database is unavailable
        /// or has no normalized path. Otherwise it uses its own connection, which is disposed when
        /// the call ends.
        /// </summary>
        public async Task<bool> EnsureManagedDatabaseIndexesAsync(CancellationToken cancellationToken = default)
        {
            var configuredState = await GetConfiguredDatabaseStateAsync(cancellationToken);
            if (!configuredState.IsAvailable || string.IsNullOrWhiteSpace(configuredState.NormalizedPath))
            {
                return false;
            }

            await using var connection = await OpenConnectionAsync(configuredState.NormalizedPath, cancellationToken);
            return await EnsureLookupIndexesAsync(connection, configuredState.NormalizedPath, cancellationToken);
        }

        private async Task<bool> EnsureLookupIndexesAsync(
            SqliteConnection connection,
            string normalizedPath,
            CancellationToken cancellationToken)
        {
            var cacheKey = BuildIndexCacheKey(normalizedPath);
            // Any cached outcome is returned as it is, including false, so a failed attempt is not
            // retried until the entry expires.
            if (_memoryCache.TryGetValue<bool>(cacheKey, out var cachedReady))
            {
                return cachedReady;
            }

            // When no indexes are missing, readiness is cached and nothing is written.
            var missingIndexes = await GetMissingIndexNamesAsync(connection, cancellationToken);
            if (missingIndexes.Count == 0)
            {
                _memoryCache.Set(cacheKey, true, IndexCheckCacheDuration);
                return true;
            }

            try
            {
                // Indexes are created one at a time. If a later creation throws, the ones created
                // before it remain and the whole attempt is cached as failed.
                foreach (var indexName in missingIndexes)
                {
                    await using var createIndexCommand = connection.CreateCommand();
                    createIndexCommand.CommandText = GetCreateIndexSql(indexName);
                    await createIndexCommand.ExecuteNonQueryAsync(cancellationToken);
                }

                await using (var analyzeCommand = connection.CreateCommand())
                {
                    analyzeCommand.CommandText = "ANALYZE series;";
                    await analyzeCommand.ExecuteNonQueryAsync(cancellationToken);
                }

                await using (var optimizeCommand = connection.CreateCommand())
                {
                    optimizeCommand.CommandText = "PRAGMA optimize;";
                    await optimizeCommand.ExecuteNonQueryAsync(cancellationToken);
                }

                _memoryCache.Set(cacheKey, true, IndexCheckCacheDuration);
                // The logged count is the number of indexes that were missing, all of which were
                // created on this path.
                _logger.LogInformation("Created {Count} MangaBaka lookup indexes for {DatabasePath}", missingIndexes.Count, normalizedPath);
                return true;
            }
            catch (SqliteException exception)
            {
                _memoryCache.Set(cacheKey, false, IndexFailureCacheDuration);
                _logger.LogWarning(exception,
                    "Could not create MangaBaka lookup indexes for {DatabasePath}. The database appears read-only to SQLite, so lookup queries will stay unindexed.",
                    normalizedPath);
                return false;
            }
        }
    }
}
