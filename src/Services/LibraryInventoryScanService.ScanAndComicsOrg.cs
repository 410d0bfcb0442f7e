/*
 * Keeps an inventory of series folders for each enabled library path mapping and links each row to
 * a metadata series, from MangaBaka or Comics.org depending on the Kavita library's type. Scan
 * targets are built from enabled mappings joined with Kavita libraries and folder paths, and
 * Kavita series are loaded as candidates. For each target, ProcessTargetAsync discovers rows,
 * queries only the provider that applies, upserts inventory rows keyed by relative path and
 * deactivates rows it did not see. The Comics.org admin override methods each change one tracked
 * row, re-derive its stored match and save at once.
 */
using System.IO.Enumeration;
using System.Text.RegularExpressions;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public partial class LibraryInventoryScanService
{
    /// <summary>
    /// Throws before changing anything if either the inventory row or the Comics.org series cannot
    /// be found, so a bad id never leaves a half-written override. The match method label has the
    /// form "&lt;AdminOverrideMatchMethod&gt; (&lt;id&gt;)". For id 42, that is the override label
    /// followed by " (42)".
    /// </summary>
    public async Task ApplyManualComicsOrgOverrideAsync(int inventorySeriesId, int manualComicsOrgSeriesId, int userId, CancellationToken cancellationToken = default)
    {
        var inventoryRow = await _appContext.LibraryInventorySeries
            .FirstOrDefaultAsync(series => series.Id == inventorySeriesId, cancellationToken)
            ?? throw new InvalidOperationException($"Inventory series {inventorySeriesId} was not found.");

        var targetMatch = await _comicsOrgMetadataService.GetSeriesByIdAsync(manualComicsOrgSeriesId, cancellationToken)
            ?? throw new InvalidOperationException($"Comics.org series {manualComicsOrgSeriesId} was not found.");

        var nowUtc = DateTime.UtcNow;
        inventoryRow.ManualComicsOrgSeriesId = manualComicsOrgSeriesId;
        inventoryRow.ManualComicsOrgAssignedByUserId = userId;
        inventoryRow.ManualComicsOrgAssignedAtUtc = nowUtc;
        ApplyResolvedComicsOrgMatch(inventoryRow, targetMatch, $"{AdminOverrideMatchMethod} ({targetMatch.Id})", nowUtc);
        await _appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Unlike ResetManualComicsOrgOverrideAsync, this keeps who cleared the override and when. The
    /// row therefore still records an admin decision even though no manual series id remains.
    /// </summary>
    public async Task ClearManualComicsOrgOverrideAsync(int inventorySeriesId, int userId, CancellationToken cancellationToken = default)
    {
        var inventoryRow = await _appContext.LibraryInventorySeries
            .FirstOrDefaultAsync(series => series.Id == inventorySeriesId, cancellationToken)
            ?? throw new InvalidOperationException($"Inventory series {inventorySeriesId} was not found.");

        inventoryRow.ManualComicsOrgSeriesId = null;
        inventoryRow.ManualComicsOrgAssignedByUserId = userId;
        inventoryRow.ManualComicsOrgAssignedAtUtc = DateTime.UtcNow;

        // The automatic match is looked up again here so the row does not keep the old manual
        // series as its match. If nothing is found, the row is marked unmatched with the
        // clear-override label instead of a null method.
        var automaticMatch = await ResolveAutomaticComicsOrgMatchForStoredRowAsync(inventoryRow, cancellationToken);
        var nowUtc = DateTime.UtcNow;
        if (automaticMatch != null)
        {
            ApplyResolvedComicsOrgMatch(inventoryRow, automaticMatch, automaticMatch.MatchMethod, nowUtc);
        }
        else
        {
            ApplyMissingComicsOrgMatch(inventoryRow, AdminOverrideClearMatchMethod);
        }

        await _appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Removes every trace of the admin decision, including user and time, and falls back to the
    /// automatic match. When there is no automatic match, the method label is left null, as for a
    /// row that was never overridden.
    /// </summary>
    public async Task ResetManualComicsOrgOverrideAsync(int inventorySeriesId, CancellationToken cancellationToken = default)
    {
        var inventoryRow = await _appContext.LibraryInventorySeries
            .FirstOrDefaultAsync(series => series.Id == inventorySeriesId, cancellationToken)
            ?? throw new InvalidOperationException($"Inventory series {inventorySeriesId} was not found.");

        inventoryRow.ManualComicsOrgSeriesId = null;
        inventoryRow.ManualComicsOrgAssignedByUserId = null;
        inventoryRow.ManualComicsOrgAssignedAtUtc = null;

        var automaticMatch = await ResolveAutomaticComicsOrgMatchForStoredRowAsync(inventoryRow, cancellationToken);
        var nowUtc = DateTime.UtcNow;
        if (automaticMatch != null)
        {
            ApplyResolvedComicsOrgMatch(inventoryRow, automaticMatch, automaticMatch.MatchMethod, nowUtc);
        }
        else
        {
            ApplyMissingComicsOrgMatch(inventoryRow, null);
        }

        await _appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Rebuilds a single Comics.org lookup for a stored row, outside of a scan. The lookup is keyed
    /// by the row's real database Id. That Id is positive, so it cannot collide with the negative
    /// ids used during scans. The result is read back from the dictionary under that same key.
    /// </summary>
    private async Task<MangaBakaMetadataService.SeriesMetadataMatch?> ResolveAutomaticComicsOrgMatchForStoredRowAsync(
        LibraryInventorySeries inventoryRow,
        CancellationToken cancellationToken)
    {
        // The Kavita series name is used only when the row is linked to a Kavita series and that
        // series still has a non-blank name; otherwise the folder-derived DisplayName is used.
        var seriesName = inventoryRow.KavitaSeriesId.HasValue
            ? await _kavitaContext.Series
                .AsNoTracking()
                .Where(series => series.Id == inventoryRow.KavitaSeriesId.Value)
                .Select(series => series.Name)
                .FirstOrDefaultAsync(cancellationToken)
            : null;

        var contextName = !string.IsNullOrWhiteSpace(seriesName) ? seriesName : inventoryRow.DisplayName;
        var splitTitle = SplitTrailingYear(contextName);

        var lookupItem = new ComicsOrgMetadataService.ComicsOrgLookupItem(
            inventoryRow.Id,
            splitTitle.Title,
            splitTitle.Year,
            null);

        var matches = await _comicsOrgMetadataService.FindMatchesAsync(new[] { lookupItem }, cancellationToken);
        return matches.TryGetValue(inventoryRow.Id, out var automaticMatch) ? automaticMatch : null;
    }

    /// <summary>
    /// Returns an absolute path with no trailing separator, for example "  /data/comics/ " becomes
    /// "/data/comics". A root such as "/" keeps its separator. A relative input is resolved against
    /// the process's current directory. Blank input, or any exception from path resolution, gives
    /// null, and callers treat null as "no usable path".
    /// </summary>
    public string? NormalizeRootPath(string? rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return null;
        }

        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(rawPath.Trim()));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns an unexecuted, untracked query so the caller can still add sorting and paging before
    /// it runs. The mapping is included because the library filter and callers read through it.
    /// </summary>
    private IQueryable<LibraryInventorySeries> BuildInventoryBrowseQuery(InventoryBrowseQuery query)
    {
        var normalizedSearchTerm = string.IsNullOrWhiteSpace(query.SearchTerm)
            ? null
            : query.SearchTerm.Trim();

        var dbQuery = _appContext.LibraryInventorySeries
            .AsNoTracking()
            .Include(series => series.LibraryPathMapping)
            .AsQueryable();

        if (!query.IncludeInactive)
        {
            dbQuery = dbQuery.Where(series => series.IsActive);
        }

        if (query.LibraryId.HasValue)
        {
            dbQuery = dbQuery.Where(series => series.LibraryPathMapping.LibraryId == query.LibraryId.Value);
        }

        if (!string.IsNullOrWhiteSpace(normalizedSearchTerm))
        {
            // The trimmed term is wrapped in % on both sides, so it matches anywhere inside the
            // display name, relative path or full path.
            var pattern = $"%{normalizedSearchTerm}%";
            dbQuery = dbQuery.Where(series =>
                EF.Functions.Like(series.DisplayName, pattern) ||
                EF.Functions.Like(series.RelativePath, pattern) ||
                EF.Functions.Like(series.FullPath, pattern));
        }

        return dbQuery;
    }

    private async Task<List<ResolvedLibraryScanTarget>> BuildResolvedScanTargetsAsync(
        int? libraryId,
        CancellationToken cancellationToken)
    {
        // All enabled mappings are loaded first and then filtered by library in memory. When
        // libraryId is null, every enabled mapping is kept.
        var mappings = await _appContext.LibraryPathMappings
            .Where(mapping => mapping.IsEnabled)
            .ToListAsync(cancellationToken);

        var matchingMappings = mappings
            .Where(mapping => !libraryId.HasValue || mapping.LibraryId == libraryId.Value)
            .ToList();

        var mappedLibraryIds = matchingMappings
            .Select(mapping => mapping.LibraryId)
            .Distinct()
            .ToList();

        // When no mapping matched, the Kavita query is skipped and an empty dictionary is used, so
        // every mapping then hits the skip below.
        var libraries = mappedLibraryIds.Count == 0
            ? new Dictionary<int, KavitaDiscordWeb.Models.Library>()
            : await _kavitaContext.Libraries
                .AsNoTracking()
                .Where(library => mappedLibraryIds.Contains(library.Id))
                .ToDictionaryAsync(library => library.Id, cancellationToken);

        var selectedFolderPathIds = matchingMappings
            .Where(mapping => mapping.SelectedFolderPathId.HasValue)
            .Select(mapping => mapping.SelectedFolderPathId!.Value)
            .ToList();
        var folderPaths = await _kavitaContext.FolderPaths
            .AsNoTracking()
            .Where(folderPath => selectedFolderPathIds.Contains(folderPath.Id))
            .ToDictionaryAsync(folderPath => folderPath.Id, cancellationToken);

        var resolvedTargets = new List<ResolvedLibraryScanTarget>();
        foreach (var mapping in matchingMappings)
        {
            // A mapping whose Kavita library no longer exists is skipped rather than failing the
            // scan.
            if (!libraries.TryGetValue(mapping.LibraryId, out var library))
            {
                continue;
            }

            // So is one whose selected Kavita folder is gone or was never chosen.
            if (!mapping.SelectedFolderPathId.HasValue
                || !folderPaths.TryGetValue(mapping.SelectedFolderPathId.Value, out var folderPath)
                || NormalizeRootPath(folderPath.Path) is not { } kavitaRootPath)
            {
                continue;
            }

            // The local root falls back to the Kavita root when the mapping's LocalPath is blank
            // or cannot be normalized. The library name falls back to "Library <id>".
            resolvedTargets.Add(new ResolvedLibraryScanTarget(
                mapping,
                library.Id,
                library.Name ?? $"Library {library.Id}",
                KavitaLibraryTypes.GetMetadataProvider(library.Type),
                folderPath.Id,
                folderPath.Path,
                kavitaRootPath,
                NormalizeRootPath(mapping.LocalPath) ?? kavitaRootPath));
        }

        return resolvedTargets;
    }

    /// <summary>
    /// Scans one mapping and saves once at the end. Only one provider is queried: Comics.org when
    /// the target's provider is ComicsOrg, MangaBaka otherwise, and the other provider's
    /// dictionaries stay empty. Returns counts of discovered, matched, unmatched and newly stale
    /// rows.
    /// </summary>
    private async Task<RootScanResult> ProcessTargetAsync(
        ResolvedLibraryScanTarget scanTarget,
        IReadOnlyList<KavitaSeriesCandidate> kavitaCandidates,
        MangaBakaMetadataService.ConfiguredDatabaseState configuredDatabaseState,
        ComicsOrgMetadataService.ConfiguredDatabaseState comicsOrgDatabaseState,
        CancellationToken cancellationToken)
    {
        var isComicsOrg = scanTarget.Provider == MetadataProvider.ComicsOrg;
        var databaseVersion = isComicsOrg
            ? comicsOrgDatabaseState.DatabaseVersion
            : configuredDatabaseState.DatabaseVersion;

        var existingInventory = await _appContext.LibraryInventorySeries
            .Where(series => series.LibraryPathMappingId == scanTarget.Mapping.Id)
            .ToListAsync(cancellationToken);

        // Relative paths are compared case-insensitively, so "Saga" and "saga" count as one row.
        // ToDictionary throws if two stored rows of this mapping differ only by case.
        var existingByRelativePath = existingInventory
            .ToDictionary(series => series.RelativePath, StringComparer.OrdinalIgnoreCase);

        var relevantKavitaCandidates = kavitaCandidates
            .Where(candidate => candidate.Series.LibraryId == scanTarget.LibraryId)
            .ToList();

        var kavitaFileStatsBySeriesId = await LoadKavitaFileStatsAsync(scanTarget.LibraryId, cancellationToken);

        var discoveredRows = DiscoverFromKavita(scanTarget, relevantKavitaCandidates, kavitaFileStatsBySeriesId);
        var discoveryCount = discoveredRows.Count;

        var lookupInputs = new List<LookupWorkItem>(discoveryCount);
        // Discovered rows get temporary ids -1, -2, -3 and so on. Provider results are keyed by
        // these ids, so each result maps back to its discovery even before an inventory row
        // exists. Being negative, they cannot clash with real row Ids.
        var syntheticId = -1;
        foreach (var (discovery, kavitaCandidate) in discoveredRows)
        {
            lookupInputs.Add(new LookupWorkItem(
                discovery,
                kavitaCandidate,
                BuildLookupItem(syntheticId, discovery, kavitaCandidate),
                BuildLookupSignature(discovery, kavitaCandidate)));
            syntheticId -= 1;
        }

        var mangaBakaMatches = isComicsOrg
            ? new Dictionary<int, MangaBakaMetadataService.SeriesMetadataMatch>()
            : await _mangaBakaMetadataService.FindMatchesAsync(
                lookupInputs.Select(item => item.LookupItem), cancellationToken);

        // Manual override series are fetched in one batch up front, deduplicated, for rows flagged
        // as overridden that also carry an id. ApplyEffectiveMangaBakaMatch then only does
        // dictionary lookups.
        var mangaBakaManualOverrideMatches = isComicsOrg
            ? new Dictionary<int, MangaBakaMetadataService.SeriesMetadataMatch>()
            : await _mangaBakaMetadataService.GetSeriesByIdsAsync(
                existingInventory
                    .Where(series => series.HasManualMangaBakaOverride && series.ManualMangaBakaSeriesId.HasValue)
                    .Select(series => series.ManualMangaBakaSeriesId!.Value)
                    .Distinct()
                    .ToArray(),
                scanTarget.LibraryId,
                cancellationToken);

        var comicsOrgMatches = isComicsOrg
            ? await _comicsOrgMetadataService.FindMatchesAsync(
                lookupInputs.Select(item =>
                    BuildComicsOrgLookupItem(item.LookupItem.SeriesId, item.Discovery, item.KavitaCandidate)),
                cancellationToken)
            : new Dictionary<int, MangaBakaMetadataService.SeriesMetadataMatch>();

        var comicsOrgManualOverrideMatches = isComicsOrg
            ? await _comicsOrgMetadataService.GetSeriesByIdsAsync(
                existingInventory
                    .Where(series => series.HasManualComicsOrgOverride && series.ManualComicsOrgSeriesId.HasValue)
                    .Select(series => series.ManualComicsOrgSeriesId!.Value)
                    .Distinct()
                    .ToArray(),
                false,
                cancellationToken)
            : new Dictionary<int, MangaBakaMetadataService.SeriesMetadataMatch>();

        var seenInventoryKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var matchedCount = 0;
        var unmatchedCount = 0;

        var nowUtc = DateTime.UtcNow;
        foreach (var lookupInput in lookupInputs)
        {
            // Every discovered path is recorded as seen, whether or not it matches, so that it is
            // not deactivated by the stale pass below.
            seenInventoryKeys.Add(lookupInput.Discovery.RelativePath);

            if (!existingByRelativePath.TryGetValue(lookupInput.Discovery.RelativePath, out var inventoryRow))
            {
                inventoryRow = new LibraryInventorySeries
                {
                    LibraryPathMappingId = scanTarget.Mapping.Id,
                    RelativePath = lookupInput.Discovery.RelativePath,
                    FirstSeenAtUtc = nowUtc
                };

                // The new row is also put into the dictionary, so a later discovery with the same
                // path, in any letter case, updates this row instead of adding a duplicate.
                _appContext.LibraryInventorySeries.Add(inventoryRow);
                existingByRelativePath[lookupInput.Discovery.RelativePath] = inventoryRow;
            }

            inventoryRow.FullPath = lookupInput.Discovery.FullPath;
            inventoryRow.DisplayName = lookupInput.Discovery.DisplayName;
            inventoryRow.IsActive = true;
            inventoryRow.FileCount = lookupInput.Discovery.FileCount;
            inventoryRow.DirectoryCount = lookupInput.Discovery.DirectoryCount;
            inventoryRow.LastSeenAtUtc = nowUtc;
            inventoryRow.LastScannedAtUtc = nowUtc;
            inventoryRow.LookupSignature = lookupInput.LookupSignature;
            // These fields are overwritten on every scan, so a row that was inactive becomes
            // active again when its folder reappears.
            inventoryRow.DatabaseVersion = databaseVersion;

            if (lookupInput.KavitaCandidate is not null)
            {
                inventoryRow.HasKavitaMatch = true;
                inventoryRow.KavitaSeriesId = lookupInput.KavitaCandidate.Series.Id;
                inventoryRow.KavitaLibraryId = lookupInput.KavitaCandidate.Series.LibraryId;
                inventoryRow.KavitaMatchMethod = lookupInput.KavitaCandidate.MatchMethod;
            }
            else
            {
                // Kavita link fields are cleared when there is no candidate, so a row never keeps
                // a link to a Kavita series that no longer matches.
                inventoryRow.HasKavitaMatch = false;
                inventoryRow.KavitaSeriesId = null;
                inventoryRow.KavitaLibraryId = null;
                inventoryRow.KavitaMatchMethod = null;
            }

            bool hasEffectiveMatch;
            if (isComicsOrg)
            {
                comicsOrgMatches.TryGetValue(lookupInput.LookupItem.SeriesId, out var automaticMatch);
                hasEffectiveMatch = ApplyEffectiveComicsOrgMatch(
                    inventoryRow,
                    automaticMatch,
                    comicsOrgManualOverrideMatches,
                    nowUtc);
            }
            else
            {
                mangaBakaMatches.TryGetValue(lookupInput.LookupItem.SeriesId, out var automaticMatch);
                hasEffectiveMatch = ApplyEffectiveMangaBakaMatch(inventoryRow, automaticMatch, mangaBakaManualOverrideMatches, nowUtc);
            }

            if (hasEffectiveMatch)
            {
                matchedCount += 1;
            }
            else
            {
                unmatchedCount += 1;
            }
        }

        var staleCount = 0;
        // Rows of this mapping that were not discovered in this scan are deactivated but not
        // deleted. Their scan time is still updated.
        foreach (var staleRow in existingInventory.Where(row => !seenInventoryKeys.Contains(row.RelativePath)))
        {
            // Only rows that were active before this scan add to staleCount, so a row already
            // inactive is not counted again on later scans.
            if (staleRow.IsActive)
            {
                staleCount += 1;
            }

            staleRow.IsActive = false;
            staleRow.LastScannedAtUtc = nowUtc;
        }

        scanTarget.Mapping.LastScannedAtUtc = nowUtc;
        scanTarget.Mapping.LastScanStatus = "completed";
        var providerLabel = isComicsOrg ? "Comics.org" : "MangaBaka";
        // Pluralizes by hand: 1 gives "matched 1 MangaBaka entry", and 0 or 3 give "entries".
        scanTarget.Mapping.LastScanMessage =
            $"Discovered {discoveryCount} series candidate(s); matched {matchedCount} {providerLabel} entr{(matchedCount == 1 ? "y" : "ies")}.";

        await _appContext.SaveChangesAsync(cancellationToken);

        return new RootScanResult(discoveryCount, matchedCount, unmatchedCount, staleCount);
    }

    /// <summary>
    /// Series are read in batches of 25 library ids, which keeps each IN list short. The dictionary
    /// keyed by series id keeps one entry per series. A series whose folder path cannot be
    /// normalized is left out, so it can never become a candidate.
    /// </summary>
    private async Task<IReadOnlyList<KavitaSeriesCandidate>> LoadKavitaCandidatesAsync(
        IReadOnlyList<ResolvedLibraryScanTarget> scanTargets,
        CancellationToken cancellationToken)
    {
        var seriesById = new Dictionary<int, KavitaScanSeries>();

        var libraryIds = scanTargets
            .Select(target => target.LibraryId)
            .Distinct()
            .ToList();

        foreach (var chunk in libraryIds.Chunk(25))
        {
            var chunkLibraryIds = chunk.ToList();

            var seriesRows = await _kavitaContext.Series
                .AsNoTracking()
                .Where(series => chunkLibraryIds.Contains(series.LibraryId))
                .Select(series => new KavitaScanSeries
                {
                    Id = series.Id,
                    LibraryId = series.LibraryId,
                    Name = series.Name,
                    LocalizedName = series.LocalizedName,
                    OriginalName = series.OriginalName,
                    SortName = series.SortName,
                    FolderPath = series.FolderPath,
                    AniListId = series.AniListId,
                    MalId = series.MalId,
                    MangaBakaId = series.MangaBakaId
                })
                .ToListAsync(cancellationToken);

            foreach (var series in seriesRows)
            {
                seriesById[series.Id] = series;
            }
        }

        var candidates = new List<KavitaSeriesCandidate>();

        foreach (var series in seriesById.Values)
        {
            var normalizedFolderPath = NormalizeRootPath(series.FolderPath);
            if (normalizedFolderPath != null)
            {
                // The folder name is the last segment of the normalized path, for example
                // "/data/manga/Berserk" gives "Berserk". Because the trailing separator was
                // removed earlier, this segment is never empty for a non-root path.
                candidates.Add(new KavitaSeriesCandidate(series, normalizedFolderPath, Path.GetFileName(normalizedFolderPath)));
            }
        }

        return candidates;
    }

    /// <summary>
    /// With a Kavita match, the lookup carries Kavita's names and external ids (AniList, MAL,
    /// MangaBaka) alongside the folder title. Without one, only the folder's display name is
    /// available. It fills the series, discovery and sort names, and LibraryId is 0.
    /// </summary>
    private static MangaBakaMetadataService.SeriesMetadataLookupItem BuildLookupItem(
        int seriesId,
        DiscoveryCandidate discovery,
        KavitaMatchResult? kavitaMatch)
    {
        if (kavitaMatch != null)
        {
            return new MangaBakaMetadataService.SeriesMetadataLookupItem
            {
                SeriesId = seriesId,
                LibraryId = kavitaMatch.Series.LibraryId,
                SeriesName = kavitaMatch.Series.Name,
                LocalizedName = kavitaMatch.Series.LocalizedName,
                OriginalName = kavitaMatch.Series.OriginalName,
                SortName = kavitaMatch.Series.SortName,
                DiscoveryTitle = discovery.DisplayName,
                AniListId = kavitaMatch.Series.AniListId,
                MalId = kavitaMatch.Series.MalId,
                MangaBakaId = kavitaMatch.Series.MangaBakaId
            };
        }

        return new MangaBakaMetadataService.SeriesMetadataLookupItem
        {
            SeriesId = seriesId,
            LibraryId = 0,
            SeriesName = discovery.DisplayName,
            DiscoveryTitle = discovery.DisplayName,
            SortName = discovery.DisplayName
        };
    }

    private static ComicsOrgMetadataService.ComicsOrgLookupItem BuildComicsOrgLookupItem(
        int seriesId,
        DiscoveryCandidate discovery,
        KavitaMatchResult? kavitaMatch)
    {
        // Prefers the Kavita series name over the folder name, the same rule as
        // ResolveAutomaticComicsOrgMatchForStoredRowAsync. Scan lookups and later re-lookups
        // therefore search with the same title.
        var contextName = !string.IsNullOrWhiteSpace(kavitaMatch?.Series.Name)
            ? kavitaMatch.Series.Name
            : discovery.DisplayName;

        var splitTitle = SplitTrailingYear(contextName);
        return new ComicsOrgMetadataService.ComicsOrgLookupItem(
            seriesId,
            splitTitle.Title,
            splitTitle.Year,
            null);
    }

    /// <summary>
    /// Text before the TrailingYearRegex match becomes the title, trimmed, and the named "year"
    /// group becomes the year. If nothing comes before the match, the whole trimmed name is kept as
    /// the title, but the year is still returned. With no match, the year is null.
    /// </summary>
    private static (string Title, int? Year) SplitTrailingYear(string name)
    {
        var match = TrailingYearRegex.Match(name);
        if (!match.Success)
        {
            return (name.Trim(), null);
        }

        var year = int.Parse(match.Groups["year"].Value);

        var strippedTitle = name[..match.Index].Trim();
        return (strippedTitle.Length == 0 ? name.Trim() : strippedTitle, year);
    }

    /// <summary>
    /// Rebuilds the discovery and Kavita match from stored row fields to repeat one MangaBaka
    /// lookup, using the stored Kavita match method or "stored". As a side effect it refreshes the
    /// row's LookupSignature, which persists only if the caller saves the tracked row.
    /// </summary>
    private async Task<MangaBakaMetadataService.SeriesMetadataMatch?> ResolveAutomaticMatchForStoredRowAsync(
        LibraryInventorySeries inventoryRow,
        CancellationToken cancellationToken)
    {
        var kavitaSeries = inventoryRow.KavitaSeriesId.HasValue
            ? await _kavitaContext.Series
                .AsNoTracking()
                .Where(series => series.Id == inventoryRow.KavitaSeriesId.Value)
                .Select(series => new KavitaScanSeries
                {
                    Id = series.Id,
                    LibraryId = series.LibraryId,
                    Name = series.Name,
                    LocalizedName = series.LocalizedName,
                    OriginalName = series.OriginalName,
                    SortName = series.SortName,
                    FolderPath = series.FolderPath,
                    AniListId = series.AniListId,
                    MalId = series.MalId,
                    MangaBakaId = series.MangaBakaId
                })
                .FirstOrDefaultAsync(cancellationToken)
            : null;

        var discovery = new DiscoveryCandidate(
            inventoryRow.RelativePath,
            inventoryRow.FullPath,
            inventoryRow.DisplayName,
            inventoryRow.FileCount,
            inventoryRow.DirectoryCount);

        var kavitaMatch = kavitaSeries == null
            ? null
            : new KavitaMatchResult(kavitaSeries, inventoryRow.KavitaMatchMethod ?? "stored");

        var lookupItem = BuildLookupItem(inventoryRow.Id, discovery, kavitaMatch);
        inventoryRow.LookupSignature = BuildLookupSignature(discovery, kavitaMatch);

        var matches = await _mangaBakaMetadataService.FindMatchesAsync(new[] { lookupItem }, cancellationToken);
        return matches.TryGetValue(lookupItem.SeriesId, out var automaticMatch) ? automaticMatch : null;
    }

    private static bool ApplyEffectiveMangaBakaMatch(
        LibraryInventorySeries inventoryRow,
        MangaBakaMetadataService.SeriesMetadataMatch? automaticMatch,
        IReadOnlyDictionary<int, MangaBakaMetadataService.SeriesMetadataMatch> manualOverrideMatches,
        DateTime nowUtc)
    {
        // A flagged manual override takes precedence, and the automatic match is ignored even when
        // one exists. If the override names a series id that was not found in the batch fetch, the
        // row is unmatched and labeled "Admin override (missing series)". If it names no id, the
        // clear-override label is used.
        if (inventoryRow.HasManualMangaBakaOverride)
        {
            if (inventoryRow.ManualMangaBakaSeriesId.HasValue &&
                manualOverrideMatches.TryGetValue(inventoryRow.ManualMangaBakaSeriesId.Value, out var manualMatch))
            {
                ApplyResolvedMangaBakaMatch(inventoryRow, manualMatch, $"{AdminOverrideMatchMethod} ({manualMatch.Id})", nowUtc);
                return true;
            }

            ApplyMissingMangaBakaMatch(
                inventoryRow,
                inventoryRow.ManualMangaBakaSeriesId.HasValue
                    ? "Admin override (missing series)"
                    : AdminOverrideClearMatchMethod);
            return false;
        }

        // A row without an override takes the automatic match and its provider-given method.
        // Otherwise it is unmatched with a null method. The return value feeds the matched and
        // unmatched counts.
        if (automaticMatch != null)
        {
            ApplyResolvedMangaBakaMatch(inventoryRow, automaticMatch, automaticMatch.MatchMethod, nowUtc);
            return true;
        }

        ApplyMissingMangaBakaMatch(inventoryRow, null);
        return false;
    }

    private static void ApplyResolvedMangaBakaMatch(
        LibraryInventorySeries inventoryRow,
        MangaBakaMetadataService.SeriesMetadataMatch match,
        string matchMethod,
        DateTime matchedAtUtc)
    {
        inventoryRow.HasMangaBakaMatch = true;
        inventoryRow.MangaBakaSeriesId = match.Id;
        inventoryRow.MangaBakaStatus = match.Status;
        inventoryRow.MangaBakaMatchMethod = matchMethod;
        inventoryRow.MatchedAtUtc = matchedAtUtc;
    }

    /// <summary>
    /// Clears the series id, status and match time but keeps the given method label. This lets an
    /// unmatched row still show that an admin cleared it or that its override target is missing.
    /// </summary>
    private static void ApplyMissingMangaBakaMatch(LibraryInventorySeries inventoryRow, string? matchMethod)
    {
        inventoryRow.HasMangaBakaMatch = false;
        inventoryRow.MangaBakaSeriesId = null;
        inventoryRow.MangaBakaStatus = null;
        inventoryRow.MangaBakaMatchMethod = matchMethod;
        inventoryRow.MatchedAtUtc = null;
    }
}
