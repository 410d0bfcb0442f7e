/*
 * Handles review-time edits to ingest rows: it searches active inventory series, re-parses a row
 * by hand, stores per-entry numbering overrides for container archives, applies one series to a
 * whole top folder or to a picked cluster of rows, and ranks series suggestions. The manual parse
 * and both bulk applies share one pattern. They validate the input, load the mapping and its
 * library match context, and build a single resolution. They then stamp it onto each eligible
 * non-imported row and rebuild that row's proposed file name. Changes are tracked on _appContext
 * and written by one SaveChangesAsync at the end of each method.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services
{
    public partial class LibraryIngestService
    {
        /// <summary>
        /// Returns up to the clamped limit of distinct Kavita series for one library, using only
        /// active inventory rows that carry a Kavita series id. The active count and last scan time
        /// come from the unfiltered query, so they describe the whole library rather than the rows
        /// that match the term.
        /// </summary>
        public async Task<InventorySeriesSearchResponse> SearchInventorySeriesAsync(
            int libraryId,
            string? term,
            int take = 20,
            CancellationToken cancellationToken = default)
        {
            // For example, take 0 becomes 1 and take 200 becomes 50.
            var limit = Math.Clamp(take, 1, 50);
            var baseQuery = _appContext.LibraryInventorySeries
                .AsNoTracking()
                .Where(row => row.IsActive
                    && row.KavitaSeriesId != null
                    && row.LibraryPathMapping.LibraryId == libraryId);
            var activeCount = await baseQuery.CountAsync(cancellationToken);
            // The count is checked first, so a library with no active rows reports null instead of
            // running the max over an empty set.
            var lastScannedAtUtc = activeCount == 0
                ? (DateTime?)null
                : await baseQuery.MaxAsync(row => row.LastScannedAtUtc, cancellationToken);
            var normalizedTerm = term?.Trim();
            var query = baseQuery;
            if (!string.IsNullOrWhiteSpace(normalizedTerm))
            {
                // Both sides are lowered inside the query to give a case-insensitive substring
                // match.
                var lowered = normalizedTerm.ToLower();
                query = query.Where(row => row.DisplayName.ToLower().Contains(lowered));
            }

            // Three times the limit is fetched, for example 60 rows for a limit of 20. This leaves
            // room for the later de-duplication by series id, which can drop rows, and for the
            // prefix reordering; both work only on these alphabetically first rows.
            var rows = (await query
                .OrderBy(row => row.DisplayName)
                .Take(limit * 3)
                .Select(row => new InventorySeriesSearchResult(
                    row.KavitaSeriesId!.Value,
                    row.DisplayName,
                    row.RelativePath,
                    row.FileCount,
                    row.LastScannedAtUtc))
                .ToListAsync(cancellationToken)).AsEnumerable();

            if (!string.IsNullOrWhiteSpace(normalizedTerm))
            {
                // Names that start with the term rank first, then the rest follow
                // case-insensitively by name. For the term "one", "One Piece" sorts ahead of
                // "Berserk One".
                rows = rows
                    .OrderByDescending(row => row.DisplayName.StartsWith(normalizedTerm, StringComparison.OrdinalIgnoreCase))
                    .ThenBy(row => row.DisplayName, StringComparer.OrdinalIgnoreCase);
            }

            // DistinctBy keeps the first row per series id, so a series stored under several paths
            // shows only its best-ranked path.
            var results = rows
                .DistinctBy(row => row.KavitaSeriesId)
                .Take(limit)
                .ToList();
            return new InventorySeriesSearchResponse(results, lastScannedAtUtc, activeCount);
        }

        /// <summary>
        /// A null title becomes empty, and inner whitespace is collapsed after trimming.
        /// ApplyCorrectedParseAsync then rejects the title if it does not look usable.
        /// </summary>
        public async Task ApplyManualParseAsync(
            int ingestItemId,
            string? parsedTitle,
            string? parsedVolume,
            string? parsedChapter,
            bool isOneShot,
            CancellationToken cancellationToken = default)
        {
            var (item, mapping, context) = await LoadEditableItemContextAsync(ingestItemId, cancellationToken);
            var trimmedTitle = CollapseTitleWhitespace((parsedTitle ?? string.Empty).Trim());
            await ApplyCorrectedParseAsync(item, mapping, context, trimmedTitle, parsedVolume, parsedChapter, isOneShot, cancellationToken);
        }

        /// <summary>
        /// Sets or clears the volume and chapter override for one named entry inside a container
        /// archive. It saves the change and returns the file name that entry would now be given.
        /// </summary>
        public async Task<string> ApplyEmbeddedParseOverrideAsync(
            int ingestItemId,
            string? entryName,
            string? volume,
            string? chapter,
            bool reset,
            CancellationToken cancellationToken = default)
        {
            var item = await _appContext.LibraryIngestItems
                .Include(current => current.LibraryIngestFolderMapping)
                .FirstOrDefaultAsync(current => current.Id == ingestItemId, cancellationToken)
                ?? throw new InvalidOperationException($"Ingest row #{ingestItemId} was not found.");

            // The status is compared ignoring case, so any casing of "imported" blocks the edit.
            if (string.Equals(item.Status, "imported", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Imported ingest rows cannot be edited from review.");
            }
            if (!item.IsContainerArchive)
            {
                throw new InvalidOperationException("Only files inside a container archive have per-entry numbering to correct.");
            }

            var embeddedNames = ParseEmbeddedEntryNames(item.EmbeddedEntryNamesJson);
            // The entry name must equal a recorded name exactly, including case.
            var matchedEntry = embeddedNames.FirstOrDefault(name => string.Equals(name, entryName, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("'" + entryName + "' is not one of the files recorded inside this archive.");

            // The overrides are copied into an ordinal dictionary so that keys match entry names
            // exactly, as in the lookup above.
            var overrides = LibraryIngestEmbeddedParseOverrides.Parse(item.EmbeddedParseOverridesJson)
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            if (reset)
            {
                overrides.Remove(matchedEntry);
            }
            else
            {
                // Blank values are stored as null. An override with both values null still stays
                // in the map, unlike reset, which removes the entry.
                overrides[matchedEntry] = new LibraryIngestEmbeddedParseOverride(
                    string.IsNullOrWhiteSpace(volume) ? null : volume.Trim(),
                    string.IsNullOrWhiteSpace(chapter) ? null : chapter.Trim());
            }
            item.EmbeddedParseOverridesJson = LibraryIngestEmbeddedParseOverrides.Serialize(overrides);
            await _appContext.SaveChangesAsync(cancellationToken);

            var namingMode = await GetEffectiveNamingModeAsync(item.LibraryIngestFolderMapping, cancellationToken);
            // The series name falls back from the matched Kavita name to the proposed name and
            // then to the parsed title. After a reset the override passed is null.
            return LibraryIngestFileNaming.BuildEmbeddedProposedFileName(
                matchedEntry,
                item.MatchedKavitaSeriesName ?? item.ProposedSeriesName ?? item.ParsedTitle,
                namingMode,
                overrides.GetValueOrDefault(matchedEntry));
        }

        /// <summary>
        /// Blank or malformed JSON yields an empty list. The caller then throws because no entry
        /// name can match.
        /// </summary>
        private static IReadOnlyList<string> ParseEmbeddedEntryNames(string? embeddedEntryNamesJson)
        {
            if (string.IsNullOrWhiteSpace(embeddedEntryNamesJson))
            {
                return Array.Empty<string>();
            }

            try
            {
                return JsonSerializer.Deserialize<List<string>>(embeddedEntryNamesJson) ?? new List<string>();
            }
            catch (JsonException)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Overwrites the row's parse with the corrected values, re-runs matching on them, rebuilds
        /// the proposed file name and saves.
        /// </summary>
        private async Task ApplyCorrectedParseAsync(
            LibraryIngestItem item,
            LibraryIngestFolderMapping mapping,
            ResolvedLibraryMatchContext context,
            string parsedTitle,
            string? parsedVolume,
            string? parsedChapter,
            bool isOneShot,
            CancellationToken cancellationToken)
        {
            if (!LooksUsableParsedTitle(parsedTitle))
            {
                throw new InvalidOperationException("Enter a parsed series title with real text before re-matching this row.");
            }

            // Blank volume or chapter text is stored as null, which steers the ParsedKind choice
            // below.
            var volume = string.IsNullOrWhiteSpace(parsedVolume) ? null : parsedVolume.Trim();
            var chapter = string.IsNullOrWhiteSpace(parsedChapter) ? null : parsedChapter.Trim();

            item.ParsedTitle = parsedTitle;
            item.NormalizedParsedTitle = NormalizeLookupName(parsedTitle);
            item.ParsedVolume = volume;
            item.ParsedChapter = chapter;
            // These fields are cleared so that values from the earlier automatic parse do not
            // carry into the new match or file name.
            item.ParsedChapterEnd = null;
            item.ParsedDecimal = null;
            item.ParsedPart = null;
            item.ParsedVersion = null;
            item.ParsedChapterTitle = null;
            item.ParsedVolumeTitle = null;
            item.IsOneShot = isOneShot;
            // A one-shot always wins. Otherwise a chapter gives "chapter", a volume alone gives
            // "volume", and neither falls back to "chapter". For example, volume "3" with no
            // chapter gives "volume".
            item.ParsedKind = isOneShot
                ? "oneshot"
                : chapter != null ? "chapter"
                    : volume != null ? "volume"
                        : "chapter";

            // Resolution runs after the fields above are set, because it matches on the corrected
            // title.
            var resolution = await ResolveSingleItemAsync(item, mapping, context, cancellationToken);
            var namingMode = await GetEffectiveNamingModeAsync(mapping, cancellationToken);

            ApplyResolution(item, resolution, resolution.MatchedAtUtc);
            // The name is built after the resolution is applied, so it reflects the newly matched
            // series.
            item.ProposedFileName = BuildProposedFileName(item, namingMode);

            await _appContext.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Returns the number of rows changed. With no Kavita series id, it resolves the rows to a
        /// new series named by the given text.
        /// </summary>
        public async Task<int> ApplyFolderSeriesAsync(
            int mappingId,
            string topFolderPath,
            string seriesName,
            int? kavitaSeriesId,
            bool saveFolderMap,
            int userId,
            IReadOnlyList<int>? excludedItemIds = null,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(topFolderPath))
            {
                throw new InvalidOperationException("A top-level folder is required to apply a series to a whole folder.");
            }
            var trimmedSeriesName = (seriesName ?? string.Empty).Trim();
            // When an existing Kavita series id is given, the name may be blank, because the
            // series supplies it.
            if (!kavitaSeriesId.HasValue && !LooksUsableParsedTitle(trimmedSeriesName))
            {
                throw new InvalidOperationException("Enter a series name with real text before applying it to the folder.");
            }

            var mapping = await _appContext.LibraryIngestFolderMappings
                .FirstOrDefaultAsync(current => current.Id == mappingId, cancellationToken)
                ?? throw new InvalidOperationException($"Ingest mapping #{mappingId} was not found.");
            // A new series is allowed only when the mapping permits creating new series folders.
            if (!kavitaSeriesId.HasValue && !mapping.AllowCreateNewSeriesFolders)
            {
                throw new InvalidOperationException("This ingest mapping cannot create new series folders. Pick an existing Kavita series before applying the folder, or enable new-series folder creation in Ingest Settings.");
            }

            var contexts = await BuildMatchContextsAsync([mapping], cancellationToken);
            if (!contexts.TryGetValue(mapping.LibraryId, out var context))
            {
                throw new InvalidOperationException($"Could not load the matching context for library {mapping.LibraryId}.");
            }

            var namingMode = await GetEffectiveNamingModeAsync(mapping, cancellationToken);
            var nameOnly = !kavitaSeriesId.HasValue;
            // A single resolution and timestamp are shared by every updated row.
            var resolution = nameOnly
                ? CreateNewSeriesResolution(mapping, context, null, trimmedSeriesName, AdminAliasSource)
                : CreateManualSeriesResolution(mapping, context, kavitaSeriesId.Value);
            var matchedAtUtc = resolution.MatchedAtUtc ?? DateTime.UtcNow;
            var normalizedSeriesName = nameOnly ? NormalizeLookupName(trimmedSeriesName) : null;

            // All non-imported rows of the mapping are loaded, and the top-folder filter is
            // applied in memory below through GetTopFolderSegment.
            var items = await _appContext.LibraryIngestItems
                .Where(item => item.LibraryIngestFolderMappingId == mappingId
                    && item.Status != "imported")
                .ToListAsync(cancellationToken);

            var updated = 0;
            foreach (var item in items)
            {
                // The folder comparison is ordinal, so it must match case exactly.
                if (!string.Equals(GetTopFolderSegment(item.RelativePath), topFolderPath, StringComparison.Ordinal))
                {
                    continue;
                }
                if (excludedItemIds?.Contains(item.Id) == true)
                {
                    continue;
                }
                ApplyResolution(item, resolution, matchedAtUtc);
                // For a new series, the parsed title is replaced too, so that later matching and
                // naming use the chosen name.
                if (nameOnly)
                {
                    item.ParsedTitle = trimmedSeriesName;
                    item.NormalizedParsedTitle = normalizedSeriesName!;
                }
                item.ProposedFileName = BuildProposedFileName(item, namingMode);
                updated++;
            }

            // The folder map is upserted even when no rows were updated.
            if (saveFolderMap)
            {
                // A new series stores the typed name. An existing series stores the name from the
                // resolution when it has one.
                var folderSeriesName = nameOnly ? trimmedSeriesName : (resolution.KavitaSeriesName ?? trimmedSeriesName);
                await UpsertFolderSeriesMapAsync(mappingId, topFolderPath, folderSeriesName, kavitaSeriesId, userId, cancellationToken);
            }

            // One save at the end persists the changes tracked on all the updated rows.
            await _appContext.SaveChangesAsync(cancellationToken);
            return updated;
        }

        /// <summary>
        /// Same flow as the folder apply, but it targets an explicit set of row ids and can
        /// optionally record a title alias.
        /// </summary>
        public async Task<int> ApplyClusterSeriesAsync(
            int mappingId,
            IReadOnlyList<int> itemIds,
            string seriesName,
            int? kavitaSeriesId,
            bool saveTitleAlias,
            int userId,
            IReadOnlyList<int>? excludedItemIds = null,
            CancellationToken cancellationToken = default)
        {
            var trimmedSeriesName = (seriesName ?? string.Empty).Trim();
            if (!kavitaSeriesId.HasValue && !LooksUsableParsedTitle(trimmedSeriesName))
            {
                throw new InvalidOperationException("Enter a series name with real text before applying it to the cluster.");
            }

            // Non-positive ids, duplicates and excluded ids are removed. For example, [5, 5, 0, 7]
            // with 7 excluded leaves [5].
            var ids = itemIds
                .Where(id => id > 0)
                .Distinct()
                .Except(excludedItemIds ?? Array.Empty<int>())
                .ToList();
            if (ids.Count == 0)
            {
                throw new InvalidOperationException("Select at least one file to apply a cluster series.");
            }

            var mapping = await _appContext.LibraryIngestFolderMappings
                .FirstOrDefaultAsync(current => current.Id == mappingId, cancellationToken)
                ?? throw new InvalidOperationException($"Ingest mapping #{mappingId} was not found.");
            if (!kavitaSeriesId.HasValue && !mapping.AllowCreateNewSeriesFolders)
            {
                throw new InvalidOperationException("This ingest mapping cannot create new series folders. Pick an existing Kavita series before applying the cluster, or enable new-series folder creation in Ingest Settings.");
            }

            var contexts = await BuildMatchContextsAsync([mapping], cancellationToken);
            if (!contexts.TryGetValue(mapping.LibraryId, out var context))
            {
                throw new InvalidOperationException($"Could not load the matching context for library {mapping.LibraryId}.");
            }

            var namingMode = await GetEffectiveNamingModeAsync(mapping, cancellationToken);
            var nameOnly = !kavitaSeriesId.HasValue;
            var resolution = nameOnly
                ? CreateNewSeriesResolution(mapping, context, null, trimmedSeriesName, AdminAliasSource)
                : CreateManualSeriesResolution(mapping, context, kavitaSeriesId.Value);
            var matchedAtUtc = resolution.MatchedAtUtc ?? DateTime.UtcNow;
            var normalizedSeriesName = nameOnly ? NormalizeLookupName(trimmedSeriesName) : null;

            // Ids that belong to another mapping or to imported rows are not loaded, so the
            // returned count can be lower than the number of ids requested.
            var items = await _appContext.LibraryIngestItems
                .Where(item => item.LibraryIngestFolderMappingId == mappingId
                    && item.Status != "imported"
                    && ids.Contains(item.Id))
                .ToListAsync(cancellationToken);

            var updated = 0;
            foreach (var item in items)
            {
                ApplyResolution(item, resolution, matchedAtUtc);
                if (nameOnly)
                {
                    item.ParsedTitle = trimmedSeriesName;
                    item.NormalizedParsedTitle = normalizedSeriesName!;
                }
                item.ProposedFileName = BuildProposedFileName(item, namingMode);
                updated++;
            }

            // An alias is written only for an existing Kavita series and only when at least one
            // row loaded. The first loaded row supplies the title the alias is built from.
            if (saveTitleAlias && kavitaSeriesId.HasValue && items.Count > 0)
            {
                await UpsertTitleAliasAsync(items[0], mapping.LibraryId, kavitaSeriesId.Value,
                    resolution.KavitaSeriesName ?? trimmedSeriesName, userId, cancellationToken);
            }

            await _appContext.SaveChangesAsync(cancellationToken);
            return updated;
        }

        /// <summary>
        /// Merges inventory matches and MangaBaka matches scored against the same query and returns
        /// the top entries.
        /// </summary>
        public async Task<IReadOnlyList<IngestSeriesSuggestion>> GetSeriesSuggestionsAsync(
            int ingestItemId,
            int take = 5,
            CancellationToken cancellationToken = default)
        {
            var (item, destinationCandidates) = await LoadSuggestionContextAsync(ingestItemId, cancellationToken);
            // The query falls back to the normalized core extracted from the file name when the
            // row has no normalized parsed title.
            var query = item.NormalizedParsedTitle ?? NormalizeLookupName(MangaFilenameTokenizer.ExtractCore(item.FileName));
            if (string.IsNullOrWhiteSpace(query))
            {
                return Array.Empty<IngestSeriesSuggestion>();
            }
            var suggestions = new List<IngestSeriesSuggestion>();
            foreach (var candidate in destinationCandidates)
            {
                // Inventory rows without a Kavita series id are skipped.
                if (candidate.KavitaSeriesId is null)
                {
                    continue;
                }
                var score = TitleSimilarityScorer.Score(query, candidate.NormalizedDisplayName);
                // Only candidates that score above zero are kept.
                if (score > 0)
                {
                    suggestions.Add(new IngestSeriesSuggestion(
                        "inventory",
                        candidate.DisplayName,
                        score,
                        candidate.KavitaSeriesId,
                        MangaBakaSeriesId: null,
                        candidate.RelativePath));
                }
            }

            var mangaBakaTitles = await _mangaBakaMetadataService.FindSuggestionCandidatesAsync(
                query,
                400,
                item.LibraryIngestFolderMapping.LibraryId,
                cancellationToken);
            foreach (var candidate in mangaBakaTitles)
            {
                var score = TitleSimilarityScorer.Score(query, candidate.NormalizedTitle);
                if (score > 0)
                {
                    suggestions.Add(new IngestSeriesSuggestion(
                        "mangabaka",
                        candidate.Title,
                        score,
                        KavitaSeriesId: null,
                        MangaBakaSeriesId: candidate.SeriesId,
                        null));
                }
            }

            // Results sort by score, highest first. Ties go to the ordinal order of the source, so
            // "inventory" comes before "mangabaka". DistinctBy then keeps the highest-ranked entry
            // for each source and id pair before take is applied.
            return suggestions
                .OrderByDescending(suggestion => suggestion.Score)
                .ThenBy(suggestion => suggestion.Source, StringComparer.Ordinal)
                .DistinctBy(suggestion => (suggestion.Source, suggestion.KavitaSeriesId, suggestion.MangaBakaSeriesId))
                .Take(take)
                .ToList();
        }
    }
}
