/*
 * Keeps an inventory of series folders under the Kavita libraries mapped by this application, and
 * resolves their metadata catalogue matches for browsing, export and manual overrides. ScanAsync
 * takes a process-wide lock, records a scan run row, processes each resolved library target in
 * turn and writes the summed counts back onto that row. The settings methods merge Kavita's
 * libraries and folder paths with this application's own mapping rows, creating a mapping the
 * first time a library is saved. Browse and export reads project inventory rows, group them by
 * matching provider and library, and resolve matches in one provider call per group. The override
 * methods find the provider for one inventory row and pass the action to it.
 */
using Cronos;
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.MetadataProviders;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;

namespace KavitaDiscordWeb.Services;

public partial class LibraryInventoryScanService
{
    public const string AdminOverrideMatchMethod = "Admin override";
    public const string AdminOverrideClearMatchMethod = "Admin override: cleared";

    /// <summary>
    /// Static, so every instance of the service shares it: only one ScanAsync runs at a time in the
    /// process, and later callers wait in WaitAsync until the running scan releases it.
    /// </summary>
    private static readonly SemaphoreSlim ScanLock = new(1, 1);

    private readonly AppDbContext _appContext;
    private readonly KavitaDbContext _kavitaContext;
    private readonly MangaBakaMetadataService _mangaBakaMetadataService;
    private readonly SeriesMangaBakaResolver _mangaBakaResolver;
    private readonly ComicsOrgMetadataService _comicsOrgMetadataService;
    private readonly SeriesComicsOrgResolver _comicsOrgResolver;
    private readonly MetadataProviderRegistry _providerRegistry;
    private readonly ILogger<LibraryInventoryScanService> _logger;

    /// <summary>
    /// Kept as an expression tree rather than a delegate so Entity Framework can turn it into a SQL
    /// column list; reading LibraryPathMapping.LibraryId becomes a join in the query instead of
    /// loading the mapping entity.
    /// </summary>
    private static readonly Expression<Func<LibraryInventorySeries, InventoryBrowseRowData>> ProjectRowData = series => new InventoryBrowseRowData(
        series.Id,
        series.LibraryPathMapping.LibraryId,
        series.LibraryPathMappingId,
        series.DisplayName,
        series.RelativePath,
        series.FullPath,
        series.IsActive,
        series.FileCount,
        series.DirectoryCount,
        series.HasKavitaMatch,
        series.KavitaSeriesId,
        series.HasMangaBakaMatch,
        series.MangaBakaSeriesId,
        series.MangaBakaStatus,
        series.MangaBakaMatchMethod,
        series.HasManualMangaBakaOverride,
        series.ManualMangaBakaSeriesId,
        series.HasComicsOrgMatch,
        series.ComicsOrgSeriesId,
        series.ComicsOrgStatus,
        series.ComicsOrgMatchMethod,
        series.HasManualComicsOrgOverride,
        series.ManualComicsOrgSeriesId,
        series.LastSeenAtUtc,
        series.LastScannedAtUtc,
        series.MatchedAtUtc);
    /// <summary>
    /// Matches a four-digit year in parentheses at the very end of a name, with any surrounding
    /// whitespace: in "Berserk (1989) " the year group is "1989" and the match starts at the space
    /// before the parenthesis.
    /// </summary>
    private static readonly Regex TrailingYearRegex = new(@"\s*\((?<year>\d{4})\)\s*$", RegexOptions.Compiled);

    public LibraryInventoryScanService(
        AppDbContext appContext,
        KavitaDbContext kavitaContext,
        MangaBakaMetadataService mangaBakaMetadataService,
        SeriesMangaBakaResolver mangaBakaResolver,
        ComicsOrgMetadataService comicsOrgMetadataService,
        SeriesComicsOrgResolver comicsOrgResolver,
        MetadataProviderRegistry providerRegistry,
        ILogger<LibraryInventoryScanService> logger)
    {
        _appContext = appContext;
        _kavitaContext = kavitaContext;
        _mangaBakaMetadataService = mangaBakaMetadataService;
        _mangaBakaResolver = mangaBakaResolver;
        _comicsOrgMetadataService = comicsOrgMetadataService;
        _comicsOrgResolver = comicsOrgResolver;
        _providerRegistry = providerRegistry;
        _logger = logger;
    }

