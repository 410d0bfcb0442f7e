/*
 * Builds the read and matching state for library ingest: a row projection for browsing, a grouped
 * worklist with funnel counts, per-library match contexts, and the save path for ingest folder
 * mappings. The worklist and the match contexts read both the app's database and Kavita's without
 * change tracking, and do their grouping and keying in memory. A match context gathers Kavita
 * series, active inventory folders, saved aliases and folder series maps into keyed lookups.
 * ResolveMatchWithoutRootFallback consults only those local lookups, while
 * ResolveByRemoteMangaBakaAsync asks MangaBaka about a single item. Of these methods only
 * SaveIngestFolderMappingsAsync saves changes.
 */
using System.Linq.Expressions;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    /// <summary>
    /// Kept as an expression tree so EF Core can translate it into the query's SELECT, reading the
    /// mapping's LibraryId and SourcePath through the navigation as joined columns instead of
    /// loading whole entities.
    /// </summary>
    private static readonly Expression<Func<LibraryIngestItem, IngestBrowseRowData>> BrowseRowSelector = item => new IngestBrowseRowData(
        item.Id,
        item.LibraryIngestFolderMappingId,
        item.LibraryIngestFolderMapping.LibraryId,
        item.LibraryIngestFolderMapping.SourcePath,
        item.FileName,
        item.RelativePath,
        item.FullPath,
        item.ParsedTitle,
        item.NormalizedParsedTitle,
        item.ParsedVolume,
        item.ParsedChapter,
        item.ParsedChapterEnd,
        item.ParsedDecimal,
        item.ParsedPart,
        item.ParsedVersion,
        item.ParsedKind,
        item.ParsedChapterTitle,
        item.ParsedVolumeTitle,
        item.ParsedYear,
        item.ParsedGroup,
        item.ParsedFlags,
        item.IsOneShot,
        item.Status,
        item.MatchedKavitaSeriesId,
        item.MatchedKavitaSeriesName,
        item.HasMangaBakaMatch,
        item.MangaBakaSeriesId,
        item.MangaBakaTitle,
        item.MangaBakaStatus,
        item.MatchMethod,
        item.MatchConfidence,
        item.RequiresNewSeriesFolder,
        item.ProposedSeriesName,
        item.ProposedFileName,
        item.DestinationRelativePath,
        item.DestinationFullPath,
        item.IsContainerArchive,
        item.EmbeddedFileCount,
        item.EmbeddedEntryNamesJson,
        item.EmbeddedParseOverridesJson,
        item.MatchedAtUtc,
        item.ImportedAtUtc,
        item.LastSeenAtUtc,
        item.LastScannedAtUtc,
        item.FailureMessage);

    /// <summary>
    /// Groups the filtered rows by folder, series or destination. Groups that need an answer come
    /// first; the funnel counts (pipeline, ready, needs-you, mixed) cover every group that still
    /// holds files not yet imported, whatever the status filter.
    /// </summary>
    public async Task<IngestFolderWorklistPage> GetFolderWorklistAsync(
        IngestFolderWorklistQuery query,
        CancellationToken cancellationToken = default)
    {
        // Page number and size are clamped to at least 1, so a zero or negative value gives the
        // first page and a size of one rather than a negative skip.
        var pageNumber = Math.Max(1, query.PageNumber);
        var pageSize = Math.Max(1, query.PageSize);
        var groupBy = NormalizeGroupBy(query.GroupBy);
        var jitterThreshold = await GetFolderJitterThresholdAsync(cancellationToken);
        // Only the library lookup and the option list are used here; the naming-mode resolver is
        // discarded.
        var (libraries, libraryOptions, _) = await BuildBrowseNamingContextAsync(cancellationToken);

        // Only the library and search filters are applied in the query; status filtering happens
        // in memory below, so the pipeline counts can also see rows the status checkboxes hide.
        // The series label falls back from the matched Kavita name to the proposed name, then to
        // the parsed title.
        var rows = await ApplyBrowseFilters(
                _appContext.LibraryIngestItems.AsNoTracking(),
                query.LibraryId,
                string.IsNullOrWhiteSpace(query.SearchTerm) ? null : query.SearchTerm.Trim(),
                false)
            .Select(item => new FolderRollupRow(
                item.LibraryIngestFolderMappingId,
                item.LibraryIngestFolderMapping.LibraryId,
                item.LibraryIngestFolderMapping.SourcePath,
                item.RelativePath,
                item.Status,
                item.NormalizedParsedTitle,
                item.MatchedKavitaSeriesName ?? item.ProposedSeriesName ?? item.ParsedTitle,
                item.DestinationRelativePath,
                item.RequiresNewSeriesFolder,
                item.MatchedKavitaSeriesId))
            .ToListAsync(cancellationToken);

        // Folder series maps are loaded only for mappings that occur in the rows, keyed by mapping
        // id plus top folder path; with no rows the query is skipped and an empty dictionary is
        // used.
        var mappingIds = rows.Select(row => row.MappingId).Distinct().ToList();
        var folderMapByKey = mappingIds.Count == 0
            ? new Dictionary<(int MappingId, string TopFolder), LibraryIngestFolderSeriesMap>()
            : await _appContext.LibraryIngestFolderSeriesMaps
                .AsNoTracking()
                .Where(map => mappingIds.Contains(map.LibraryIngestFolderMappingId))
                .ToDictionaryAsync(map => (map.LibraryIngestFolderMappingId, map.TopFolderPath), cancellationToken);

        // A local function so both group lists are built with the same group key, jitter
        // threshold, library lookup and folder maps.
        List<IngestFolderGroup> BuildGroups(IEnumerable<FolderRollupRow> groupRows) => groupRows
            .GroupBy(row => BuildGroupKey(row, groupBy))
            .Select(group => BuildFolderGroup(group.Key, group.ToList(), groupBy, jitterThreshold, libraries, folderMapByKey))
            .ToList();

        // Pipeline groups come from every row not yet imported, whatever the status checkboxes
        // say, so the ready, needs-you and mixed counts do not change when the filter does.
        var pipelineGroups = BuildGroups(rows.Where(row => row.Status != "imported"));
        var shownRows = rows
            .Where(row => MatchesStatusFilter(row.Status, query.IncludeMatched, query.IncludePending, query.IncludeBlocked, query.IncludeFailed, query.IncludeImported))
            .ToList();
        // Groups that need an answer come first, then mixed groups, then the rest by display name
        // ignoring case; sorting comes before paging, so each page is a slice of the whole ordered
        // list.
        var groups = BuildGroups(shownRows)
            .OrderByDescending(group => group.NeedsYouCount > 0)
            .ThenByDescending(group => group.IsMixed)
            .ThenBy(group => group.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The product is computed as a long and capped at int.MaxValue, so a huge page number
        // cannot overflow; for example, page 3 with size 25 skips 50 groups.
        var skip = (int)Math.Min(int.MaxValue, (long)(pageNumber - 1) * pageSize);
        // The total group count and file count describe the shown groups, while the ready,
        // needs-you and mixed counts and the pipeline total describe the pipeline groups.
        return new IngestFolderWorklistPage(
            groups.Skip(skip).Take(pageSize).ToList(),
            libraryOptions,
            groups.Count,
            pipelineGroups.Count(group => group.IsReady),
            pipelineGroups.Count(group => group.NeedsYouCount > 0),
            pipelineGroups.Count(group => group.IsMixed),
            shownRows.Count,
            pipelineGroups.Count,
            jitterThreshold,
            pageNumber,
            pageSize);
    }

    /// <summary>
    /// Kavita's libraries by id, as options, and each mapping's naming mode (its own valid mode,
    /// else the global preserve-original setting).
    /// </summary>
    private async Task<(Dictionary<int, IngestLibraryOption> Libraries, List<IngestLibraryOption> LibraryOptions, Func<int, string> NamingModeFor)> BuildBrowseNamingContextAsync(CancellationToken cancellationToken)
    {
        var libraryOptions = (await GetLibraryOptionsAsync(cancellationToken)).ToList();
        // ToDictionary needs each library id to appear only once among the options, or it throws.
        var libraries = libraryOptions.ToDictionary(option => option.LibraryId);
        var namingModeByMappingId = await _appContext.LibraryIngestFolderMappings
            .AsNoTracking()
            .ToDictionaryAsync(mapping => mapping.Id, mapping => mapping.NamingMode, cancellationToken);
        var preserveOriginalFilename = await GetPreserveOriginalFilenameAsync(cancellationToken);

        // An id missing from the dictionary gives null from GetValueOrDefault, so Resolve treats
        // it like a mapping with no stored mode and goes by the global setting.
        string NamingModeFor(int mappingId) => LibraryIngestNamingMode.Resolve(
            namingModeByMappingId.GetValueOrDefault(mappingId),
            preserveOriginalFilename);

        return (libraries, libraryOptions, NamingModeFor);
    }

    /// <summary>
    /// One matching snapshot per library of the given mappings: its Kavita series with their
    /// folders translated to this server's path, its active inventory folders, saved title
    /// aliases and the folder series maps of those mappings. The library's root comes from its
    /// inventory path mapping (local path, else the chosen Kavita folder), else its first Kavita
    /// folder.
    /// </summary>
    private async Task<Dictionary<int, ResolvedLibraryMatchContext>> BuildMatchContextsAsync(
        IReadOnlyList<LibraryIngestFolderMapping> mappings,
        CancellationToken cancellationToken)
    {
        // Every query below is filtered by these library or mapping ids, so one round of queries
        // serves all libraries, and the results are split per library in memory afterwards.
        var libraryIds = mappings.Select(mapping => mapping.LibraryId).Distinct().ToList();
        var mappingIds = mappings.Select(mapping => mapping.Id).ToList();
        var libraryNames = await _kavitaContext.Libraries
            .AsNoTracking()
            .Where(library => libraryIds.Contains(library.Id))
            .ToDictionaryAsync(library => library.Id, library => library.Name ?? $"Library {library.Id}", cancellationToken);
        // Ordered by id, so the fallback FirstOrDefault below picks the folder with the lowest id.
        var folderPaths = await _kavitaContext.FolderPaths
            .AsNoTracking()
            .Where(folderPath => libraryIds.Contains(folderPath.LibraryId))
            .OrderBy(folderPath => folderPath.Id)
            .ToListAsync(cancellationToken);
        // Keyed by library id, so at most one path mapping per library is expected; a second one
        // would make ToDictionaryAsync throw.
        var pathMappings = await _appContext.LibraryPathMappings
            .AsNoTracking()
            .Where(mapping => libraryIds.Contains(mapping.LibraryId))
            .ToDictionaryAsync(mapping => mapping.LibraryId, cancellationToken);
        var series = await _kavitaContext.Series
            .AsNoTracking()
            .Where(current => libraryIds.Contains(current.LibraryId))
            .ToListAsync(cancellationToken);
        // Only active inventory rows are used, and a row supplies a matched name (its display
        // name) only when it has a Kavita match.
        var inventory = await _appContext.LibraryInventorySeries
            .AsNoTracking()
            .Where(row => row.IsActive && libraryIds.Contains(row.LibraryPathMapping.LibraryId))
            .Select(row => new InventoryDestinationCandidate(
                row.Id,
                row.LibraryPathMapping.LibraryId,
                row.DisplayName,
                row.RelativePath,
                row.FullPath,
                row.KavitaSeriesId,
                row.HasKavitaMatch ? row.DisplayName : null,
                row.MangaBakaSeriesId))
            .ToListAsync(cancellationToken);
        var aliases = await _appContext.LibraryIngestTitleAliases
            .AsNoTracking()
            .Where(alias => libraryIds.Contains(alias.LibraryId))
            .ToListAsync(cancellationToken);
        var folderMaps = await _appContext.LibraryIngestFolderSeriesMaps
            .AsNoTracking()
            .Where(map => mappingIds.Contains(map.LibraryIngestFolderMappingId))
            .ToDictionaryAsync(map => (map.LibraryIngestFolderMappingId, map.TopFolderPath), cancellationToken);

        var contexts = new Dictionary<int, ResolvedLibraryMatchContext>();
        foreach (var libraryId in libraryIds)
        {
            // A library without a path mapping leaves pathMapping null, so no folder matches the
            // selected id and the first folder is used. For example, folders 4 and 9 with
            // SelectedFolderPathId 9 pick 9; with no path mapping they pick 4.
            pathMappings.TryGetValue(libraryId, out var pathMapping);
            var libraryFolders = folderPaths.Where(folderPath => folderPath.LibraryId == libraryId).ToList();
            var selectedFolder = libraryFolders.FirstOrDefault(folderPath => folderPath.Id == pathMapping?.SelectedFolderPathId)
                ?? libraryFolders.FirstOrDefault();
            // kavitaRootPath is the root as Kavita stores it; effectiveRootPath prefers the
            // mapping's local path, and CreateSeriesCandidate gets both so series folders can be
            // translated to this server's path.
            var kavitaRootPath = NormalizeExistingPath(selectedFolder?.Path);
            var effectiveRootPath = NormalizeExistingPath(pathMapping?.LocalPath) ?? kavitaRootPath;

            var seriesCandidates = series
                .Where(current => current.LibraryId == libraryId)
                .Select(current => CreateSeriesCandidate(current, kavitaRootPath, effectiveRootPath))
                .ToList();
            var inventoryCandidates = inventory.Where(candidate => candidate.LibraryId == libraryId).ToList();

            // Series are keyed by each of their name candidates and by MangaBaka id only when it
            // is positive; inventory is keyed by non-blank normalized display name and non-null
            // MangaBaka id. Aliases must have distinct normalized titles within a library, or
            // ToDictionary throws. Folder maps are kept only for mappings of this library.
            contexts[libraryId] = new ResolvedLibraryMatchContext(
                libraryId,
                libraryNames.GetValueOrDefault(libraryId) ?? $"Library {libraryId}",
                kavitaRootPath,
                effectiveRootPath,
                seriesCandidates,
                GroupByKeys(seriesCandidates, candidate => candidate.NameCandidates),
                GroupByKeys<int, KavitaSeriesCandidate>(seriesCandidates, candidate => candidate.Series.MangaBakaId > 0 ? [candidate.Series.MangaBakaId] : []),
                inventoryCandidates,
                GroupByKeys<string, InventoryDestinationCandidate>(inventoryCandidates, candidate => string.IsNullOrWhiteSpace(candidate.NormalizedDisplayName) ? [] : [candidate.NormalizedDisplayName]),
                GroupByKeys<int, InventoryDestinationCandidate>(inventoryCandidates, candidate => candidate.MangaBakaSeriesId is { } id ? [id] : []),
                aliases
                    .Where(alias => alias.LibraryId == libraryId)
                    .ToDictionary(alias => alias.NormalizedTitle, StringComparer.Ordinal),
                folderMaps
                    .Where(pair => mappings.Any(mapping => mapping.Id == pair.Key.LibraryIngestFolderMappingId && mapping.LibraryId == libraryId))
                    .ToDictionary(pair => pair.Key, pair => pair.Value));
        }

        return contexts;
    }

    /// <summary>
    /// Inverts a one-to-many key function: each value is listed under every key it yields, and a
    /// value that yields no keys is left out. For example, series A with names {x, y} and B with
    /// {y} give x → [A] and y → [A, B].
    /// </summary>
    private static IReadOnlyDictionary<TKey, IReadOnlyList<TValue>> GroupByKeys<TKey, TValue>(
        IEnumerable<TValue> values,
        Func<TValue, IEnumerable<TKey>> keysOf)
        where TKey : notnull
    {
        return values
            .SelectMany(value => keysOf(value).Select(key => (Key: key, Value: value)))
            .GroupBy(pair => pair.Key)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<TValue>)group.Select(pair => pair.Value).ToList());
    }

    /// <summary>
    /// Loads every mapping of the library so all its folder series maps are included; a library
    /// with no mappings produces no context, and the method throws.
    /// </summary>
    private async Task<ResolvedLibraryMatchContext> LoadMatchContextAsync(int libraryId, CancellationToken cancellationToken)
    {
        var mappings = await _appContext.LibraryIngestFolderMappings
            .AsNoTracking()
            .Where(mapping => mapping.LibraryId == libraryId)
            .ToListAsync(cancellationToken);
        var contexts = await BuildMatchContextsAsync(mappings, cancellationToken);
        return contexts.TryGetValue(libraryId, out var context)
            ? context
            : throw new InvalidOperationException($"Could not load the matching context for library {libraryId}.");
    }

    /// <summary>
    /// The local sources only: the folder series map, then saved aliases, inventory folders and
    /// Kavita series by exact title. Null when none of them knows the item.
    /// </summary>
    private MatchResolution? ResolveMatchWithoutRootFallback(
        LibraryIngestItem item,
        LibraryIngestFolderMapping mapping,
        ResolvedLibraryMatchContext context)
    {
        // The folder series map is consulted first; the exact-title match runs only when the map
        // gives null.
        return TryResolveFolderSeriesMap(item, mapping, context) ?? TryResolveExactMatch(item, mapping, context);
    }

    private async Task<MatchResolution> ResolveByRemoteMangaBakaAsync(
        LibraryIngestItem item,
        LibraryIngestFolderMapping mapping,
        ResolvedLibraryMatchContext context,
        MangaBakaMetadataService mangaBakaService,
        CancellationToken cancellationToken)
    {
        // Without a normalized title there is nothing to search for, so the item stays pending and
        // no remote call is made.
        if (string.IsNullOrWhiteSpace(item.NormalizedParsedTitle))
        {
            return CreatePendingResolution("No parseable title was found in the file name.");
        }

        // -1 is the key for this single lookup item, and the result is read back under the same
        // key; if it is missing, the default value is passed on to ResolveMangaBakaMatch.
        var matches = await mangaBakaService.FindMatchesAsync([BuildMangaBakaLookupItem(-1, item, mapping, default)], cancellationToken);
        return ResolveMangaBakaMatch(item, mapping, context, matches.GetValueOrDefault(-1));
    }

    /// <summary>
    /// True when a Kavita series or an inventory folder of the library already carries this
    /// MangaBaka id.
    /// </summary>
    private static bool IsExistingInLibrary(ResolvedLibraryMatchContext context, int mangaBakaSeriesId)
    {
        return context.SeriesCandidatesByMangaBakaId.ContainsKey(mangaBakaSeriesId)
            || context.InventoryCandidatesByMangaBakaId.ContainsKey(mangaBakaSeriesId);
    }

    private async Task<(LibraryIngestItem Item, IReadOnlyList<InventoryDestinationCandidate> Candidates)> LoadSuggestionContextAsync(
        int ingestItemId,
        CancellationToken cancellationToken)
    {
        // The mapping is included with the item because its library id selects the context below.
        var item = await _appContext.LibraryIngestItems
            .AsNoTracking()
            .Include(current => current.LibraryIngestFolderMapping)
            .FirstOrDefaultAsync(current => current.Id == ingestItemId, cancellationToken)
            ?? throw new InvalidOperationException($"Ingest row #{ingestItemId} was not found.");
        // The context is built for this one mapping's library, so the indexer below cannot miss;
        // only its inventory candidates are returned.
        var contexts = await BuildMatchContextsAsync([item.LibraryIngestFolderMapping], cancellationToken);
        return (item, contexts[item.LibraryIngestFolderMapping.LibraryId].InventoryCandidates);
    }

    /// <summary>
    /// Saves the ingest folder rows of the settings page: a row with an id updates that mapping, a
    /// row without one adds a mapping, and rows left empty are ignored. The source path is
    /// required; source and local paths must not overlap another mapping's.
    /// </summary>
    public async Task SaveIngestFolderMappingsAsync(
        IReadOnlyList<IngestFolderMappingInput> inputs,
        int userId,
        CancellationToken cancellationToken = default)
    {
        // Rows for which HasAnyValue is false are dropped first, so blank form rows neither add a
        // mapping nor fail validation.
        var rows = inputs.Where(HasAnyValue).ToList();
        var libraryIds = await _kavitaContext.Libraries.AsNoTracking().Select(library => library.Id).ToListAsync(cancellationToken);
        // Loaded with change tracking, so edits to existing mappings are written by the single
        // SaveChangesAsync at the end.
        var existing = await _appContext.LibraryIngestFolderMappings.ToListAsync(cancellationToken);
        var now = DateTime.UtcNow;
        var saved = new List<(LibraryIngestFolderMapping Mapping, string SourcePath, string? LocalPath)>();

        foreach (var input in rows)
        {
            // A row naming a library Kavita does not have aborts the whole save before anything is
            // written.
            if (!libraryIds.Contains(input.LibraryId))
            {
                throw new InvalidOperationException("Choose a Kavita library for every ingest folder.");
            }

            var sourcePath = NormalizeRequiredPath(input.SourcePath, "Source path");
            var localPath = NormalizeOptionalPath(input.LocalPath, "Local path");
            // An id that no longer matches a stored mapping throws instead of quietly creating a
            // new mapping.
            var mapping = input.Id.HasValue
                ? existing.FirstOrDefault(current => current.Id == input.Id.Value)
                    ?? throw new InvalidOperationException($"Ingest folder mapping #{input.Id.Value} no longer exists.")
                : null;
            if (mapping is null)
            {
                mapping = new LibraryIngestFolderMapping { CreatedAtUtc = now };
                _appContext.LibraryIngestFolderMappings.Add(mapping);
            }

            mapping.LibraryId = input.LibraryId;
            mapping.SourcePath = sourcePath;
            mapping.LocalPath = localPath;
            mapping.CompletedFolderPath = NormalizeOptionalPath(input.CompletedFolderPath, "Completed folder");
            mapping.SkippedFolderPath = NormalizeOptionalPath(input.SkippedFolderPath, "Skipped folder");
            mapping.ConflictFolderPath = NormalizeOptionalPath(input.ConflictFolderPath, "Conflict folder");
            mapping.OnlineMarkerFileName = NormalizeMarkerFileName(input.OnlineMarkerFileName);
            // An invalid naming mode is stored as null, so the mapping falls back to the global
            // preserve-original setting.
            mapping.NamingMode = LibraryIngestNamingMode.IsValid(input.NamingMode) ? input.NamingMode : null;
            mapping.IsEnabled = input.IsEnabled;
            mapping.AllowCreateNewSeriesFolders = input.AllowCreateNewSeriesFolders;
            mapping.UpdatedAtUtc = now;
            mapping.UpdatedByUserId = userId;
            saved.Add((mapping, sourcePath, localPath));
        }

        // Every mapping, saved now or left as it was, is checked against the others.
        var all = saved
            .Concat(existing
                .Where(mapping => saved.All(entry => !ReferenceEquals(entry.Mapping, mapping)))
                .Select(mapping => (Mapping: mapping, SourcePath: mapping.SourcePath, LocalPath: mapping.LocalPath)))
            .ToList();
        // Each pair is compared once: source paths with each other, and effective paths (local
        // path if set, else source path) with each other. For example, two mappings with the same
        // local path fail even when their source paths differ.
        for (var i = 0; i < all.Count; i++)
        {
            for (var j = i + 1; j < all.Count; j++)
            {
                var left = all[i].LocalPath ?? all[i].SourcePath;
                var right = all[j].LocalPath ?? all[j].SourcePath;
                if (PathsOverlap(all[i].SourcePath, all[j].SourcePath) || PathsOverlap(left, right))
                {
                    throw new InvalidOperationException($"Ingest folders '{left}' and '{right}' overlap. Each ingest folder must be separate from the others.");
                }
            }
        }

        // Every check above throws before this line, so a bad row or an overlap leaves the
        // database unchanged; new and edited mappings are written together here.
        await _appContext.SaveChangesAsync(cancellationToken);
    }
}
