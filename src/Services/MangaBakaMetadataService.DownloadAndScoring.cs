/*
 * Downloads a compressed SQLite copy of the MangaBaka database, verifies its SHA-1 against the
 * published checksum, decompresses and validates it, and swaps it into the managed path before
 * building lookup tables and indexes on it. It also picks the best metadata match for a series.
 * Title lookups and source-ID lookups feed candidate matches into ScoreCandidate,
 * ScoreLanguagePreference and IsBetterMatch, which rank candidates by score, then language rank,
 * then rating, then description length. FindByIdsAsync and FindBySourceIdsAsync load rows in
 * parameterised chunks. The whole download runs under ManagedDownloadLock, so concurrent callers
 * wait in turn.
 */
using System.Linq;
using Microsoft.Data.Sqlite;

namespace KavitaDiscordWeb.Services;

public partial class MangaBakaMetadataService
{
    /// <summary>
    /// Progress climbs through fixed steps: 3, then 8, then 8–72 while downloading, then 76, 84, 90
    /// and 96–100. The result's timestamp is null and its flag false when the download is skipped,
    /// and they are set only after every build step succeeds.
    /// </summary>
    public async Task<ManagedDatabaseDownloadResult> DownloadManagedDatabaseAsync(
        string existingChecksum,
        IProgress<ManagedDownloadProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        var managedDatabasePath = ResolveManagedDatabasePath();
        var managedDirectory = Path.GetDirectoryName(managedDatabasePath);
        // GetDirectoryName returns null or empty for a root or bare path, and that would leave
        // nowhere to put the temporary files.
        if (string.IsNullOrWhiteSpace(managedDirectory))
        {
            throw new InvalidOperationException("Could not resolve a writable MangaBaka storage directory.");
        }

        Directory.CreateDirectory(managedDirectory);

        // The wait happens before the try, so Release runs only after the lock was really
        // acquired; cancelling while waiting throws without releasing.
        await ManagedDownloadLock.WaitAsync(cancellationToken);
        try
        {
            ReportProgress(progress, 3, "Checking latest MangaBaka checksum...");
            var publishedChecksumResult = await GetManagedDatabasePublishedChecksumAsync(cancellationToken);
            // The published checksum is needed both to decide whether to skip and to verify the
            // archive, so without it nothing is downloaded.
            if (!publishedChecksumResult.IsAvailable || string.IsNullOrWhiteSpace(publishedChecksumResult.Checksum))
            {
                throw new InvalidOperationException(publishedChecksumResult.ErrorMessage ?? "Could not verify the latest MangaBaka checksum.");
            }

            // The check ignores case, and an empty existing checksum never skips, so a first run
            // always downloads.
            if (!string.IsNullOrWhiteSpace(existingChecksum)
                && string.Equals(existingChecksum, publishedChecksumResult.Checksum, StringComparison.OrdinalIgnoreCase))
            {
                ReportProgress(progress, 100, "This MangaBaka checksum has already been downloaded. Waiting for a new published checksum before downloading again.");
                return new ManagedDatabaseDownloadResult(
                    managedDatabasePath,
                    null,
                    publishedChecksumResult.Checksum,
                    false);
            }

            // The two temp names are unique and sit in the managed directory itself, so the final
            // move is a rename inside one folder and leftovers from other runs cannot collide.
            var tempArchivePath = Path.Combine(managedDirectory, $"{ManagedDatabaseFileName}.{Guid.NewGuid():N}.zst");
            var tempDatabasePath = Path.Combine(managedDirectory, $"{ManagedDatabaseFileName}.{Guid.NewGuid():N}.tmp");

            try
            {
                var client = _httpClientFactory.CreateClient("mangabaka");

                ReportProgress(progress, 8, "Starting MangaBaka archive download...");
                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // instead of buffered in memory.
                using var response = await client.GetAsync(
                    ManagedDatabaseDownloadUrl,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);
                // A non-success status throws here; the inner finally still removes any temp
                // files.
                response.EnsureSuccessStatusCode();

                // ContentLength is null when the server sends no length;
                // CopyArchiveWithProgressAsync then switches to its size-based progress estimate.
                var contentLength = response.Content.Headers.ContentLength;
                // These nested scopes close and flush the archive file before
                // ComputeSha1ChecksumAsync reads it back.
                await using (var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                {
                    await using (var archiveStream = new FileStream(
                                     tempArchivePath,
                                     FileMode.Create,
                                     FileAccess.Write,
                                     FileShare.None,
                                     128 * 1024,
                                     useAsync: true))
                    {
                        await CopyArchiveWithProgressAsync(
                            responseStream,
                            archiveStream,
                            contentLength,
                            progress,
                            cancellationToken);
                    }
                }

                ReportProgress(progress, 76, "Verifying downloaded archive checksum...");
                // The hash is taken over the compressed archive, since that is what the published
                // checksum is compared against.
                var actualArchiveChecksum = await ComputeSha1ChecksumAsync(tempArchivePath, cancellationToken);
                if (!string.Equals(actualArchiveChecksum, publishedChecksumResult.Checksum, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Downloaded MangaBaka archive failed checksum verification.");
                }

                ReportProgress(progress, 84, "Decompressing MangaBaka database...");
                await DecompressManagedDatabaseAsync(tempArchivePath, tempDatabasePath, cancellationToken);

                ReportProgress(progress, 90, "Validating extracted database...");
                var validation = await ValidateDatabasePathAsync(tempDatabasePath, cancellationToken);
                if (!validation.IsValid)
                {
                    throw new InvalidOperationException(validation.ErrorMessage ?? "Downloaded MangaBaka database is invalid.");
                }

                // Clearing the SQLite pools first drops pooled handles to the old file, so the
                // delete and move are not blocked by an open connection.
                SqliteConnection.ClearAllPools();
                if (File.Exists(managedDatabasePath))
                {
                    File.Delete(managedDatabasePath);
                }

                // After this move the new database is in place even if a later step throws,
                // because the finally below only deletes the temp paths.
                File.Move(tempDatabasePath, managedDatabasePath, overwrite: true);

                // Clearing again keeps the next open from reusing a pooled connection that was
                // created against the replaced file.
                SqliteConnection.ClearAllPools();
                await using var connection = await OpenConnectionAsync(managedDatabasePath, cancellationToken);

                ReportProgress(progress, 96, "Building lookup indexes...");
                var indexesReady = await EnsureLookupIndexesAsync(connection, managedDatabasePath, cancellationToken);
                if (!indexesReady)
                {
                    throw new InvalidOperationException("Downloaded MangaBaka database could not be indexed in app storage.");
                }

                ReportProgress(progress, 97, "Building title lookup table...");
                // The title function is registered on this same connection before the title lookup
                // build that runs on it.
                RegisterNormalizeTitleFunction(connection);
                await EnsureSeriesTitleLookupAsync(connection, managedDatabasePath, cancellationToken);

                ReportProgress(progress, 98, "Building creator lookup table...");
                var creatorLookupReady = await EnsureSeriesCreatorLookupAsync(connection, cancellationToken);
                if (!creatorLookupReady)
                {
                    throw new InvalidOperationException("Downloaded MangaBaka database creator lookup could not be prepared.");
                }

                ReportProgress(progress, 99, "Building ingest suggestion index...");
                var suggestionIndexReady = await EnsurePersistentSuggestFtsAsync(connection, cancellationToken);
                if (!suggestionIndexReady)
                {
                    throw new InvalidOperationException("Downloaded MangaBaka database ingest suggestion index could not be prepared.");
                }

                var updatedAt = DateTime.UtcNow;
                ReportProgress(progress, 100, "MangaBaka database download complete.");
                return new ManagedDatabaseDownloadResult(
                    managedDatabasePath,
                    updatedAt,
                    publishedChecksumResult.Checksum,
                    true);
            }
            finally
            {
                // This runs on success and on failure alike; after a successful move,
                // tempDatabasePath no longer exists, so only the archive is removed.
                if (File.Exists(tempArchivePath))
                {
                    File.Delete(tempArchivePath);
                }

                if (File.Exists(tempDatabasePath))
                {
                    File.Delete(tempDatabasePath);
                }
            }
        }
        finally
        {
            ManagedDownloadLock.Release();
        }
    }

    /// <summary>
    /// Progress with a known length is 8 + round(fraction × 64), which spans 8–72; half of the
    /// bytes gives 8 + 32 = 40. Without a length it is 12 + floor(min(MB / 12, 1) × 56); 6 MB gives
    /// 12 + 28 = 40, and it stays at 68 from 12 MB on.
    /// </summary>
    private static async Task CopyArchiveWithProgressAsync(
        Stream source,
        Stream destination,
        long? contentLength,
        IProgress<ManagedDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[128 * 1024];
        long totalBytesRead = 0;

        while (true)
        {
            // ReadAsync returns 0 only at the end of the stream, which ends the loop.
            var bytesRead = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (bytesRead == 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            totalBytesRead += bytesRead;

            // A zero Content-Length is treated like a missing one, which also avoids dividing by
            // zero.
            if (contentLength.HasValue && contentLength.Value > 0)
            {
                // The clamp keeps the percentage at or below 72 if the server sends more bytes
                // than it declared.
                var downloadFraction = Math.Clamp((double)totalBytesRead / contentLength.Value, 0, 1);
                var percent = 8 + (int)Math.Round(downloadFraction * 64);
                ReportProgress(progress, percent, $"Downloading MangaBaka archive... {downloadFraction:P0}");
            }
            else
            {
                var megabytes = totalBytesRead / (1024d * 1024d);
                var percent = 12 + (int)(Math.Min(megabytes / 12d, 1d) * 56d);
                ReportProgress(progress, percent, "Downloading MangaBaka archive...");
            }
        }
    }

    /// <summary>
    /// A null progress makes this a no-op, and out-of-range percentages are clamped to 0–100.
    /// </summary>
    private static void ReportProgress(IProgress<ManagedDownloadProgress>? progress, int percent, string message)
    {
        progress?.Report(new ManagedDownloadProgress(Math.Clamp(percent, 0, 100), message));
    }

    /// <summary>
    /// Candidate titles are looked up in the exact, normalized and compact dictionaries, candidates
    /// are merged by Id, and each is scored. Candidates scoring 0 are dropped, and ties go through
    /// IsBetterMatch. Returns null when there are no candidate titles or nothing scores.
    /// </summary>
    private static SeriesMetadataMatch? FindBestTitleMatch(
        SeriesMetadataLookupItem seriesItem,
        TitleMatchLookup titleMatches,
        IReadOnlyList<string> preferredLanguages)
    {
        var candidateTitles = BuildCandidateTitles(seriesItem);
        if (candidateTitles.Count == 0)
        {
            return null;
        }

        // Keying by Id means one series found through several dictionaries or titles is scored
        // once, with its matched lookup titles combined.
        var candidateMatches = new Dictionary<int, SeriesMetadataMatch>();

        foreach (var candidateTitle in candidateTitles)
        {
            if (titleMatches.ExactMatches.TryGetValue(candidateTitle.Value, out var exactMatches))
            {
                foreach (var match in exactMatches)
                {
                    AddScoringCandidate(candidateMatches, match);
                }
            }

            if (!string.IsNullOrWhiteSpace(candidateTitle.NormalizedValue)
                && titleMatches.NormalizedMatches.TryGetValue(candidateTitle.NormalizedValue, out var normalizedMatches))
            {
                foreach (var match in normalizedMatches)
                {
                    AddScoringCandidate(candidateMatches, match);
                }
            }

            if (!string.IsNullOrWhiteSpace(candidateTitle.CompactValue)
                && titleMatches.CompactMatches.TryGetValue(candidateTitle.CompactValue, out var compactMatches))
            {
                foreach (var match in compactMatches)
                {
                    AddScoringCandidate(candidateMatches, match);
                }
            }
        }

        SeriesMetadataMatch? bestMatch = null;
        var bestScore = 0;
        var bestLanguageRank = 0;

        foreach (var match in candidateMatches.Values)
        {
            var currentScore = ScoreCandidate(match, candidateTitles, out var matchMethod);
            if (currentScore == 0)
            {
                continue;
            }

            var currentLanguageRank = ScoreLanguagePreference(match, candidateTitles, preferredLanguages);

            // The copy records which rule produced the score, such as "Normalized Title", for the
            // caller.
            var candidateMatch = match with { MatchMethod = matchMethod };
            if (bestMatch is null || IsBetterMatch(candidateMatch, currentScore, currentLanguageRank, bestMatch, bestScore, bestLanguageRank))
            {
                bestMatch = candidateMatch;
                bestScore = currentScore;
                bestLanguageRank = currentLanguageRank;
            }
        }

        return bestMatch;
    }

    /// <summary>
    /// The first record for an Id is kept as is; later records only add their MatchedLookupTitles
    /// as a case-insensitive union. For example, ["A"] merged with ["a", "B"] becomes ["A", "B"].
    /// </summary>
    private static void AddScoringCandidate(
        IDictionary<int, SeriesMetadataMatch> candidates,
        SeriesMetadataMatch match)
    {
        if (!candidates.TryGetValue(match.Id, out var existing))
        {
            candidates[match.Id] = match;
            return;
        }

        if (match.MatchedLookupTitles.Count == 0)
        {
            return;
        }

        candidates[match.Id] = existing with
        {
            MatchedLookupTitles = existing.MatchedLookupTitles
                .Concat(match.MatchedLookupTitles)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };
    }

    /// <summary>
    /// A single match is returned without title scoring. With several, each is scored against the
    /// series titles, but a score of 0 still keeps a candidate in the running, because the ID
    /// already ties it to the series. The first candidate is always taken, because bestMatch is
    /// null at that point.
    /// </summary>
    private static SeriesMetadataMatch? FindBestSourceIdMatch(
        SeriesMetadataLookupItem seriesItem,
        IReadOnlyList<SeriesMetadataMatch> matches,
        string idMatchMethod,
        IReadOnlyList<string> preferredLanguages)
    {
        if (matches.Count == 0)
        {
            return null;
        }

        if (matches.Count == 1)
        {
            return matches[0] with { MatchMethod = idMatchMethod };
        }

        var candidateTitles = BuildCandidateTitles(seriesItem);
        SeriesMetadataMatch? bestMatch = null;
        var bestScore = -1;
        var bestLanguageRank = 0;

        foreach (var match in matches)
        {
            var score = 0;
            var contextualTitleMethod = string.Empty;
            // With no candidate titles the score stays 0, and ScoreLanguagePreference also returns
            // 0, so the choice falls to rating and then description length.
            if (candidateTitles.Count > 0)
            {
                score = ScoreCandidate(match, candidateTitles, out contextualTitleMethod);
            }

            // A title score adds the title rule to the method text; for an idMatchMethod of "X",
            // an exact title hit yields "X + Exact Title".
            var matchMethod = score > 0
                ? idMatchMethod + " + " + contextualTitleMethod
                : idMatchMethod;
            var currentLanguageRank = ScoreLanguagePreference(match, candidateTitles, preferredLanguages);

            var candidateMatch = match with { MatchMethod = matchMethod };
            if (bestMatch is null || IsBetterMatch(candidateMatch, score, currentLanguageRank, bestMatch, bestScore, bestLanguageRank))
            {
                bestMatch = candidateMatch;
                bestScore = score;
                bestLanguageRank = currentLanguageRank;
            }
        }

        return bestMatch;
    }

    /// <summary>
    /// Returns the highest language rank among the match's title entries whose title equals one of
    /// the series' candidate titles in raw, normalized or compact form. Returns 0 when there are no
    /// preferences, no entries or no candidates.
    /// </summary>
    private static int ScoreLanguagePreference(
        SeriesMetadataMatch match,
        IReadOnlyList<TitleCandidate> candidateTitles,
        IReadOnlyList<string> preferredLanguages)
    {
        if (preferredLanguages.Count == 0 || match.TitleEntries.Count == 0 || candidateTitles.Count == 0)
        {
            return 0;
        }

        var bestRank = 0;
        foreach (var titleEntry in match.TitleEntries)
        {
            var rank = MangaBakaTitleSelector.GetLanguagePreferenceRank(titleEntry.Language, preferredLanguages);
            // Entries that cannot raise the current rank are skipped before the costlier title
            // comparison.
            if (rank <= bestRank)
            {
                continue;
            }

            var normalizedTitle = NormalizeLookupTitle(titleEntry.Title);
            var compactTitle = CompactLookupTitle(titleEntry.Title);

            var matchesCandidate = candidateTitles.Any(candidateTitle =>
                string.Equals(titleEntry.Title, candidateTitle.Value, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(normalizedTitle)
                    && string.Equals(normalizedTitle, candidateTitle.NormalizedValue, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(compactTitle)
                    && string.Equals(compactTitle, candidateTitle.CompactValue, StringComparison.OrdinalIgnoreCase)));

            if (matchesCandidate)
            {
                bestRank = rank;
            }
        }

        return bestRank;
    }

    /// <summary>
    /// Compares in order: score, then language rank, then rating (a missing rating counts as
    /// lowest), then description length. A full tie returns false, so the earlier candidate is
    /// kept.
    /// </summary>
    private static bool IsBetterMatch(
        SeriesMetadataMatch candidate,
        int candidateScore,
        int candidateLanguageRank,
        SeriesMetadataMatch currentBest,
        int currentBestScore,
        int currentBestLanguageRank)
    {
        if (candidateScore != currentBestScore)
        {
            return candidateScore > currentBestScore;
        }

        if (candidateLanguageRank != currentBestLanguageRank)
        {
            return candidateLanguageRank > currentBestLanguageRank;
        }

        var candidateRating = candidate.Rating ?? double.MinValue;
        var bestRating = currentBest.Rating ?? double.MinValue;
        if (candidateRating != bestRating)
        {
            return candidateRating > bestRating;
        }

        var candidateDescription = candidate.Description?.Length ?? 0;
        var bestDescription = currentBest.Description?.Length ?? 0;
        return candidateDescription > bestDescription;
    }

    /// <summary>
    /// Each candidate title gets priorityBonus = Count − index, so earlier titles win. With 3
    /// candidates, an exact Title hit on the first scores 303 and on the third 301. Base bands run:
    /// exact title 300, romanized 200, alternate 180, native 100; normalized 90/70/60/50; compact
    /// 40/35/30/20. With many candidates the bonus can cross bands: at 25 titles, a normalized
    /// title hit on the first (115) beats an exact native hit on the last (101).
    /// </summary>
    private static int ScoreCandidate(
        SeriesMetadataMatch match,
        IReadOnlyList<TitleCandidate> candidateTitles,
        out string matchMethod)
    {
        var bestScore = 0;
        matchMethod = string.Empty;

        var normalizedTitle = NormalizeLookupTitle(match.Title);
        var normalizedRomanized = NormalizeLookupTitle(match.RomanizedTitle);
        var normalizedNative = NormalizeLookupTitle(match.NativeTitle);
        // MatchedLookupTitles, gathered in AddScoringCandidate, count as alternates, so the lookup
        // titles that found a row can also score it.
        var alternateTitles = match.AlternateTitles
            .Concat(match.MatchedLookupTitles)
            .Where(title => !string.IsNullOrWhiteSpace(title))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var normalizedAlternates = alternateTitles
            .Select(NormalizeLookupTitle)
            .Where(title => !string.IsNullOrWhiteSpace(title))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var compactTitle = CompactLookupTitle(match.Title);
        var compactRomanized = CompactLookupTitle(match.RomanizedTitle);
        var compactNative = CompactLookupTitle(match.NativeTitle);
        var compactAlternates = alternateTitles
            .Select(CompactLookupTitle)
            .Where(title => !string.IsNullOrWhiteSpace(title))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        for (var index = 0; index < candidateTitles.Count; index++)
        {
            var candidateTitle = candidateTitles[index];
            var priorityBonus = candidateTitles.Count - index;

            UpdateBestScore(match.Title, candidateTitle.Value, 300 + priorityBonus, "Exact Title", ref bestScore, ref matchMethod);
            UpdateBestScore(match.RomanizedTitle, candidateTitle.Value, 200 + priorityBonus, "Exact Romanized Title", ref bestScore, ref matchMethod);
            UpdateBestScore(match.NativeTitle, candidateTitle.Value, 100 + priorityBonus, "Exact Native Title", ref bestScore, ref matchMethod);
            UpdateBestScore(alternateTitles, candidateTitle.Value, 180 + priorityBonus, "Exact Alternate Title", ref bestScore, ref matchMethod);

            if (!string.IsNullOrWhiteSpace(candidateTitle.NormalizedValue))
            {
                UpdateBestScore(normalizedTitle, candidateTitle.NormalizedValue, 90 + priorityBonus, "Normalized Title", ref bestScore, ref matchMethod);
                UpdateBestScore(normalizedRomanized, candidateTitle.NormalizedValue, 70 + priorityBonus, "Normalized Romanized Title", ref bestScore, ref matchMethod);
                UpdateBestScore(normalizedNative, candidateTitle.NormalizedValue, 50 + priorityBonus, "Normalized Native Title", ref bestScore, ref matchMethod);
                UpdateBestScore(normalizedAlternates, candidateTitle.NormalizedValue, 60 + priorityBonus, "Normalized Alternate Title", ref bestScore, ref matchMethod);
            }

            if (!string.IsNullOrWhiteSpace(candidateTitle.CompactValue))
            {
                UpdateBestScore(compactTitle, candidateTitle.CompactValue, 40 + priorityBonus, "Compact Title", ref bestScore, ref matchMethod);
                UpdateBestScore(compactRomanized, candidateTitle.CompactValue, 30 + priorityBonus, "Compact Romanized Title", ref bestScore, ref matchMethod);
                UpdateBestScore(compactNative, candidateTitle.CompactValue, 20 + priorityBonus, "Compact Native Title", ref bestScore, ref matchMethod);
                UpdateBestScore(compactAlternates, candidateTitle.CompactValue, 35 + priorityBonus, "Compact Alternate Title", ref bestScore, ref matchMethod);
            }
        }

        // Returning before the extras means rating and description can never turn a non-match into
        // a positive score.
        if (bestScore == 0)
        {
            return 0;
        }

        if (match.Rating.HasValue)
        {
            // This adds the rating divided by 20, rounded half to even; 85 adds 4 (4.25), and 90
            // also adds 4 (4.5 rounds to even).
            bestScore += (int)Math.Round(match.Rating.Value / 20.0);
        }

        if (!string.IsNullOrWhiteSpace(match.Description))
        {
            bestScore += 2;
        }

        return bestScore;
    }

    /// <summary>
    /// Only the field value is trimmed. The best score is replaced only by a strictly higher one,
    /// so for equal scores the earlier rule or candidate title keeps its method name.
    /// </summary>
    private static void UpdateBestScore(
        string? fieldValue,
        string candidate,
        int score,
        string candidateMatchMethod,
        ref int bestScore,
        ref string bestMatchMethod)
    {
        if (string.IsNullOrWhiteSpace(fieldValue))
        {
            return;
        }

        if (string.Equals(fieldValue.Trim(), candidate, StringComparison.OrdinalIgnoreCase) && score > bestScore)
        {
            bestScore = score;
            bestMatchMethod = candidateMatchMethod;
        }
    }

    /// <summary>
    /// Every entry shares one score, so the loop stops at the first entry that raises it.
    /// </summary>
    private static void UpdateBestScore(
        IEnumerable<string> fieldValues,
        string candidate,
        int score,
        string candidateMatchMethod,
        ref int bestScore,
        ref string bestMatchMethod)
    {
        foreach (var value in fieldValues)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (!string.Equals(value.Trim(), candidate, StringComparison.OrdinalIgnoreCase) || score <= bestScore)
            {
                continue;
            }

            bestScore = score;
            bestMatchMethod = candidateMatchMethod;
            break;
        }
    }

    /// <summary>
    /// Non-positive and duplicate ids are dropped, and the rest are queried in chunks of
    /// MaxLookupChunkSize with one bound parameter each ($id0, $id1, …). Deleted series are
    /// excluded, and ids with no row are simply absent from the result.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, SeriesMetadataMatch>> FindByIdsAsync(
        SqliteConnection connection,
        IEnumerable<int> mangaBakaIds,
        CancellationToken cancellationToken)
    {
        var ids = mangaBakaIds.Where(id => id > 0).Distinct().ToArray();
        if (ids.Length == 0)
        {
            return new Dictionary<int, SeriesMetadataMatch>();
        }

        var matches = new Dictionary<int, SeriesMetadataMatch>();
        foreach (var chunk in ids.Chunk(MaxLookupChunkSize))
        {
            await using var command = connection.CreateCommand();
            var parameterNames = new List<string>(chunk.Length);
            for (var index = 0; index < chunk.Length; index++)
            {
                var parameterName = $"$id{index}";
                parameterNames.Add(parameterName);
                command.Parameters.AddWithValue(parameterName, chunk[index]);
            }

            // Only the generated parameter names are interpolated into the SQL; the id values are
            // bound.
            command.CommandText = $"""
{SeriesMetadataSelect}
WHERE series.state <> 'deleted'
  AND id IN ({string.Join(", ", parameterNames)});
""";

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var match = ReadMatch(reader, "MangaBaka ID");
                matches[match.Id] = match;
            }
        }

        return matches;
    }

    /// <summary>
    /// columnName is interpolated into the SQL, so anything other than ASCII letters, digits and
    /// underscores yields an empty result instead of a query. Rows are grouped by that column's
    /// value, and MatchMethod is left empty; FindBestSourceIdMatch sets it on what it returns.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, IReadOnlyList<SeriesMetadataMatch>>> FindBySourceIdsAsync(
        SqliteConnection connection,
        string columnName,
        IEnumerable<int> sourceIds,
        CancellationToken cancellationToken)
    {
        var ids = sourceIds.Where(id => id > 0).Distinct().ToArray();
        if (ids.Length == 0
            || string.IsNullOrEmpty(columnName)
            || !columnName.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_'))
        {
            return new Dictionary<int, IReadOnlyList<SeriesMetadataMatch>>();
        }

        var matches = new Dictionary<int, List<SeriesMetadataMatch>>();
        foreach (var chunk in ids.Chunk(MaxLookupChunkSize))
        {
            await using var command = connection.CreateCommand();
            var parameterNames = new List<string>(chunk.Length);
            for (var index = 0; index < chunk.Length; index++)
            {
                var parameterName = $"$sourceId{index}";
                parameterNames.Add(parameterName);
                command.Parameters.AddWithValue(parameterName, chunk[index]);
            }

            command.CommandText = $"""
{SeriesMetadataSelect}
WHERE series.state <> 'deleted'
  AND {columnName} IN ({string.Join(", ", parameterNames)});
""";

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // The key is read back from each row, because rows come back without a fixed order
                // relative to the chunk; null or non-positive values are skipped.
                var sourceId = GetNullableInt(reader, columnName);
                if (!sourceId.HasValue || sourceId.Value <= 0)
                {
                    continue;
                }

                var match = ReadMatch(reader, string.Empty);
                if (!matches.TryGetValue(sourceId.Value, out var bucket))
                {
                    bucket = [];
                    matches[sourceId.Value] = bucket;
                }

                // Each bucket holds a series Id at most once, even if it is read more than once.
                if (!bucket.Any(existing => existing.Id == match.Id))
                {
                    bucket.Add(match);
                }
            }
        }

        // The working lists are exposed as read-only lists keyed by source id.
        return matches.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<SeriesMetadataMatch>)pair.Value);
    }
}