    /// <summary>
    /// Scans every resolved target, or only the one library when libraryId is given, and returns
    /// summed discovery, matched, unmatched and stale counts, the target count, whether either
    /// catalogue database is available, and the joined per-library error text. A failure in one
    /// library is recorded and does not stop the others. A failure or cancellation outside the
    /// per-library loop marks the run and rethrows.
    /// </summary>
    public async Task<LibraryInventoryScanResult> ScanAsync(
        int? startedByUserId,
        string trigger,
        int? libraryId = null,
        CancellationToken cancellationToken = default)
    {
        // Awaited before the try block: if cancellation fires while waiting, the lock was never
        // taken, and the finally block must not release it.
        await ScanLock.WaitAsync(cancellationToken);

        // Stays null until the run row is created, so the outer catch only writes a terminal
        // status when a row exists to hold it.
        LibraryInventoryScanRun? scanRun = null;

        try
        {
            var scanTargets = await BuildResolvedScanTargetsAsync(libraryId, cancellationToken);
            // A blank or whitespace trigger is stored as "manual"; any other trigger is trimmed.
            scanRun = new LibraryInventoryScanRun
            {
                Trigger = string.IsNullOrWhiteSpace(trigger) ? "manual" : trigger.Trim(),
                Status = "running",
                StartedByUserId = startedByUserId,
                StartedAtUtc = DateTime.UtcNow,
                RootCount = scanTargets.Count
            };

            _appContext.LibraryInventoryScanRuns.Add(scanRun);
            // Saved before any work so the run is stored as "running" and has its Id while the
            // scan proceeds.
            await _appContext.SaveChangesAsync(cancellationToken);

            // With no targets the run is closed as completed at once and the result reports zero
            // counts and no available database.
            if (scanTargets.Count == 0)
            {
                scanRun.Status = "completed";
                scanRun.CompletedAtUtc = DateTime.UtcNow;
                await _appContext.SaveChangesAsync(cancellationToken);
                return new LibraryInventoryScanResult(0, 0, 0, 0, 0, false, null);
            }

            // The catalogue states and Kavita candidates are each loaded once and shared by all
            // targets in the loop.
            var configuredDatabaseState = await _mangaBakaMetadataService.GetConfiguredDatabaseStateAsync(cancellationToken);
            var comicsOrgDatabaseState = await _comicsOrgMetadataService.GetConfiguredDatabaseStateAsync(cancellationToken);
            var kavitaCandidates = await LoadKavitaCandidatesAsync(scanTargets, cancellationToken);

            var totalDiscoveryCount = 0;
            var totalMatchedCount = 0;
            var totalUnmatchedCount = 0;
            var totalStaleCount = 0;
            var targetFailures = new List<string>();

            foreach (var scanTarget in scanTargets)
            {
                // Per-target guard: the error is logged, collected for the run message and stamped
                // on that library's mapping, and the loop moves to the next library; the final
                // save also stores these mapping changes.
                try
                {
                    var targetResult = await ProcessTargetAsync(scanTarget, kavitaCandidates, configuredDatabaseState, comicsOrgDatabaseState, cancellationToken);
                    totalDiscoveryCount += targetResult.DiscoveryCount;
                    totalMatchedCount += targetResult.MatchedCount;
                    totalUnmatchedCount += targetResult.UnmatchedCount;
                    totalStaleCount += targetResult.StaleCount;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Library inventory scan failed for library {LibraryName}", scanTarget.LibraryName);
                    targetFailures.Add($"{scanTarget.LibraryName}: {ex.Message}");
                    scanTarget.Mapping.LastScannedAtUtc = DateTime.UtcNow;
                    scanTarget.Mapping.LastScanStatus = "failed";
                    scanTarget.Mapping.LastScanMessage = ex.Message;
                }
            }

            scanRun.DiscoveryCount = totalDiscoveryCount;
            scanRun.MatchedCount = totalMatchedCount;
            scanRun.UnmatchedCount = totalUnmatchedCount;
            scanRun.StaleCount = totalStaleCount;
            scanRun.CompletedAtUtc = DateTime.UtcNow;
            // Any failed target marks the whole run "failed", even if other libraries succeeded.
            // Messages are joined one per line, for example "Manga: path not found" and "Comics:
            // timeout" on two lines.
            scanRun.Status = targetFailures.Count == 0 ? "completed" : "failed";
            scanRun.ErrorMessage = targetFailures.Count == 0 ? null : string.Join(Environment.NewLine, targetFailures);
            await _appContext.SaveChangesAsync(cancellationToken);

            return new LibraryInventoryScanResult(
                totalDiscoveryCount,
                totalMatchedCount,
                totalUnmatchedCount,
                totalStaleCount,
                scanTargets.Count,
                configuredDatabaseState.IsAvailable || comicsOrgDatabaseState.IsAvailable,
                scanRun.ErrorMessage);
        }
        catch (Exception exception)
        {
            // Cancellation, including TaskCanceledException as a subclass, is logged at
            // information level and stored as "interrupted" with a fixed message; any other
            // exception is stored as "failed" with its message.
            var cancelled = exception is OperationCanceledException;
            if (cancelled)
            {
                _logger.LogInformation("Library inventory scan was interrupted before completion");
            }
            else
            {
                _logger.LogError(exception, "Library inventory scan failed before completion");
            }

            if (scanRun != null)
            {
                scanRun.Status = cancelled ? "interrupted" : "failed";
                scanRun.CompletedAtUtc = DateTime.UtcNow;
                scanRun.ErrorMessage = cancelled ? "The scan stopped before it finished." : exception.Message;

                try
                {
                    // Uses CancellationToken.None because the caller's token may already be
                    // cancelled, which would stop the terminal state from being written. A failure
                    // here is only logged so the original exception still reaches the caller.
                    await _appContext.SaveChangesAsync(CancellationToken.None);
                }
                catch (Exception saveException)
                {
                    _logger.LogError(saveException, "Could not record the terminal state of inventory scan {RunId}", scanRun.Id);
                }
            }

            throw;
        }
        finally
        {
            // Runs on success, failure and cancellation once the lock is held, so a failed scan
            // never blocks later scans.
            ScanLock.Release();
        }
    }

