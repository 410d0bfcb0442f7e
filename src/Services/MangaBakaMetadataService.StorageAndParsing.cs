/*
 * Supports reading a MangaBaka SQLite dump. It finds which of three series-table indexes are
 * missing and supplies the CREATE statement for each one. It opens the dump read-write, falling
 * back to read-only, and builds cache keys that pair the normalized path with the file's
 * last-write ticks, so replacing the dump produces fresh keys. It also places and unpacks a
 * managed copy of the dump from a zstd archive and compares SHA-1 checksums. Finally, it turns
 * query rows into SeriesMetadataMatch objects and JSON columns into ranked, capped lists of
 * themes, links and relationships.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SharpCompress.Common;
using SharpCompress.Readers;
using ZstdSharp;

namespace KavitaDiscordWeb.Services;

public partial class MangaBakaMetadataService
{
        /// <summary>
        /// Asks sqlite_master which of the three known index names exist on the series table and
        /// returns the absent ones. Each returned name is one of the constants GetCreateIndexSql
        /// accepts. An empty list means all three indexes are present.
        /// </summary>
        private static async Task<IReadOnlyList<string>> GetMissingIndexNamesAsync(
                SqliteConnection connection,
                CancellationToken cancellationToken
        )
        {
                // Case-insensitive to match SQLite, which treats identifiers without regard to
                // case.
                HashSet<string> existingIndexes = new(StringComparer.OrdinalIgnoreCase);
                await using SqliteCommand command = connection.CreateCommand();
                // The tbl_name filter means an index with one of these names on another table does
                // not count as present.
                command.CommandText = """

SELECT name
FROM sqlite_master
WHERE type = 'index'
  AND tbl_name = 'series'
            AND name IN ($sourceAniListIndex, $sourceMalIndex, $mergedWithIndex);
""";
                command.Parameters.AddWithValue("$sourceAniListIndex", SourceAniListIdIndexName);
                command.Parameters.AddWithValue("$sourceMalIndex", SourceMyAnimeListIdIndexName);
                command.Parameters.AddWithValue("$mergedWithIndex", MergedWithEffectiveIndexName);

                await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                        existingIndexes.Add(reader.GetString(0));
                }

                List<string> missingIndexes = new(capacity: 3);
                // Walking a fixed array keeps the returned names in a stable order, whatever order
                // SQLite reports rows in.
                foreach (string indexName in new[]
                         {
                                 SourceAniListIdIndexName,
                                 SourceMyAnimeListIdIndexName,
                                 MergedWithEffectiveIndexName,
                         })
                {
                        if (!existingIndexes.Contains(indexName))
                        {
                                missingIndexes.Add(indexName);
                        }
                }

                return missingIndexes;
        }

        /// <summary>
        /// Maps a known index name to its DDL and throws for any other name. IF NOT EXISTS makes
        /// the statement harmless if the index appears between the check and the creation. The
        /// merged-with index is a partial expression index: SQLite only uses it for queries that
        /// filter on the same CAST(merged_with AS INTEGER) expression with a WHERE clause implying
        /// state = 'merged'.
        /// </summary>
        private static string GetCreateIndexSql(string indexName)
        {
                return indexName switch
                {
                        SourceAniListIdIndexName => """
CREATE INDEX IF NOT EXISTS "IX_series_source_anilist_id" ON series (source_anilist_id);
""",
                        SourceMyAnimeListIdIndexName => """
CREATE INDEX IF NOT EXISTS "IX_series_source_my_anime_list_id" ON series (source_my_anime_list_id);
""",
                        MergedWithEffectiveIndexName => """
CREATE INDEX IF NOT EXISTS "IX_series_merged_with_effective" ON series (CAST(merged_with AS INTEGER)) WHERE state = 'merged';
""",
                        _ => throw new InvalidOperationException($"Unknown MangaBaka index name: {indexName}"),
                };
        }

        /// <summary>
        /// Tries read-write first and falls back to read-only when SQLite refuses, for example on a
        /// read-only file or directory. ReadWrite mode does not create a missing file, so a
        /// nonexistent path fails both attempts. The exception from the read-only open then reaches
        /// the caller.
        /// </summary>
        private async Task<SqliteConnection> OpenConnectionAsync(string normalizedPath, CancellationToken cancellationToken)
        {
                try
                {
                        SqliteConnection readWriteConnection = CreateConnection(normalizedPath, SqliteOpenMode.ReadWrite);
                        await readWriteConnection.OpenAsync(cancellationToken);
                        return readWriteConnection;
                }
                catch (SqliteException exception)
                {
                        _logger.LogWarning(
                                exception,
                                "Opening MangaBaka dump {DatabasePath} in read-write mode failed. Falling back to read-only access.",
                                normalizedPath
                        );
                }

                SqliteConnection readOnlyConnection = CreateConnection(normalizedPath, SqliteOpenMode.ReadOnly);
                await readOnlyConnection.OpenAsync(cancellationToken);
                return readOnlyConnection;
        }

        /// <summary>
        /// A null or blank path becomes an empty string, and a path GetFullPath rejects falls back
        /// to its trimmed raw form. A missing file contributes 0 ticks. Once the file appears or is
        /// rewritten the ticks change, so earlier validation results are no longer found under the
        /// new key.
        /// </summary>
        private static string BuildValidationCacheKey(string configuredPath)
        {
                string normalizedPath = TryNormalizePath(configuredPath) ?? configuredPath?.Trim() ?? string.Empty;
                long lastWriteTicks = TryGetLastWriteTimeTicks(normalizedPath);
                return $"mangabaka-validation::{normalizedPath}::{lastWriteTicks}";
        }

        /// <summary>
        /// Expects an already normalized path. The embedded last-write ticks tie the cached index
        /// state to one version of the file.
        /// </summary>
        private static string BuildIndexCacheKey(string normalizedPath)
        {
                long lastWriteTicks = TryGetLastWriteTimeTicks(normalizedPath);
                return $"mangabaka-indexes::{normalizedPath}::{lastWriteTicks}";
        }

        /// <summary>
        /// Same scheme as the other keys: rewriting the dump changes the ticks and so orphans any
        /// cached title lookup built from the old file.
        /// </summary>
        private static string BuildTitleLookupCacheKey(string normalizedPath)
        {
                long lastWriteTicks = TryGetLastWriteTimeTicks(normalizedPath);
                return $"mangabaka-title-lookup::{normalizedPath}::{lastWriteTicks}";
        }

        /// <summary>
        /// Builds a key for one batch of lookups: each item's identifying fields plus its library's
        /// languages are serialized and hashed. Sorting by SeriesId then LibraryId makes the key
        /// independent of input order, so items (5,1),(2,1) and (2,1),(5,1) produce the same key.
        /// SHA-256 keeps the key a fixed 64 hex characters regardless of batch size.
        /// </summary>
        private static string BuildMatchCacheKey(
                string normalizedPath,
                IReadOnlyCollection<SeriesMetadataLookupItem> seriesItems,
                IReadOnlyDictionary<int, IReadOnlyList<string>> languagesByLibrary
        )
        {
                StringBuilder payload = new();
                foreach (SeriesMetadataLookupItem seriesItem in seriesItems.OrderBy(seriesItem => seriesItem.SeriesId).ThenBy(seriesItem => seriesItem.LibraryId))
                {
                        // The language list is joined in its stored order, so the same languages
                        // in a different order give a different key. A library with no entry
                        // contributes "lang:|".
                        payload.Append("lang:")
                               .Append(string.Join(',', ResolveItemLanguages(languagesByLibrary, seriesItem.LibraryId)))
                               .Append('|');
                        // Null strings are written as empty, so null and "" give the same key. The
                        // '|' and newline separators keep adjacent fields from running together.
                        payload.Append(seriesItem.SeriesId)
                               .Append('|')
                               .Append(seriesItem.LibraryId)
                               .Append('|')
                               .Append(seriesItem.MangaBakaId)
                               .Append('|')
                               .Append(seriesItem.AniListId)
                               .Append('|')
                               .Append(seriesItem.MalId)
                               .Append('|')
                               .Append(seriesItem.SeriesName ?? string.Empty)
                               .Append('|')
                               .Append(seriesItem.LocalizedName ?? string.Empty)
                               .Append('|')
                               .Append(seriesItem.OriginalName ?? string.Empty)
                               .Append('|')
                               .Append(seriesItem.SortName ?? string.Empty)
                               .Append('|')
                               .Append(seriesItem.DiscoveryTitle ?? string.Empty)
                               .Append('\n');
                }

                // Convert.ToHexString yields uppercase hex.
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(payload.ToString()));
                string hashValue = Convert.ToHexString(hash);
                // The dump's ticks are added outside the hash, so a rewritten dump invalidates
                // every cached match batch for that path.
                return $"mangabaka-matches::{normalizedPath}::{TryGetLastWriteTimeTicks(normalizedPath)}::{hashValue}";
        }

        /// <summary>
        /// Returns an absolute path, or null for blank input or any path GetFullPath rejects. A
        /// relative path resolves against the process's current directory, not the content root.
        /// </summary>
        private static string TryNormalizePath(string rawPath)
        {
                if (string.IsNullOrWhiteSpace(rawPath))
                {
                        return null;
                }

                try
                {
                        return Path.GetFullPath(rawPath.Trim());
                }
                catch (Exception)
                {
                        return null;
                }
        }

        /// <summary>
        /// A library without configured languages gets an empty list rather than null, so callers
        /// can join or enumerate it directly.
        /// </summary>
        private static IReadOnlyList<string> ResolveItemLanguages(
                IReadOnlyDictionary<int, IReadOnlyList<string>> languagesByLibrary,
                int libraryId
        )
        {
                return languagesByLibrary.TryGetValue(libraryId, out IReadOnlyList<string> languages) ? languages : Array.Empty<string>();
        }

        /// <summary>
        /// 0 stands for "no file", which keeps keys built before the file exists distinct from keys
        /// built afterwards.
        /// </summary>
        private static long TryGetLastWriteTimeTicks(string normalizedPath)
        {
                if (string.IsNullOrWhiteSpace(normalizedPath) || !File.Exists(normalizedPath))
                {
                        return 0;
                }

                return File.GetLastWriteTimeUtc(normalizedPath).Ticks;
        }

        /// <summary>
        /// Returns 0 for a blank path, a missing file or an IOException while reading its size.
        /// Only IOException is caught here, so other exceptions reach the caller. A real empty file
        /// also reports 0.
        /// </summary>
        private static long TryGetFileLength(string normalizedPath)
        {
                if (string.IsNullOrWhiteSpace(normalizedPath) || !File.Exists(normalizedPath))
                {
                        return 0;
                }

                try
                {
                        return new FileInfo(normalizedPath).Length;
                }
                catch (IOException)
                {
                        return 0;
                }
        }

        /// <summary>
        /// Puts the managed dump in a "mangabaka" folder beside the app's own SQLite database. For
        /// example, Data Source=data/app.db with content root /srv/app gives
        /// /srv/app/data/mangabaka. A relative data source resolves against the content root.
        /// </summary>
        private string ResolveManagedDatabaseDirectory()
        {
                string connectionString = _configuration.GetConnectionString("AppConnection");
                if (!string.IsNullOrWhiteSpace(connectionString))
                {
                        try
                        {
                                SqliteConnectionStringBuilder builder = new(connectionString);
                                if (!string.IsNullOrWhiteSpace(builder.DataSource))
                                {
                                        string databasePath = builder.DataSource;
                                        if (!Path.IsPathRooted(databasePath))
                                        {
                                                databasePath = Path.GetFullPath(databasePath, _environment.ContentRootPath);
                                        }

                                        string databaseDirectory = Path.GetDirectoryName(databasePath);
                                        if (!string.IsNullOrWhiteSpace(databaseDirectory))
                                        {
                                                return Path.Combine(databaseDirectory, "mangabaka");
                                        }
                                }
                        }
                        catch (Exception)
                        {
                        }
                }

                // Reached when the connection string is missing or unparsable, or has no data
                // source or directory. The folder then sits directly under the content root.
                return Path.Combine(_environment.ContentRootPath, "mangabaka");
        }

        /// <summary>
        /// Streams the zstd archive straight into the destination file without buffering the whole
        /// dump in memory. FileMode.Create truncates any existing file, and FileShare.None keeps
        /// other openers out while writing. A cancelled or failed copy leaves whatever bytes were
        /// already written at destinationPath.
        /// </summary>
        private static async Task DecompressManagedDatabaseAsync(
                string archivePath,
                string destinationPath,
                CancellationToken cancellationToken
        )
        {
                await using FileStream archiveStream = new(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
                await using ZstdSharp.DecompressionStream decompressionStream = new(archiveStream);
                await using FileStream destinationStream = new(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
                await decompressionStream.CopyToAsync(destinationStream, cancellationToken);
        }

        /// <summary>
        /// Hashes the file as a stream and returns 40 lowercase hex characters. That is the same
        /// form NormalizeSha1Checksum produces, so the two can be compared with plain string
        /// equality.
        /// </summary>
        private static async Task<string> ComputeSha1ChecksumAsync(string filePath, CancellationToken cancellationToken)
        {
                await using FileStream fileStream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
                using SHA1 sha1 = SHA1.Create();
                byte[] hash = await sha1.ComputeHashAsync(fileStream, cancellationToken);
                return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Accepts checksum text such as sha1sum output, where the hash is followed by whitespace
        /// and a file name. Only the first token is kept. Returns null unless that token is exactly
        /// 40 hex digits; otherwise it returns the token lowercased for comparison.
        /// </summary>
        private static string NormalizeSha1Checksum(string rawChecksum)
        {
                if (string.IsNullOrWhiteSpace(rawChecksum))
                {
                        return null;
                }

                // Passing a null separator array splits on any whitespace, including tabs and
                // newlines.
                string firstToken = rawChecksum.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (string.IsNullOrWhiteSpace(firstToken) || firstToken.Length != 40 || firstToken.Any(character => !Uri.IsHexDigit(character)))
                {
                        return null;
                }

                return firstToken.ToLowerInvariant();
        }

        /// <summary>
        /// Reads columns by name, so every query feeding this method must select all of the named
        /// columns. Genres come from genres_v2 when that list is non-empty; otherwise the older
        /// genres column is used. Titles are parsed with no preferred languages.
        /// </summary>
        private static SeriesMetadataMatch ReadMatch(SqliteDataReader reader, string matchMethod)
        {
                IReadOnlyList<string> genresV2 = MangaBakaTitleSelector.ParseJsonStringList(GetStringOrNull(reader, "genres_v2"));
                IReadOnlyList<string> genres = MangaBakaTitleSelector.ParseJsonStringList(GetStringOrNull(reader, "genres"));
                MangaBakaTitleSelector.SeriesTitles titles = MangaBakaTitleSelector.Parse(
                        GetStringOrNull(reader, "titles"),
                        Array.Empty<string>()
                );

                return new SeriesMetadataMatch
                {
                        Id = GetInt(reader, "id"),
                        TitleEntries = titles.Entries,
                        Title = titles.Title,
                        NativeTitle = titles.NativeTitle,
                        RomanizedTitle = titles.RomanizedTitle,
                        SourceAniListId = GetNullableInt(reader, SourceAniListIdColumnName),
                        SourceMyAnimeListId = GetNullableInt(reader, SourceMyAnimeListIdColumnName),
                        CoverImageUrl = GetPreferredCoverUrl(reader),
                        Year = GetNullableInt(reader, "year"),
                        Status = GetStringOrNull(reader, "status"),
                        Type = GetStringOrNull(reader, "type"),
                        Rating = GetNullableDouble(reader, "rating"),
                        HasAnime = GetNullableBoolean(reader, "has_anime"),
                        ContentRating = GetStringOrNull(reader, "content_rating"),
                        FinalVolume = GetStringOrNull(reader, "final_volume"),
                        FinalChapter = GetStringOrNull(reader, "final_chapter"),
                        TotalChapters = GetStringOrNull(reader, "total_chapters"),
                        PublishedStartDate = GetStringOrNull(reader, "published_start_date"),
                        PublishedEndDate = GetStringOrNull(reader, "published_end_date"),
                        Genres = genresV2.Count > 0 ? genresV2 : genres,
                        Publishers = MangaBakaTitleSelector.ParseJsonStringList(GetStringOrNull(reader, "publishers")),
                        Authors = MangaBakaTitleSelector.ParseJsonStringList(GetStringOrNull(reader, "authors")),
                        Artists = MangaBakaTitleSelector.ParseJsonStringList(GetStringOrNull(reader, "artists")),
                        AlternateTitles = titles.AlternateTitles,
                        Description = MangaBakaTitleSelector.NormalizeText(GetStringOrNull(reader, "description")),
                        MatchMethod = matchMethod,
                };
        }

        /// <summary>
        /// Keeps only JSON items with a non-blank name that is not excluded, a weight of "core" or
        /// "defining", and neither is_spoiler nor is_genre set to true. A missing flag counts as
        /// not set. Core gets rank 0 and defining rank 1. Malformed JSON or a non-array root yields
        /// an empty list rather than a partial one. Exclusion follows the comparer of the set
        /// passed in.
        /// </summary>
        internal static IReadOnlyList<ThemeCandidate> ParseRenderableThemes(
                string rawJson,
                IReadOnlySet<string> excludedNames = null
        )
        {
                if (string.IsNullOrWhiteSpace(rawJson))
                {
                        return Array.Empty<ThemeCandidate>();
                }

                List<ThemeCandidate> themes = new();
                try
                {
                        using JsonDocument document = JsonDocument.Parse(rawJson);
                        if (document.RootElement.ValueKind != JsonValueKind.Array)
                        {
                                return Array.Empty<ThemeCandidate>();
                        }

                        foreach (JsonElement item in document.RootElement.EnumerateArray())
                        {
                                string name = GetJsonString(item, "name");
                                string weight = GetJsonString(item, "weight");
                                if (string.IsNullOrWhiteSpace(name)
                                    || (excludedNames != null && excludedNames.Contains(name))
                                    || weight is not ("core" or "defining")
                                    || GetJsonBoolean(item, "is_spoiler") == true
                                    || GetJsonBoolean(item, "is_genre") == true)
                                {
                                        continue;
                                }

                                // The category is the first segment of name_path. For example,
                                // "Setting > Historical" gives "Setting". A missing or blank path,
                                // or one made only of separators, falls back to "Other".
                                string category = GetJsonString(item, "name_path")?.Split('>', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault() ?? "Other";
                                // A missing series_count becomes int.MaxValue, so themes without a
                                // count sort after every counted theme.
                                int seriesCount = GetJsonInteger(item, "series_count") ?? int.MaxValue;
                                themes.Add(new ThemeCandidate(new SeriesTheme(name, category), weight == "core" ? 0 : 1, seriesCount));
                        }
                }
                catch (JsonException)
                {
                        return Array.Empty<ThemeCandidate>();
                }

                return themes;
        }

        /// <summary>
        /// Picks up to 8 themes. Candidates are ordered by weight rank, then ascending series_count
        /// (rarer themes first), then name. All core themes are taken before any defining ones.
        /// </summary>
        internal static IReadOnlyList<SeriesTheme> ParseDetailThemes(
                string rawJson,
                IReadOnlySet<string> excludedNames = null
        )
        {
                IReadOnlyList<ThemeCandidate> candidates = ParseRenderableThemes(rawJson, excludedNames);
                if (candidates.Count == 0)
                {
                        return Array.Empty<SeriesTheme>();
                }

                ThemeCandidate[] orderedCandidates = candidates
                        .OrderBy(candidate => candidate.WeightRank)
                        .ThenBy(candidate => candidate.SeriesCount)
                        .ThenBy(candidate => candidate.Theme.Name, StringComparer.OrdinalIgnoreCase)
                        .ToArray();

                List<SeriesTheme> themes = new(capacity: 8);
                HashSet<string> usedNames = new(StringComparer.OrdinalIgnoreCase);
                HashSet<string> usedCategories = new(StringComparer.OrdinalIgnoreCase);

                // Each rank gets two passes. The first takes at most one theme per category; the
                // second fills remaining slots with unused names regardless of category. For
                // example, core A and B both in "Setting" and defining C in "Tone" give A, then B,
                // then C.
                foreach (int weightRank in new[] { 0, 1 })
                {
                        foreach (ThemeCandidate candidate in orderedCandidates.Where(candidate => candidate.WeightRank == weightRank))
                        {
                                // Short-circuit order matters: the name is recorded only after the
                                // category is accepted as new.
                                if (!usedCategories.Add(candidate.Theme.Category) || !usedNames.Add(candidate.Theme.Name))
                                {
                                        continue;
                                }

                                themes.Add(candidate.Theme);
                                if (themes.Count == 8)
                                {
                                        return themes;
                                }
                        }

                        // This fill pass ignores categories, but a name already taken in the first
                        // pass is still skipped.
                        foreach (ThemeCandidate candidate in orderedCandidates.Where(candidate => candidate.WeightRank == weightRank))
                        {
                                if (!usedNames.Add(candidate.Theme.Name))
                                {
                                        continue;
                                }

                                themes.Add(candidate.Theme);
                                if (themes.Count == 8)
                                {
                                        return themes;
                                }
                        }
                }

                return themes;
        }

        /// <summary>
        /// Returns up to 4 external links. Only "publisher" and "webplatform" items with absolute
        /// http or https URLs are kept. The display name falls back from name_display to name to
        /// the URL's host, and the URL is stored in its normalized AbsoluteUri form.
        /// </summary>
        internal static IReadOnlyList<SeriesExternalLink> ParseDetailLinks(
                string rawJson,
                IReadOnlyList<string> preferredLanguages
        )
        {
                if (string.IsNullOrWhiteSpace(rawJson))
                {
                        return Array.Empty<SeriesExternalLink>();
                }

                List<(SeriesExternalLink link, int LanguageGroup, int LanguageRank, int TypeRank)> candidates = new();
                try
                {
                        using JsonDocument document = JsonDocument.Parse(rawJson);
                        if (document.RootElement.ValueKind != JsonValueKind.Array)
                        {
                                return Array.Empty<SeriesExternalLink>();
                        }

                        foreach (JsonElement item in document.RootElement.EnumerateArray())
                        {
                                string type = GetJsonString(item, "type");
                                string url = GetJsonString(item, "url");
                                if (type is not ("publisher" or "webplatform")
                                    || !Uri.TryCreate(url, UriKind.Absolute, out Uri parsedUrl)
                                    || (parsedUrl.Scheme != Uri.UriSchemeHttp && parsedUrl.Scheme != Uri.UriSchemeHttps))
                                {
                                        continue;
                                }

                                string name = GetJsonString(item, "name_display")
                                              ?? GetJsonString(item, "name")
                                              ?? parsedUrl.Host;
                                string language = GetJsonString(item, "language");
                                // Only a rank above zero marks a language as preferred. Within
                                // that group, higher ranks sort first.
                                int languageRank = MangaBakaTitleSelector.GetLanguagePreferenceRank(language, preferredLanguages);
                                // Compares only the base language tag, so "en-US" and "EN" both
                                // count as English. A null language gives null here and is not
                                // English.
                                bool isEnglish = string.Equals(language?.Split('-', 2, StringSplitOptions.None)[0], "en", StringComparison.OrdinalIgnoreCase);
                                // Group 0 is a preferred language, 1 is English and 2 is anything
                                // else. With preferences ["ja"], a Japanese link beats an English
                                // one, which beats a French one.
                                int languageGroup = languageRank > 0 ? 0 : isEnglish ? 1 : 2;
                                candidates.Add((new SeriesExternalLink(name, parsedUrl.AbsoluteUri, language, type), languageGroup, languageRank, type == "publisher" ? 0 : 1));
                        }
                }
                catch (JsonException)
                {
                        return Array.Empty<SeriesExternalLink>();
                }

                List<SeriesExternalLink> ordered = new(capacity: 4);
                HashSet<string> seenNames = new(StringComparer.OrdinalIgnoreCase);
                // Ties within a language group and rank put publisher links before web platforms,
                // then sort by name.
                foreach ((SeriesExternalLink link, int _, int _, int _) in candidates
                         .OrderBy(candidate => candidate.LanguageGroup)
                         .ThenByDescending(candidate => candidate.LanguageRank)
                         .ThenBy(candidate => candidate.TypeRank)
                         .ThenBy(candidate => candidate.link.Name, StringComparer.OrdinalIgnoreCase))
                {
                        // Names are deduplicated case-insensitively, so only the best-ranked link
                        // per name survives. For example, "Viz" and "VIZ" count as one link.
                        if (!seenNames.Add(link.Name))
                        {
                                continue;
                        }

                        ordered.Add(link);
                        if (ordered.Count == 4)
                        {
                                break;
                        }
                }

                return ordered;
        }

        /// <summary>
        /// Collects related series for a detail view. It skips items with no relation type, a
        /// missing or non-positive target id, or a target equal to the source series. Relation
        /// types outside the priority table are dropped. Malformed JSON gives an empty result.
        /// </summary>
        internal static IReadOnlyList<SeriesRelationshipCandidate> ParseDetailRelationships(string rawJson, int sourceSeriesId)
        {
                if (string.IsNullOrWhiteSpace(rawJson))
                {
                        return Array.Empty<SeriesRelationshipCandidate>();
                }

                // Lower numbers rank first. Lookup ignores case, but each candidate keeps the
                // relation_type text exactly as it appeared in the JSON.
                Dictionary<string, int> priorities = new(StringComparer.OrdinalIgnoreCase)
                {
                        ["prequel"] = 0,
                        ["main_story"] = 1,
                        ["sequel"] = 2,
                        ["adaptation"] = 3,
                        ["spin_off"] = 4,
                        ["side_story"] = 5,
                        ["alternative"] = 6,
                };
                List<SeriesRelationshipCandidate> candidates = new();

                try
                {
                        using JsonDocument document = JsonDocument.Parse(rawJson);
                        if (document.RootElement.ValueKind != JsonValueKind.Array)
                        {
                                return Array.Empty<SeriesRelationshipCandidate>();
                        }

                        foreach (JsonElement item in document.RootElement.EnumerateArray())
                        {
                                string relationType = GetJsonString(item, "relation_type");
                                int? relatedSeriesId = GetJsonInteger(item, "to_series_id");
                                if (relationType == null || relatedSeriesId is not > 0 || relatedSeriesId == sourceSeriesId)
                                {
                                        continue;
                                }

                                if (priorities.TryGetValue(relationType, out int priority))
                                {
                                        candidates.Add(new SeriesRelationshipCandidate(relatedSeriesId.Value, relationType, priority));
                                }
                        }
                }
                catch (JsonException)
                {
                        return Array.Empty<SeriesRelationshipCandidate>();
                }

                // Sorting by priority before DistinctBy means each related series keeps its
                // highest-ranked relation. For example, series 12 listed as both sequel and
                // adaptation stays a sequel. At most 40 distinct series are returned, in priority
                // then id order.
                return candidates
                        .OrderBy(candidate => candidate.Priority)
                        .ThenBy(candidate => candidate.SeriesId)
                        .DistinctBy(candidate => candidate.SeriesId)
                        .Take(40)
                        .ToArray();
        }
}
