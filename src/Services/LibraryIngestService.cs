/*
 * Runs library ingest scans and the admin edits made to their results. ScanAsync holds the shared
 * operation lock for a whole pass and creates a scan-run row. For each enabled folder mapping it
 * stages files, records volume online/offline transitions, matches staged items against
 * per-library contexts built once per pass, and adds the counts to the run's totals. Offline
 * volumes are skipped, and a failing mapping is recorded without stopping the others. The
 * remaining public methods list libraries and mappings, and let an admin force, clear or reset an
 * item's series match or block a title; each saves through the shared app DbContext.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using System.Security.Cryptography;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services;
public partial class LibraryIngestService
{
    /// <summary>
    /// Subfolders are walked recursively. Folders that cannot be read raise an error rather than
    /// being skipped silently, and reparse points such as symbolic links and junctions are not
    /// followed, so enumeration stays inside the mapped folder tree.
    /// </summary>
    private static readonly EnumerationOptions SafeEnumerationOptions = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = false,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    /// <summary>
    /// Match-method labels written to an item's MatchMethod. ClearManualMatchAsync uses the cleared
    /// variant.
    /// </summary>
    public const string AdminOverrideMatchMethod = "Admin override";
    public const string AdminOverrideClearMatchMethod = "Admin override: cleared";
    public const string ClusterProposedMatchMethod = "Cluster proposed";

    /// <summary>
    /// Besides naming the alias source, this value is written into MatchConfidence when an admin
    /// clears a match.
    /// </summary>
    public const string AdminAliasSource = "admin";

    // Release-specific words that can show up as leading tokens on an otherwise-identical
    // series title. Only tokens/phrases that are almost always scanlator or source-platform
    // wording, never something that would plausibly belong to a series title.
    private static readonly HashSet<string> ReleaseMetadataTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "kcrn",
        "ken",
        "kcv",
        "eyde"
    };

    /// <summary>
    /// Multi-word counterparts to the single tokens above, matched as whole phrases.
    /// </summary>
    private static readonly string[] ReleaseMetadataPhrases = ["digital version", "official digital release"];

    private const int ContainerEntryDisplayCap = 100;

    private readonly AppDbContext _appContext;
    private readonly KavitaDbContext _kavitaContext;
    private readonly MangaBakaMetadataService _mangaBakaMetadataService;
    private readonly LibraryIngestLockService _lockService;
    private readonly LibraryIngestArchiveService _archiveService;
    private readonly LibraryIngestVolumeMonitor _volumeMonitor;
    private readonly ServerStatusNotifier _serverStatus;
    private readonly SqliteDatabaseDiagnostics _sqliteDiagnostics;
    private readonly ILogger<LibraryIngestService> _logger;

    public LibraryIngestService(
        AppDbContext appContext,
        KavitaDbContext kavitaContext,
        MangaBakaMetadataService mangaBakaMetadataService,
        LibraryIngestLockService lockService,
        LibraryIngestArchiveService archiveService,
        LibraryIngestVolumeMonitor volumeMonitor,
        ServerStatusNotifier serverStatus,
        SqliteDatabaseDiagnostics sqliteDiagnostics,
        ILogger<LibraryIngestService> logger)
    {
        _appContext = appContext;
        _kavitaContext = kavitaContext;
        _mangaBakaMetadataService = mangaBakaMetadataService;
        _lockService = lockService;
        _archiveService = archiveService;
        _volumeMonitor = volumeMonitor;
        _serverStatus = serverStatus;
        _sqliteDiagnostics = sqliteDiagnostics;
        _logger = logger;
    }

    public async Task<LibraryIngestScanResult> ScanAsync(
        int? startedByUserId,
        string trigger,
        CancellationToken cancellationToken = default,
        IProgress<IngestProgress>? progress = null)
    {
        // The wait sits outside the try, so a cancellation while waiting never reaches the finally
        // block. That block must not release a lock this call never acquired.
        await _lockService.OperationLock.WaitAsync(cancellationToken);

        // One stopwatch wrapping the whole operation so a slow scan can be localized
        // from the log alone.
        var stopwatch = Stopwatch.StartNew();

        // Declared outside the try so the catch can attach the failure to the run,
        // status-notify, and persist the typed diagnostic fields even when the
        // exception escapes before the normal completion path.
        LibraryIngestScanRun? scanRun = null;

        try
        {
            // Ordering by library and then source path makes the processing order, and therefore
            // the progress index, the same on every run.
            var mappings = await _appContext.LibraryIngestFolderMappings
                .Where(mapping => mapping.IsEnabled)
                .OrderBy(mapping => mapping.LibraryId)
                .ThenBy(mapping => mapping.SourcePath)
                .ToListAsync(cancellationToken);

            // A blank or whitespace-only trigger is recorded as "manual"; any other value is
            // trimmed.
            scanRun = new LibraryIngestScanRun
            {
                Trigger = string.IsNullOrWhiteSpace(trigger) ? "manual" : trigger.Trim(),
                Status = "running",
                StartedByUserId = startedByUserId,
                StartedAtUtc = DateTime.UtcNow,
                MappingCount = mappings.Count
            };

            _appContext.LibraryIngestScanRuns.Add(scanRun);
            // The run is saved at once so its generated Id exists for the log line and for every
            // progress report that follows.
            await _appContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Library ingest scan #{RunId} started ({Trigger}) across {MappingCount} enabled folder mapping(s).",
                scanRun.Id,
                scanRun.Trigger,
                mappings.Count);

            // The opening report has index 0 of the mapping count, before any mapping has been
            // touched.
            progress?.Report(new IngestProgress(scanRun.Id,
                IngestOperationKind.Scan,
                "scanning",
                null,
                0,
                mappings.Count,
                null,
                null));

            // With nothing enabled, the run is finalized as completed and all counts are zero.
            // This path passes no status notifier or diagnostics to the finalizer.
            if (mappings.Count == 0)
            {
                await LibraryIngestRunFinalizer.FinalizeScanRunAsync(_appContext, scanRun, "completed");
                _logger.LogInformation(
                    "Library ingest scan #{RunId} finished in {Seconds:N1}s: no enabled folder mappings to scan.",
                    scanRun.Id,
                    stopwatch.Elapsed.TotalSeconds);
                return new LibraryIngestScanResult(0, 0, 0, 0, 0, 0);
            }

            // Contexts are built once per pass and keyed by library Id. Several mappings for the
            // same library therefore share one context.
            var matchContexts = await BuildMatchContextsAsync(mappings, cancellationToken);

            int totalDiscoveryCount = 0;
            int totalMatchedCount = 0;
            int totalPendingCount = 0;
            int totalBlockedCount = 0;
            int totalFailedCount = 0;
            int totalOfflineCount = 0;
            var failures = new List<string>();

            // Volume online/offline transitions happen mid-scan (no admin action). They're
            // collected here and alerted once at the end of the pass.
            var wentOffline = new List<(LibraryIngestFolderMapping Mapping, LibraryIngestVolumeMonitor.VolumeVerdict Verdict)>();
            var recovered = new List<LibraryIngestFolderMapping>();

            int processedMappingIndex = 0;
            foreach (var mapping in mappings)
            {
                // The index is raised before reporting, so the first mapping reports 1 of N and
                // the last reports N of N.
                processedMappingIndex++;
                progress?.Report(new IngestProgress(scanRun.Id,
                    IngestOperationKind.Scan,
                    "scanning",
                    mapping.SourcePath,
                    processedMappingIndex,
                    mappings.Count,
                    null,
                    null));
                try
                {
                    // Discovered files are counted even when the volume turns out to be offline,
                    // so the run's discovery total includes files seen on offline volumes.
                    var stageResult = await StageMappingFilesAsync(mapping, cancellationToken);
                    totalDiscoveryCount += stageResult.DiscoveredCount;

                    // Only changes of state are collected for alerting; a volume that stays
                    // offline or stays online adds nothing to either list.
                    var transition = _volumeMonitor.ApplyTransition(mapping, stageResult.Verdict, DateTime.UtcNow);
                    if (transition == LibraryIngestVolumeMonitor.VolumeTransition.WentOffline)
                    {
                        wentOffline.Add((mapping, stageResult.Verdict));
                    }
                    else if (transition == LibraryIngestVolumeMonitor.VolumeTransition.Recovered)
                    {
                        recovered.Add(mapping);
                    }

                    // An offline volume is marked "volume-offline" and saved, and matching is
                    // skipped. It adds to the offline count but not to the failed count, and it
                    // does not make the run fail.
                    if (!stageResult.Verdict.IsOnline)
                    {
                        _logger.LogWarning(
                            "Library ingest volume offline for library {LibraryId} ({SourcePath}): {Reason}",
                            mapping.LibraryId,
                            mapping.SourcePath,
                            stageResult.Verdict.OfflineReason);

                        mapping.LastScannedAtUtc = DateTime.UtcNow;
                        mapping.LastScanStatus = "volume-offline";
                        mapping.LastScanMessage = stageResult.Verdict.OfflineReason;
                        totalOfflineCount++;
                        await _appContext.SaveChangesAsync(cancellationToken);
                        continue;
                    }

                    // Staging and volume-state changes are saved before matching starts for this
                    // mapping.
                    await _appContext.SaveChangesAsync(cancellationToken);

                    if (!matchContexts.TryGetValue(mapping.LibraryId, out var matchContext))
                    {
                        // This throw is caught by the per-mapping catch below, so a missing
                        // context fails only this mapping and the loop moves on.
                        throw new InvalidOperationException($"Could not resolve ingest matching context for library {mapping.LibraryId}.");
                    }

                    var mappingMatchResult = await MatchMappingItemsAsync(mapping, matchContext, cancellationToken);
                    totalMatchedCount += mappingMatchResult.MatchedCount;
                    totalPendingCount += mappingMatchResult.PendingCount;
                    totalBlockedCount += mappingMatchResult.BlockedCount;
                    totalFailedCount += mappingMatchResult.FailedCount;

                    mapping.LastScannedAtUtc = DateTime.UtcNow;
                    mapping.LastScanStatus = "completed";
                    // For example, 5 files with 3 matched, 1 pending and 1 blocked give
                    // "Discovered 5 file(s); matched 3, pending 1, blocked 1." Failed items are
                    // not named in the message.
                    mapping.LastScanMessage = stageResult.DiscoveredCount == 0
                        ? "No files found in the ingest folder."
                        : $"Discovered {stageResult.DiscoveredCount} file(s); matched {mappingMatchResult.MatchedCount}, pending {mappingMatchResult.PendingCount}, blocked {mappingMatchResult.BlockedCount}.";
                }
                catch (Exception exception)
                {
                    // A per-mapping failure is logged and recorded on the mapping, and the loop
                    // continues. The failed total mixes item failures reported by matching with
                    // whole-mapping failures. For example, 2 failed items in one mapping plus one
                    // mapping that throws give 3.
                    _logger.LogError(exception,
                        "Library ingest scan failed for library {LibraryId} and source path {SourcePath}",
                        mapping.LibraryId,
                        mapping.SourcePath);

                    mapping.LastScannedAtUtc = DateTime.UtcNow;
                    mapping.LastScanStatus = "failed";
                    var failure = LibraryIngestRunFinalizer.DescribeException(exception);
                    mapping.LastScanMessage = failure;
                    failures.Add($"Library {mapping.LibraryId}: {failure}");
                    totalFailedCount++;
                }
            }

            if (totalOfflineCount > 0)
            {
                _logger.LogWarning(
                    "Library ingest scan skipped {OfflineCount} offline volume(s).",
                    totalOfflineCount);
            }

            // Best-effort, non-blocking channel for the offline/back-online transitions.
            try
            {
                // Both lists are sent together after the loop. A failure here is logged and
                // swallowed, so the run is still finalized.
                await _volumeMonitor.SendTransitionAlertsAsync(wentOffline, recovered, cancellationToken);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to send library ingest volume state webhook alert(s).");
            }

            scanRun.DiscoveryCount = totalDiscoveryCount;
            scanRun.MatchedCount = totalMatchedCount;
            scanRun.PendingCount = totalPendingCount;
            scanRun.BlockedCount = totalBlockedCount;
            scanRun.FailedCount = totalFailedCount;

            // Any failed mapping marks the whole run "failed". The error text lists one line per
            // failed mapping, prefixed with its library Id.
            await LibraryIngestRunFinalizer.FinalizeScanRunAsync(
                _appContext,
                scanRun,
                failures.Count == 0 ? "completed" : "failed",
                failures.Count == 0 ? null : string.Join(Environment.NewLine, failures),
                _serverStatus,
                _sqliteDiagnostics);

            _logger.LogInformation(
                "Library ingest scan #{RunId} finished in {Seconds:N1}s: {Discovered} file(s) discovered, {Matched} matched, {Pending} pending review, {Blocked} blocked, {Failed} failed{OfflineSuffix}.",
                scanRun.Id,
                stopwatch.Elapsed.TotalSeconds,
                totalDiscoveryCount,
                totalMatchedCount,
                totalPendingCount,
                totalBlockedCount,
                totalFailedCount,
                totalOfflineCount == 0 ? string.Empty : $", {totalOfflineCount} volume(s) offline");

            // The fourth count is always zero on this path. The error message is read back from
            // the run after finalizing.
            return new LibraryIngestScanResult(
                totalDiscoveryCount,
                totalMatchedCount,
                totalPendingCount,
                0,
                totalBlockedCount,
                totalFailedCount,
                scanRun.ErrorMessage);
        }
        catch (Exception exception)
        {
            // This catch sees errors outside the per-mapping try, such as loading mappings, saving
            // the run, building match contexts or finalizing. It does not see errors from
            // individual mappings.
            _logger.LogError(exception, "Library ingest scan failed before completion");

            // Record the failure on the run so the scan-history page can show it instead of
            // an orphaned "running..." entry. The exception then propagates to the caller
            // unchanged, so each entry point keeps its own error handling.
            if (scanRun is not null)
            {
                // The run status comes from classifying the exception instead of always being
                // "failed".
                await LibraryIngestRunFinalizer.FinalizeScanRunAsync(
                    _appContext,
                    scanRun,
                    LibraryIngestRunFinalizer.ClassifyException(exception),
                    LibraryIngestRunFinalizer.DescribeException(exception),
                    _serverStatus,
                    _sqliteDiagnostics);
            }

            throw;
        }
        finally
        {
            // The lock is released exactly once for each successful wait, on success, on a failure
            // and on cancellation after the lock is held.
            _lockService.OperationLock.Release();
        }
    }

    /// <summary>
    /// Reads the libraries from the Kavita database, ordered by name. A library with a null name is
    /// shown as "Library {Id}", for example "Library 7".
    /// </summary>
    public async Task<IReadOnlyList<IngestLibraryOption>> GetLibraryOptionsAsync(
        CancellationToken cancellationToken = default)
    {
        var libraries = await _kavitaContext.Libraries
            .AsNoTracking()
            .OrderBy(library => library.Name)
            .ToListAsync(cancellationToken);

        return libraries
            .Select(library => new IngestLibraryOption(
                library.Id,
                library.Name ?? $"Library {library.Id}",
                library.Type,
                KavitaLibraryTypes.Format(library.Type)))
            .ToList();
    }

    /// <summary>
    /// Joins mappings to Kavita libraries in memory. A mapping whose library no longer exists still
    /// appears, with a fallback name, type 0 and the label "Unknown".
    /// </summary>
    public async Task<IReadOnlyList<IngestFolderSettingsItem>> GetIngestFolderSettingsAsync(
        CancellationToken cancellationToken = default)
    {
        var libraries = await GetLibraryOptionsAsync(cancellationToken);
        var libraryLookup = libraries.ToDictionary(library => library.LibraryId);
        var mappings = await _appContext.LibraryIngestFolderMappings
            .AsNoTracking()
            .OrderBy(mapping => mapping.LibraryId)
            .ThenBy(mapping => mapping.SourcePath)
            .ToListAsync(cancellationToken);

        return mappings
            .Select(mapping =>
            {
                libraryLookup.TryGetValue(mapping.LibraryId, out var library);
                return new IngestFolderSettingsItem(
                    mapping.Id,
                    mapping.LibraryId,
                    library?.LibraryName ?? $"Library {mapping.LibraryId}",
                    library?.LibraryType ?? 0,
                    library?.LibraryTypeLabel ?? "Unknown",
                    mapping.SourcePath,
                    mapping.LocalPath,
                    mapping.CompletedFolderPath,
                    mapping.SkippedFolderPath,
                    mapping.ConflictFolderPath,
                    mapping.OnlineMarkerFileName,
                    mapping.IsEnabled,
                    mapping.AllowCreateNewSeriesFolders,
                    mapping.NamingMode,
                    mapping.LastScannedAtUtc,
                    mapping.LastScanStatus,
                    mapping.LastScanMessage,
                    GetEffectivePath(mapping));
            })
            .ToList();
    }

    /// <summary>
    /// Deleting an Id that is not present throws instead of succeeding silently.
    /// </summary>
    public async Task DeleteIngestFolderMappingAsync(int mappingId, CancellationToken cancellationToken = default)
    {
        var mapping = await _appContext.LibraryIngestFolderMappings
            .FirstOrDefaultAsync(existingMapping => existingMapping.Id == mappingId, cancellationToken)
            ?? throw new InvalidOperationException("That ingest folder mapping no longer exists.");

        _appContext.LibraryIngestFolderMappings.Remove(mapping);
        await _appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the run with the latest start time, or null when no scan has ever run.
    /// </summary>
    public Task<LibraryIngestScanRun?> GetLatestScanRunAsync(CancellationToken cancellationToken = default)
    {
        return _appContext.LibraryIngestScanRuns
            .AsNoTracking()
            .OrderByDescending(run => run.StartedAtUtc)
            .FirstOrDefaultAsync(cancellationToken);
    }
    /// <summary>
    /// Forces an item onto a chosen Kavita series. Without an alias the resolution is applied
    /// directly. With an alias, the alias is saved and the item is re-resolved through the normal
    /// path, so later scans of the same title match the same way.
    /// </summary>
    public async Task ApplyManualSeriesMatchAsync(
        int ingestItemId,
        int kavitaSeriesId,
        bool saveAlias,
        int userId,
        CancellationToken cancellationToken = default)
    {
        var (item, mapping, context) = await LoadEditableItemContextAsync(ingestItemId, cancellationToken);
        // The manual resolution is built first even in the alias branch, where only its proposed
        // or series name is used.
        var resolution = CreateManualSeriesResolution(mapping, context, kavitaSeriesId);
        var namingMode = await GetEffectiveNamingModeAsync(mapping, cancellationToken);

        if (saveAlias)
        {
            // The alias is keyed by the normalized parsed title, so an item without one cannot
            // store an alias.
            if (string.IsNullOrWhiteSpace(item.NormalizedParsedTitle))
            {
                throw new InvalidOperationException("This row does not have a normalized parsed title, so there is no alias key to save.");
            }

            await UpsertTitleAliasAsync(
                item,
                mapping.LibraryId,
                kavitaSeriesId,
                resolution.ProposedSeriesName ?? resolution.KavitaSeriesName,
                userId,
                cancellationToken);
            // The context is read from the database, so the alias is stored before it is reloaded.
            await _appContext.SaveChangesAsync(cancellationToken);
            // The context is rebuilt for this one library so that the alias just saved takes part
            // in the re-resolution that follows.
            context = (await BuildMatchContextsAsync([mapping], cancellationToken))[mapping.LibraryId];

            var refreshedResolution = await ResolveSingleItemAsync(item, mapping, context, cancellationToken);
            ApplyResolution(item, refreshedResolution, refreshedResolution.MatchedAtUtc);
            item.ProposedFileName = BuildProposedFileName(item, namingMode);
        }
        else
        {
            // Earlier match fields are cleared before the manual resolution is applied, so nothing
            // from a previous match is left behind.
            ResetMatchState(item);
            ApplyResolution(item, resolution, resolution.MatchedAtUtc);
            item.ProposedFileName = BuildProposedFileName(item, namingMode);
        }

        await _appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Detaches an item from any series and leaves it pending review. Every destination and naming
    /// field is cleared, and the failure message tells the admin what to do next.
    /// </summary>
    public async Task ClearManualMatchAsync(int ingestItemId, CancellationToken cancellationToken = default)
    {
        var (item, _, _) = await LoadEditableItemContextAsync(ingestItemId, cancellationToken);
        item.Status = "pending-review";
        item.MatchedKavitaSeriesId = null;
        item.MatchedKavitaSeriesName = null;
        item.MatchMethod = AdminOverrideClearMatchMethod;
        item.MatchConfidence = AdminAliasSource;
        item.RequiresNewSeriesFolder = false;
        item.ProposedSeriesName = null;
        item.ProposedFileName = null;
        item.DestinationRelativePath = null;
        item.DestinationFullPath = null;
        item.MatchedAtUtc = null;
        item.FailureMessage = "Cleared by admin review. Choose a Kavita series manually or reset this row back to automatic matching.";

        await _appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Re-runs automatic matching for a single item against its library's current context, undoing
    /// a manual match or clear.
    /// </summary>
    public async Task ResetAutomaticMatchAsync(int ingestItemId, CancellationToken cancellationToken = default)
    {
        var (item, mapping, context) = await LoadEditableItemContextAsync(ingestItemId, cancellationToken);
        var resolution = await ResolveSingleItemAsync(item, mapping, context, cancellationToken);
        var namingMode = await GetEffectiveNamingModeAsync(mapping, cancellationToken);

        ApplyResolution(item, resolution, resolution.MatchedAtUtc);
        item.ProposedFileName = BuildProposedFileName(item, namingMode);

        await _appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Blocks a title for the whole library, not only for the item's own mapping. Imported rows are
    /// refused, and the item needs a normalized title because that is the rule key.
    /// </summary>
    public async Task AddSeriesSkipRuleAsync(int ingestItemId, int userId, CancellationToken cancellationToken = default)
    {
        var item = await _appContext.LibraryIngestItems
            .Include(current => current.LibraryIngestFolderMapping)
            .FirstOrDefaultAsync(current => current.Id == ingestItemId, cancellationToken)
            ?? throw new InvalidOperationException($"Ingest row #{ingestItemId} was not found.");

        if (string.Equals(item.Status, "imported", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Imported ingest rows cannot be converted to skip rules.");
        }

        var normalizedTitle = item.NormalizedParsedTitle;
        if (string.IsNullOrWhiteSpace(normalizedTitle))
        {
            throw new InvalidOperationException("This row does not have a normalized parsed title, so it cannot create a series skip rule.");
        }

        var libraryId = item.LibraryIngestFolderMapping.LibraryId;
        var rule = await _appContext.LibraryIngestSeriesSkipRules
            .FirstOrDefaultAsync(
                rule => rule.LibraryId == libraryId && rule.NormalizedTitle == normalizedTitle,
                cancellationToken);

        // An existing rule for the same library and title is reused, so repeated requests do not
        // create duplicate rules.
        if (rule is null)
        {
            _appContext.LibraryIngestSeriesSkipRules.Add(new LibraryIngestSeriesSkipRule
            {
                LibraryId = libraryId,
                NormalizedTitle = normalizedTitle,
                RawTitleExample = item.ParsedTitle,
                CreatedAtUtc = DateTime.UtcNow
            });
        }

        // Matches every non-imported row with the same normalized title in any mapping of this
        // library, including the row that started the request.
        var siblings = await _appContext.LibraryIngestItems
            .Where(current => current.LibraryIngestFolderMapping.LibraryId == libraryId
                && current.NormalizedParsedTitle == normalizedTitle
                && current.Status != "imported")
            .ToListAsync(cancellationToken);

        foreach (var sibling in siblings)
        {
            sibling.Status = "blocked";
            sibling.FailureMessage = "Series is blocked by an ingest skip rule.";
        }

        // The new rule and the blocked rows are saved together in one call.
        await _appContext.SaveChangesAsync(cancellationToken);
    }
}