    /// <summary>
    /// Returns one settings row per Kavita library that has at least one folder path, ordered by
    /// library name. Libraries without folder paths are left out. A library with no saved mapping
    /// shows defaults: enabled, no sharing block, not hidden in safe mode, and the first of its
    /// folder paths by path order selected.
    /// </summary>
    public async Task<IReadOnlyList<LibraryPathSettingsItem>> GetLibraryPathSettingsAsync(CancellationToken cancellationToken = default)
    {
        var libraries = await _kavitaContext.Libraries
            .AsNoTracking()
            .OrderBy(library => library.Name)
            .ToListAsync(cancellationToken);
        var folderPaths = await _kavitaContext.FolderPaths
            .AsNoTracking()
            .OrderBy(folderPath => folderPath.LibraryId)
            .ThenBy(folderPath => folderPath.Path)
            .ToListAsync(cancellationToken);
        var mappings = await _appContext.LibraryPathMappings
            .AsNoTracking()
            .ToDictionaryAsync(mapping => mapping.LibraryId, cancellationToken);
        // Grouping keeps the Path ordering of the query, so FirstOrDefault later yields the
        // alphabetically first folder of each library.
        var folderPathsByLibraryId = folderPaths
            .GroupBy(folderPath => folderPath.LibraryId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<FolderPathOption>)group
                    .Select(folderPath => new FolderPathOption(folderPath.Id, folderPath.Path))
                    .ToList());

