/*
 * Reads a configured SQLite MangaBaka series database to supply series metadata, rating facts,
 * genre/theme tags and ranked popularity shelves. Every public lookup first calls
 * GetConfiguredDatabaseStateAsync and returns an empty result when the database path is missing or
 * invalid, so callers cannot tell "unavailable" from "no matches". The id-based lookups drop
 * non-positive and duplicate ids, then query in chunks of MaxLookupChunkSize with one bound
 * parameter per id. BuildPopularitySnapshotsAsync scans all active rows once into bounded
 * per-shelf priority queues, then reuses GetSeriesByIdsAsync to turn the ranked ids into display
 * entries.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace KavitaDiscordWeb.Services;

public partial class MangaBakaMetadataService
{
    /// <summary>
    /// Resolves the configured MangaBaka series database path, validates it and derives a cache key
    /// from the stored checksum (for managed databases) or from the file path and length.
    /// </summary>
    public async Task<MangaBakaMetadataService.ConfiguredDatabaseState> GetConfiguredDatabaseStateAsync(
        CancellationToken cancellationToken = default)
    {
        // Yields null when no settings row exists; the raw value is still passed through in the
        // returned state so callers can show what was configured.
        var configuredPath = await _appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == "mangabaka_series_database_path")
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);
        // When validation fails, the state is unavailable with a null cache key and carries the
        // validation error message.
        var validation = await ValidateConfiguredPathAsync(configuredPath, cancellationToken);
        if (!validation.IsValid || string.IsNullOrWhiteSpace(validation.NormalizedPath))
        {
            return new MangaBakaMetadataService.ConfiguredDatabaseState(
                false, configuredPath, validation.NormalizedPath, null, validation.ErrorMessage);
        }

        string? checksum = null;
        // Only managed database paths use the stored checksum; any other path, or a managed path
        // with a blank checksum, falls back to the file-based key.
        if (IsManagedDatabasePath(validation.NormalizedPath))
        {
            checksum = await _appContext.ApplicationSettings
                .AsNoTracking()
                .Where(setting => setting.Key == "mangabaka_series_database_checksum")
                .Select(setting => setting.Value)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // A checksum of " abc " gives "checksum::abc". Otherwise the key is "file::" plus the
        // normalized path and the file length, so replacing the file with one of a different
        // length yields a new key.
        var cacheKey = !string.IsNullOrWhiteSpace(checksum)
            ? "checksum::" + checksum.Trim()
            : $"file::{validation.NormalizedPath}::{TryGetFileLength(validation.NormalizedPath)}";
        return new MangaBakaMetadataService.ConfiguredDatabaseState(
            true, configuredPath, validation.NormalizedPath, cacheKey, null);
    }

    /// <summary>
    /// Looks up MangaBaka series metadata per series id from rows that are not deleted, with titles
    /// chosen by the library's preferred title languages. Ids without a row are simply absent.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, MangaBakaMetadataService.SeriesMetadataMatch>> GetSeriesByIdsAsync(
        IEnumerable<int> seriesIds,
        int? libraryId = null,
        CancellationToken cancellationToken = default)
    {
        // For input [3, 3, 0, -1, 5], only [3, 5] are queried.
        var idList = seriesIds.Where(static id => id > 0).Distinct().ToArray();
        if (idList.Length == 0)
        {
            return new Dictionary<int, MangaBakaMetadataService.SeriesMetadataMatch>();
        }

        var configuredState = await GetConfiguredDatabaseStateAsync(cancellationToken);
        if (!configuredState.IsAvailable || string.IsNullOrWhiteSpace(configuredState.NormalizedPath))
        {
            return new Dictionary<int, MangaBakaMetadataService.SeriesMetadataMatch>();
        }

        // A null libraryId is passed as 0 to the title-language lookup.
        var preferredLanguages = await _titleLanguages.GetForLibraryAsync(libraryId ?? 0, cancellationToken);
        // Unlike the other lookups, this one opens through OpenConnectionAsync and runs
        // EnsureLookupIndexesAsync on that same connection before querying.
        await using var connection = await OpenConnectionAsync(configuredState.NormalizedPath, cancellationToken);
        await EnsureLookupIndexesAsync(connection, configuredState.NormalizedPath, cancellationToken);
        var results = new Dictionary<int, MangaBakaMetadataService.SeriesMetadataMatch>();
        // Each chunk gets a fresh command, so parameter names restart at $id0 and a single
        // statement never binds more than MaxLookupChunkSize ids.
        foreach (var chunk in idList.Chunk(MaxLookupChunkSize))
        {
            await using var command = connection.CreateCommand();
            var parameterNames = new List<string>(chunk.Length);
            for (var index = 0; index < chunk.Length; index++)
            {
                var parameterName = $"$id{index}";
                parameterNames.Add(parameterName);
                command.Parameters.AddWithValue(parameterName, chunk[index]);
            }

            // Only the parameter names are interpolated into the SQL; the id values stay bound
            // parameters. This filter excludes only deleted rows, whereas the rating and tag
            // lookups require state = 'active'.
            command.CommandText = $"""
{SeriesMetadataSelect}
WHERE series.state <> 'deleted'
  AND id IN ({string.Join(", ", parameterNames)})
""";

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var match = ReadMatch(reader, "Direct lookup").WithTitleLanguages(preferredLanguages);
                // Results are keyed by the id read from the row, so ids with no row are absent,
                // and a repeated id would overwrite the earlier entry.
                results[match.Id] = match;
            }
        }

        return results;
    }

    /// <summary>
    /// Looks up rating-compendium facts (global-vote and recency analytics) per MangaBaka series
    /// id, from active rows only so deleted/merged ids are never resurrected. Separate from
    /// <see cref="GetSeriesByIdsAsync"/> because only the rating workflow (and its drilldown client
    /// projection) needs these columns.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, MangaBakaMetadataService.SeriesRatingFacts>> GetRatingFactsAsync(
        IEnumerable<int> seriesIds,
        CancellationToken cancellationToken = default)
    {
        var idList = seriesIds.Where(static id => id > 0).Distinct().ToArray();
        // Capacity is sized to the requested id count, which is an upper bound on the number of
        // rows returned.
        var facts = new Dictionary<int, MangaBakaMetadataService.SeriesRatingFacts>(idList.Length);
        if (idList.Length == 0)
        {
            return facts;
        }

        var configuredState = await GetConfiguredDatabaseStateAsync(cancellationToken);
        if (!configuredState.IsAvailable || string.IsNullOrWhiteSpace(configuredState.NormalizedPath))
        {
            return facts;
        }

        // A read-only connection is enough because this query only selects.
        await using var connection = CreateConnection(configuredState.NormalizedPath, SqliteOpenMode.ReadOnly);
        await connection.OpenAsync(cancellationToken);
        foreach (var chunk in idList.Chunk(MaxLookupChunkSize))
        {
            await using var command = connection.CreateCommand();
            var parameterNames = new List<string>(chunk.Length);
            for (var index = 0; index < chunk.Length; index++)
            {
                var parameterName = $"$id{index}";
                parameterNames.Add(parameterName);
                command.Parameters.AddWithValue(parameterName, chunk[index]);
            }

            // Derived columns are NULL unless the dates match the YYYY-MM-DD LIKE pattern. For
            // example, 2010-01-01 to 2015-07-01 is about 2007 days; divided by 365.25 that is
            // roughly 5.49, and CAST truncates it to a span of 5 years.
            command.CommandText = $"""
SELECT id, rating, year, content_rating, popularity_global_history_1mo,
       has_anime,
       status,
       CASE WHEN published_start_date LIKE '____-__-__'
            THEN CAST(substr(published_start_date, 1, 4) AS INTEGER) END AS published_start_year,
       CASE WHEN published_start_date LIKE '____-__-__' AND published_end_date LIKE '____-__-__'
            THEN CAST((julianday(published_end_date) - julianday(published_start_date)) / 365.25
                      AS INTEGER) END AS publication_span_years,
       popularity_global_current,
       popularity_global_history_3mo
FROM series
WHERE state = 'active'
  AND id IN ({string.Join(", ", parameterNames)});
""";

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Ordinals 0, 1 and 2 match id, rating and year in the SELECT order; the other
                // columns are read by name.
                var rating = reader.IsDBNull(1) ? (double?)null : reader.GetDouble(1);
                var oneMonthVotes = GetNullableInt(reader, "popularity_global_history_1mo");
                // A zero or negative one-month count is treated as no rank at all.
                oneMonthVotes = oneMonthVotes is > 0 ? oneMonthVotes : null;
                var currentVotes = GetNullableInt(reader, "popularity_global_current");
                // Example: current 1200 and 3mo 1500 give a delta of 300, while current 1600 gives
                // -100, so the momentum can be negative. If either value is missing or zero, the
                // result is null.
                var threeMonthVotes = GetNullableInt(reader, "popularity_global_history_3mo");
                // Recent signal is the chart-window *delta* (3mo − current), not a lifetime
                // popularity point. Non-positive or missing history has no usable signal.
                int? threeMonthDelta = currentVotes is > 0 && threeMonthVotes is > 0
                    ? threeMonthVotes - currentVotes
                    : null;
                // HasAnime is true only when has_anime is exactly 1; NULL or any other value
                // becomes false.
                facts[reader.GetInt32(0)] = new SeriesRatingFacts(
                    Rating: rating,
                    DisplayedRating: ToDisplayedRating(rating),
                    Year: reader.IsDBNull(2) ? null : reader.GetInt32(2),
                    ContentRating: GetStringOrNull(reader, "content_rating"),
                    PopularityRank: oneMonthVotes,
                    HasAnime: GetNullableInt(reader, "has_anime") == 1,
                    Status: GetStringOrNull(reader, "status"),
                    PublishedStartYear: GetNullableInt(reader, "published_start_year"),
                    PublicationSpanYears: GetNullableInt(reader, "publication_span_years"),
                    PopularityMomentum: threeMonthDelta);
            }
        }

        return facts;
    }

    /// <summary>
    /// Looks up the genre and theme tags for a set of MangaBaka series ids from active rows.
    /// Genres come from <c>genres_v2</c> and fall back to legacy <c>genres</c> when that array is
    /// empty; themes come from <c>tags_v2</c>. Missing ids and unenriched rows simply contribute
    /// no edges.
    /// </summary>
    public async Task<IReadOnlyList<MangaBakaMetadataService.SeriesTagEdge>> GetTagsForSeriesAsync(
        IEnumerable<int> seriesIds,
        CancellationToken cancellationToken = default)
    {
        var idList = seriesIds.Where(static id => id > 0).Distinct().ToArray();
        if (idList.Length == 0)
        {
            return Array.Empty<MangaBakaMetadataService.SeriesTagEdge>();
        }

        var configuredState = await GetConfiguredDatabaseStateAsync(cancellationToken);
        if (!configuredState.IsAvailable || string.IsNullOrWhiteSpace(configuredState.NormalizedPath))
        {
            return Array.Empty<MangaBakaMetadataService.SeriesTagEdge>();
        }

        await using var connection = CreateConnection(configuredState.NormalizedPath, SqliteOpenMode.ReadOnly);
        await connection.OpenAsync(cancellationToken);
        // Eight edges per series is only an initial capacity guess; the list grows as needed.
        var edges = new List<MangaBakaMetadataService.SeriesTagEdge>(idList.Length * 8);
        foreach (var chunk in idList.Chunk(MaxLookupChunkSize))
        {
            await using var command = connection.CreateCommand();
            var parameterNames = new List<string>(chunk.Length);
            for (var index = 0; index < chunk.Length; index++)
            {
                var parameterName = $"$id{index}";
                parameterNames.Add(parameterName);
                command.Parameters.AddWithValue(parameterName, chunk[index]);
            }

            command.CommandText = $"""
SELECT id, genres, genres_v2, tags_v2
FROM series
WHERE state = 'active'
  AND id IN ({string.Join(", ", parameterNames)});
""";

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var seriesId = reader.GetInt32(0);
                var genresV2 = MangaBakaTitleSelector.ParseJsonStringList(GetStringOrNull(reader, "genres_v2"));
                var legacyGenres = MangaBakaTitleSelector.ParseJsonStringList(GetStringOrNull(reader, "genres"));
                // The legacy genres column is used only when genres_v2 parses to an empty list.
                // For example, genres_v2 "[]" with genres '["Action"]' yields one Action edge.
                var genres = genresV2.Count > 0 ? genresV2 : legacyGenres;
                foreach (var genre in genres)
                {
                    edges.Add(new MangaBakaMetadataService.SeriesTagEdge(seriesId, MangaBakaMetadataService.TagKindGenre, genre, null));
                }

                // Each theme edge carries the theme's name and category from the parsed tags_v2
                // value; genre edges carry a null category.
                foreach (var candidate in ParseRenderableThemes(GetStringOrNull(reader, "tags_v2"), null))
                {
                    edges.Add(new MangaBakaMetadataService.SeriesTagEdge(
                        seriesId, MangaBakaMetadataService.TagKindTheme, candidate.Theme.Name, candidate.Theme.Category));
                }
            }
        }

        return edges;
    }

    /// <summary>
    /// "Displayed rating" for the rating compendium: a whole number on a 1–100 scale. The
    /// MangaBaka <c>rating</c> value is rounded; null, zero, negative and out-of-range values map
    /// to no displayed rating, never to a misleading value.
    /// </summary>
    public static int? ToDisplayedRating(double? rating)
    {
        // Examples: null, 0 or -3 give null; 0.4 rounds to 0 and gives null; 87.5 rounds to 88
        // (Math.Round uses round-half-to-even); 100.6 rounds to 101, which is out of range and
        // gives null.
        if (rating == null || rating <= 0)
        {
            return null;
        }

        var displayed = (int)Math.Round(rating.Value);
        return displayed is < 1 or > 100 ? null : displayed;
    }

    public async Task<PopularitySnapshotBuild> BuildPopularitySnapshotsAsync(
        int limit,
        CancellationToken cancellationToken = default)
    {
        // A limit of 0 becomes 1 and 500 becomes 200, which bounds each shelf's queue size.
        limit = Math.Clamp(limit, 1, 200);
        var configuredState = await GetConfiguredDatabaseStateAsync(cancellationToken);
        if (!configuredState.IsAvailable || string.IsNullOrWhiteSpace(configuredState.NormalizedPath))
        {
            return PopularitySnapshotBuild.Empty;
        }

        var periodKeys = PopularityHistorySuffixes;
        // Each shelf is keyed by period and type. The AllPopularityTypesKey entry holds global
        // history values, and the other keys hold each type's own history values.
        var shelves = new Dictionary<(string PeriodKey, string TypeKey), PriorityQueue<int, PopularityRank>>();
        // Ordinal sorting gives a stable order for the returned type list. A type is added only
        // when it has at least one positive type-history value.
        var availableTypes = new SortedSet<string>(StringComparer.Ordinal);

        // Read-open existing databases only, so this build never applies DDL.
        await using var connection = CreateConnection(configuredState.NormalizedPath, SqliteOpenMode.ReadOnly);
        await connection.OpenAsync(cancellationToken);
        await using (var command = connection.CreateCommand())
        {
            // Top-block extraction: each shelf needs only its current best series. The priority
            // queue keeps the active cardinality bounded while the whole table is streamed once.
            command.CommandText = $"""
SELECT
    id,
    LOWER(TRIM(type)) AS normalized_type,
    {string.Join(",\n    ", periodKeys.Select(static suffix => "popularity_global_history_" + suffix))},
    {string.Join(",\n    ", periodKeys.Select(static suffix => "popularity_type_history_" + suffix))}
FROM series
WHERE state = 'active';
""";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Cancellation is checked on every row because this reads every active row in the
                // table.
                cancellationToken.ThrowIfCancellationRequested();
                var seriesId = reader.GetInt32(0);
                // The SQL already trims and lowercases the type; a blank result becomes null, so
                // that row counts only toward the global shelves.
                var type = reader.IsDBNull(1) ? null : reader.GetString(1);
                if (string.IsNullOrWhiteSpace(type))
                {
                    type = null;
                }

                for (var periodIndex = 0; periodIndex < periodKeys.Length; periodIndex++)
                {
                    // Column layout is id, type, then one global column per period, then one type
                    // column per period, so the global value for period i sits at 2 + i and the
                    // type value at 2 + periodKeys.Length + i.
                    if (TryReadPositiveInt(reader, 2 + periodIndex) is { } globalHistory)
                    {
                        EnqueueBounded(
                            shelves,
                            (periodKeys[periodIndex], AllPopularityTypesKey),
                            seriesId,
                            globalHistory,
                            limit);
                    }

                    // Rows with no type, or with a missing or non-positive type-history value for
                    // this period, are skipped for the type shelf, though they may still count
                    // toward the global shelf.
                    if (type is not null &&
                        TryReadPositiveInt(reader, 2 + periodKeys.Length + periodIndex) is { } typeHistory)
                    {
                        availableTypes.Add(type);
                        EnqueueBounded(shelves, (periodKeys[periodIndex], type), seriesId, typeHistory, limit);
                    }
                }
            }
        }

        if (shelves.Count == 0)
        {
            return PopularitySnapshotBuild.Empty;
        }

        // Draining each queue empties it and yields ids in the order set by the PopularityRank
        // comparison. Reversing the list puts the entries in the opposite order, so the queue's
        // last-out item comes first.
        var rankedByShelf = shelves.ToDictionary(
            static shelf => shelf.Key,
            static shelf =>
            {
                var entries = new List<int>(shelf.Value.Count);
                while (shelf.Value.TryDequeue(out var seriesId, out _))
                {
                    entries.Add(seriesId);
                }

                entries.Reverse();
                return entries;
            });

        // A single metadata lookup covers the distinct ids from all shelves; no libraryId is
        // passed, so titles use the languages configured for library 0.
        var combinedIds = rankedByShelf.Values.SelectMany(static entries => entries).Distinct().ToArray();
        var metadata = await GetSeriesByIdsAsync(combinedIds, cancellationToken: cancellationToken);
        var shelfSnapshots = new List<PopularityShelfSnapshot>(rankedByShelf.Count);
        foreach (var ((periodKey, typeKey), rankedIds) in rankedByShelf)
        {
            // Ids with no metadata row are dropped while rank order is kept. A blank title falls
            // back to "MangaBaka series {id}", and the content rating is trimmed and lowercased.
            var entries = rankedIds
                .Where(metadata.ContainsKey)
                .Select(seriesId =>
                {
                    var series = metadata[seriesId];
                    return new DiscoverPopularityEntry(
                        series.Id,
                        string.IsNullOrWhiteSpace(series.Title) ? $"MangaBaka series {series.Id}" : series.Title,
                        series.Year,
                        series.Type,
                        series.CoverImageUrl,
                        string.IsNullOrWhiteSpace(series.ContentRating)
                            ? null
                            : series.ContentRating.Trim().ToLowerInvariant());
                })
                .ToArray();
            // Shelves whose ids all lacked metadata are left out of the snapshot.
            if (entries.Length > 0)
            {
                shelfSnapshots.Add(new PopularityShelfSnapshot(periodKey, typeKey, entries));
            }
        }

        return new PopularitySnapshotBuild(shelfSnapshots, availableTypes.ToArray());
    }
}