        return libraries
            .Where(library => folderPathsByLibraryId.ContainsKey(library.Id))
            .Select(library =>
            {
                var libraryFolderPaths = folderPathsByLibraryId[library.Id];
                mappings.TryGetValue(library.Id, out var mapping);
                var libraryTypeName = KavitaLibraryTypes.Format(library.Type);
                var supportedDatabaseName = KavitaLibraryTypes.GetSupportedDatabaseName(library.Type);

                return new LibraryPathSettingsItem(
                    library.Id,
                    library.Name ?? $"Library {library.Id}",
                    library.Type,
                    libraryTypeName,
                    supportedDatabaseName,
                    supportedDatabaseName != null,
                    libraryFolderPaths,
                    mapping?.SelectedFolderPathId ?? libraryFolderPaths.FirstOrDefault()?.FolderPathId,
                    mapping?.LocalPath,
                    mapping?.IsEnabled ?? true,
                    mapping?.BlockOutsideSharing ?? false,
                    mapping?.HideInSafeMode ?? false,
                    mapping?.PreferredTitleLanguages,
                    mapping?.LastScannedAtUtc,
                    mapping?.LastScanStatus,
                    mapping?.LastScanMessage);
            })
            .ToList();
    }

    /// <summary>
    /// Updates sharing, safe-mode and title-language settings for each input library, creating a
    /// mapping when none exists. Returns the ids of libraries that received a new mapping in this
    /// call. Folder selection and local path are left untouched here.
    /// </summary>
    public async Task<IReadOnlyList<int>> SaveLibraryContentSettingsAsync(
        IEnumerable<LibraryContentSettingsInput> inputs,
        int userId,
        CancellationToken cancellationToken = default)
    {
        var inputList = inputs.ToList();
        var libraryIds = inputList.Select(input => input.LibraryId).Distinct().ToList();
        var supportedLibraries = await _kavitaContext.Libraries
            .Where(library => libraryIds.Contains(library.Id))
            .Select(library => new { library.Id, library.Type })
            .ToListAsync(cancellationToken);
        var metadataEnabledById = supportedLibraries
            .ToDictionary(library => library.Id, library => KavitaLibraryTypes.GetSupportedDatabaseName(library.Type) != null);

        var mappings = await _appContext.LibraryPathMappings
            .Where(mapping => libraryIds.Contains(mapping.LibraryId))
            .ToDictionaryAsync(mapping => mapping.LibraryId, cancellationToken);
        // One timestamp is shared by every mapping written in this call.
        var now = DateTime.UtcNow;
        var createdLibraryIds = new List<int>();

        foreach (var input in inputList)
        {
            if (!mappings.TryGetValue(input.LibraryId, out var mapping))
            {
                mapping = new LibraryPathMapping
                {
                    LibraryId = input.LibraryId,
                    IsEnabled = true,
                    CreatedAtUtc = now
                };
                _appContext.LibraryPathMappings.Add(mapping);
                createdLibraryIds.Add(input.LibraryId);
            }

            // A mapping stays enabled only if the library exists in Kavita, its type is supported by
            // a metadata catalogue, and it was enabled. An unknown library id still gets a
            // mapping, saved as disabled.
            mapping.IsEnabled = metadataEnabledById.TryGetValue(input.LibraryId, out var metadataEnabled) && metadataEnabled && mapping.IsEnabled;
            mapping.BlockOutsideSharing = input.BlockOutsideSharing;
            mapping.HideInSafeMode = input.HideInSafeMode;
            var preferredTitleLanguages = MangaBakaTitleSelector.ParsePreferredTitleLanguages(input.PreferredTitleLanguages);
            // Parsed languages are stored joined by ", "; when parsing yields none the column is
            // set to null rather than an empty string.
            mapping.PreferredTitleLanguages = preferredTitleLanguages.Count == 0 ? null : string.Join(", ", preferredTitleLanguages);
            mapping.UpdatedAtUtc = now;
            mapping.UpdatedByUserId = userId;
        }

        await _appContext.SaveChangesAsync(cancellationToken);
        return createdLibraryIds;
    }

    /// <summary>
    /// Validates every input against Kavita before saving: an unknown library id or folder path id
    /// throws InvalidOperationException, and SaveChangesAsync is then never reached by this call.
    /// Valid inputs set folder, local path and enabled flag, creating the mapping if needed.
    /// </summary>
    public async Task SaveLibraryPathMappingsAsync(
        IEnumerable<LibraryPathMappingInput> inputs,
        int userId,
        CancellationToken cancellationToken = default)
    {
        var inputList = inputs.ToList();
        var libraryIds = inputList.Select(input => input.LibraryId).Distinct().ToList();
        var libraries = await _kavitaContext.Libraries
            .Where(library => libraryIds.Contains(library.Id))
            .Select(library => new { library.Id, library.Name })
            .ToDictionaryAsync(library => library.Id, cancellationToken);
        // Only selected folder ids are gathered, so inputs with no selection add nothing to the
        // lookup query.
        var folderPathIds = inputList
            .Where(input => input.SelectedFolderPathId.HasValue)
            .Select(input => input.SelectedFolderPathId!.Value)
            .Distinct()
            .ToList();
        var folderPaths = await _kavitaContext.FolderPaths
            .Where(folderPath => folderPathIds.Contains(folderPath.Id))
            .ToDictionaryAsync(folderPath => folderPath.Id, cancellationToken);
        var mappings = await _appContext.LibraryPathMappings
            .Where(mapping => libraryIds.Contains(mapping.LibraryId))
            .ToDictionaryAsync(mapping => mapping.LibraryId, cancellationToken);

        foreach (var input in inputList)
        {
            if (!libraries.ContainsKey(input.LibraryId))
            {
                throw new InvalidOperationException($"Kavita library {input.LibraryId} was not found.");
            }

            if (input.SelectedFolderPathId.HasValue && !folderPaths.ContainsKey(input.SelectedFolderPathId.Value))
            {
                throw new InvalidOperationException($"Folder path {input.SelectedFolderPathId.Value} was not found.");
            }

            if (!mappings.TryGetValue(input.LibraryId, out var mapping))
            {
                mapping = new LibraryPathMapping
                {
                    LibraryId = input.LibraryId,
                    CreatedAtUtc = DateTime.UtcNow
                };
                _appContext.LibraryPathMappings.Add(mapping);
            }

            mapping.SelectedFolderPathId = input.SelectedFolderPathId;
            // A blank local path leaves the Kavita folder path itself as the scanned root.
            mapping.LocalPath = NormalizeRootPath(input.LocalPath);
            mapping.IsEnabled = input.IsEnabled;
            mapping.UpdatedAtUtc = DateTime.UtcNow;
            mapping.UpdatedByUserId = userId;
        }

        await _appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Picks the run with the latest StartedAtUtc, whatever its status; returns null when no run
    /// was ever recorded.
    /// </summary>
    public async Task<LibraryInventoryScanRun?> GetLatestScanRunAsync(CancellationToken cancellationToken = default)
    {
        return await _appContext.LibraryInventoryScanRuns
            .AsNoTracking()
            .OrderByDescending(run => run.StartedAtUtc)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Reads every Kavita library's type and asks the registry for the active provider of each;
    /// callers treat a library id missing from the result as having no provider.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, IMetadataMatchProvider>> BuildProviderByLibraryIdAsync(CancellationToken cancellationToken)
    {
        var libraryTypes = await _kavitaContext.Libraries
            .AsNoTracking()
            .ToDictionaryAsync(library => library.Id, library => library.Type, cancellationToken);
        return await _providerRegistry.GetActiveForLibrariesAsync(libraryTypes, cancellationToken);
    }

    /// <summary>
    /// Interprets the two include flags: both set keeps every row, neither set keeps none, and one
    /// set keeps rows of that state only. For example, IncludeMatched alone with hasMatch false
    /// returns false.
    /// </summary>
    private static bool IncludesMatchState(InventoryBrowseQuery query, bool hasMatch)
    {
        if (query.IncludeMatched && query.IncludeUnmatched)
        {
            return true;
        }

        if (!query.IncludeMatched && !query.IncludeUnmatched)
        {
            return false;
        }

        return query.IncludeMatched ? hasMatch : !hasMatch;
    }

    /// <summary>
    /// Resolves provider matches for a batch of rows and returns them keyed by inventory row id.
    /// Rows without a positive Kavita series id, or whose library has no provider, are skipped and
    /// get no entry, as do rows the provider returns nothing for.
    /// </summary>
    private async Task<Dictionary<int, ProviderSeriesMatch>> ResolveMatchStateAsync(
        IReadOnlyList<CandidateRow> candidates,
        IReadOnlyDictionary<int, IMetadataMatchProvider> providerByLibraryId,
        bool includeResults,
        CancellationToken cancellationToken)
    {
        // Grouping by provider and library lets each group be resolved in a single ResolveAsync
        // call instead of one call per row.
        var groups = new Dictionary<(IMetadataMatchProvider Provider, int LibraryId), List<CandidateRow>>();
        foreach (var candidate in candidates)
        {
            if (candidate.KavitaSeriesId is not > 0)
            {
                continue;
            }

            if (!providerByLibraryId.TryGetValue(candidate.LibraryId, out var provider))
            {
                continue;
            }

            var groupKey = (provider, candidate.LibraryId);
            if (!groups.TryGetValue(groupKey, out var rows))
            {
                rows = [];
                groups[groupKey] = rows;
            }

            rows.Add(candidate);
        }

        var result = new Dictionary<int, ProviderSeriesMatch>();
        foreach (var ((provider, libraryId), rows) in groups)
        {
            // Distinct because several inventory rows can point at the same Kavita series; each of
            // those rows then receives the same match object.
            var kavitaIds = rows.Select(row => row.KavitaSeriesId!.Value).Distinct().ToArray();
            var matches = await provider.ResolveAsync(kavitaIds, includeResults, libraryId, cancellationToken);
            foreach (var row in rows)
            {
                if (matches.TryGetValue(row.KavitaSeriesId!.Value, out var match))
                {
                    result[row.InventorySeriesId] = match;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Builds one browse row. The metadata link goes to the matched series page when there is a
    /// match with an external id, otherwise to a provider search for the display name; with no
    /// provider the link is null and the provider key falls back to MangaBaka.
    /// </summary>
    private static InventoryBrowseItem BuildBrowseItem(
        InventoryBrowseRowData row,
        IReadOnlyDictionary<int, string> libraryNameById,
        IMetadataMatchProvider? provider,
        ProviderSeriesMatch? match)
    {
        var hasMatch = match?.HasMatch ?? false;
        string? metadataUrl = null;
        if (provider != null)
        {
            var matchedExternalId = hasMatch ? match!.ExternalId : null;
            metadataUrl = matchedExternalId is { } externalId
                ? provider.BuildSeriesUrl(externalId)
                : provider.BuildSearchUrl(row.DisplayName);
        }

        return new InventoryBrowseItem(
            row.Id,
            row.LibraryId,
            libraryNameById.TryGetValue(row.LibraryId, out var libraryName) ? libraryName : $"Library {row.LibraryId}",
            row.DisplayName,
            row.RelativePath,
            row.FullPath,
            row.IsActive,
            row.FileCount,
            row.DirectoryCount,
            row.HasKavitaMatch,
            row.KavitaSeriesId,
            provider?.Key ?? MetadataProvider.MangaBaka,
            provider?.DisplayName,
            hasMatch,
            match?.ExternalId,
            match?.Title,
            match?.Status,
            match?.MatchMethod,
            match?.HasManualOverride ?? false,
            match?.ManualExternalId,
            row.LastSeenAtUtc,
            row.LastScannedAtUtc,
            row.MatchedAtUtc,
            metadataUrl,
            provider?.ExternalLinkLabel,
            provider?.OverrideIdLabel);
    }

    /// <summary>
    /// Returns export rows for the browse query, ordered by library id then display name. Match
    /// state lives with the providers, so every scoped row is loaded and resolved first;
    /// matchedState then filters in memory: null keeps all, true keeps matched rows, false keeps
    /// unmatched rows.
    /// </summary>
    public async Task<IReadOnlyList<InventoryExportRow>> GetInventoryExportRowsAsync(InventoryBrowseQuery query, bool? matchedState, CancellationToken cancellationToken = default)
    {
        var scopedRows = BuildInventoryBrowseQuery(query);

        var libraryNameById = await _kavitaContext.Libraries
            .AsNoTracking()
            .ToDictionaryAsync(
                library => library.Id,
                library => library.Name ?? $"Library {library.Id}",
                cancellationToken);

        var allRows = await scopedRows
            .OrderBy(series => series.LibraryPathMapping.LibraryId)
            .ThenBy(series => series.DisplayName)
            .Select(ProjectRowData)
            .ToListAsync(cancellationToken);
        var providerByLibraryId = await BuildProviderByLibraryIdAsync(cancellationToken);
        var matchesByRowId = await ResolveMatchStateAsync(
            allRows.Select(row => new CandidateRow(row.Id, row.LibraryId, row.KavitaSeriesId, row.DisplayName)).ToList(),
            providerByLibraryId,
            includeResults: true,
            cancellationToken);

        List<InventoryExportRow> exportRows = [];
        foreach (var row in allRows)
        {
            // A library with no provider, or a row with no resolved match, leaves these null and
            // the row is exported as unmatched.
            providerByLibraryId.TryGetValue(row.LibraryId, out var provider);
            matchesByRowId.TryGetValue(row.Id, out var match);
            var hasMatch = match?.HasMatch ?? false;

            if (matchedState.HasValue && hasMatch != matchedState.Value)
            {
                continue;
            }

            exportRows.Add(new InventoryExportRow(
                row.Id,
                row.LibraryId,
                libraryNameById.TryGetValue(row.LibraryId, out var libraryName) ? libraryName : $"Library {row.LibraryId}",
                row.DisplayName,
                row.RelativePath,
                row.FullPath,
                row.IsActive,
                row.FileCount,
                row.DirectoryCount,
                row.HasKavitaMatch,
                row.KavitaSeriesId,
                provider?.DisplayName,
                hasMatch,
                match?.ExternalId,
                match?.Title,
                match?.Status,
                match?.MatchMethod,
                match?.HasManualOverride ?? false,
                match?.ManualExternalId,
                row.LastSeenAtUtc,
                row.LastScannedAtUtc,
                row.MatchedAtUtc));
        }

        return exportRows;
    }

    /// <summary>
    /// Finds the provider and Kavita series behind the inventory row, then has the provider pin the
    /// match to the given catalogue series id for that user.
    /// </summary>
    public async Task ApplyManualOverrideAsync(
        int inventorySeriesId,
        int manualSeriesId,
        int userId,
        CancellationToken cancellationToken = default)
    {
        var (provider, kavitaSeriesId) = await ResolveMatchProviderForInventorySeriesAsync(inventorySeriesId, cancellationToken);
        await provider.ApplyOverrideAsync(kavitaSeriesId, manualSeriesId, userId, cancellationToken);
    }

    /// <summary>
    /// Same lookup as the override, then the provider records that this series has no match.
    /// </summary>
    public async Task ClearManualMatchAsync(
        int inventorySeriesId,
        int userId,
        CancellationToken cancellationToken = default)
    {
        var (provider, kavitaSeriesId) = await ResolveMatchProviderForInventorySeriesAsync(inventorySeriesId, cancellationToken);
        await provider.ForceNoMatchAsync(kavitaSeriesId, userId, cancellationToken);
    }

    /// <summary>
    /// Same lookup again, then the provider drops any manual choice and returns the series to
    /// automatic matching.
    /// </summary>
    public async Task ResetManualOverrideAsync(
        int inventorySeriesId,
        int userId,
        CancellationToken cancellationToken = default)
    {
        var (provider, kavitaSeriesId) = await ResolveMatchProviderForInventorySeriesAsync(inventorySeriesId, cancellationToken);
        await provider.ResetToAutoAsync(kavitaSeriesId, userId, cancellationToken);
    }
}
