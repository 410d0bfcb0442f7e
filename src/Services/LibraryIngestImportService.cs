/*
 * Imports every ingest item marked "matched" into the managed library as one tracked run. It takes
 * the shared operation lock without waiting, saves a run row, and reads the temp-path, naming and
 * conversion settings. It then walks the enabled folder mappings in library and source-path order.
 * For each mapping it checks the volume and applies the series skip rules, then sends each item
 * through ProcessItemAsync. That method hands bundles to ImportContainerItemAsync and single
 * archives to ImportArchiveFileAsync, which extracts, converts to WebP, rebuilds, validates and
 * copies through ProcessSingleCbzToTempAsync. All of these add to counters on the one run entity,
 * which are committed at mapping boundaries and throttled heartbeats, and the finally block always
 * removes the run's temp tree and releases the lock.
 */
using System.Diagnostics;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Keeps no per-run state in fields. Everything a run changes lives on the tracked run, item,
/// mapping and record entities in the one AppDbContext, and those changes reach the database only
/// when ImportAsync calls SaveChangesAsync.
/// </summary>
public sealed class LibraryIngestImportService
{
    /// <summary>
    /// Tracks the run, the items and the processing records. The helpers below only modify or add
    /// entities; a later save in ImportAsync persists them.
    /// </summary>
    private readonly AppDbContext _appContext;
    private readonly LibraryIngestArchiveService _archiveService;
    private readonly LibraryIngestImageConversionService _imageConversionService;
    /// <summary>
    /// Its OperationLock is tried with a zero timeout at the start of ImportAsync and released in
    /// its finally, so a second concurrent call fails at once instead of queuing.
    /// </summary>
    private readonly LibraryIngestLockService _lockService;
    /// <summary>
    /// Probes each mapping's volume, turns the probe into an online or offline verdict, and reports
    /// state changes. ImportAsync gathers those changes so alerts go out once per run.
    /// </summary>
    private readonly LibraryIngestVolumeMonitor _volumeMonitor;
    private readonly ServerStatusNotifier _serverStatus;
    private readonly SqliteDatabaseDiagnostics _sqliteDiagnostics;
    /// <summary>
    /// ContentRootPath is the base of the temp work folder when no temp-path setting is stored.
    /// </summary>
    private readonly IWebHostEnvironment _environment;
    private readonly ILogger<LibraryIngestImportService> _logger;

    /// <summary>
    /// How often a long-running import run reports how many items it has processed.
    /// Without this, only the per-file log lines (Debug level by default) mark progress, so
    /// the log shows nothing for the whole duration of a batch.
    /// </summary>
    private static readonly TimeSpan ProgressLogInterval = TimeSpan.FromMinutes(10);

    public LibraryIngestImportService(
        AppDbContext appContext,
        LibraryIngestArchiveService archiveService,
        LibraryIngestImageConversionService imageConversionService,
        LibraryIngestLockService lockService,
        LibraryIngestVolumeMonitor volumeMonitor,
        ServerStatusNotifier serverStatus,
        SqliteDatabaseDiagnostics sqliteDiagnostics,
        IWebHostEnvironment environment,
        ILogger<LibraryIngestImportService> logger)
    {
        _appContext = appContext;
        _archiveService = archiveService;
        _imageConversionService = imageConversionService;
        _lockService = lockService;
        _volumeMonitor = volumeMonitor;
        _serverStatus = serverStatus;
        _sqliteDiagnostics = sqliteDiagnostics;
        _environment = environment;
        _logger = logger;
    }

    /// <summary>
    /// Runs one import pass and returns the run's totals and Id. A null mappingId means every
    /// enabled mapping, and a blank trigger is recorded as "manual". It throws
    /// InvalidOperationException when another operation holds the lock. Any other failure finalizes
    /// the run with a classified status and is rethrown.
    /// </summary>
    public async Task<LibraryIngestImportResult> ImportAsync(
        int? startedByUserId,
        string? trigger,
        int? mappingId,
        CancellationToken cancellationToken = default,
        IProgress<IngestProgress>? progress = null)
    {
        // This check sits outside the try on purpose. If it throws, the finally block does not
        // run, so a lock this call never acquired is not released.
        if (!_lockService.OperationLock.Wait(0))
        {
            throw new InvalidOperationException("Library ingest scan/import is already running.");
        }

        // Times the whole run for the ten-minute progress log and for the finish log.
        var runStopwatch = Stopwatch.StartNew();
        // Declared before the try so the catch block can finalize the run and the finally block
        // can delete the temp folder.
        LibraryIngestImportRun? run = null;
        string? tempRoot = null;
        try
        {
            // The run starts as "running". The trigger is trimmed, so " scheduled " is stored as
            // "scheduled".
            run = new LibraryIngestImportRun
            {
                RunIdentifier = Guid.NewGuid(),
                TriggerType = string.IsNullOrWhiteSpace(trigger) ? "manual" : trigger.Trim(),
                Status = "running",
                StartedByUserId = startedByUserId,
                StartedAtUtc = DateTime.UtcNow
            };

            // Saved before any work, so the row exists and its Id can be stamped on items,
            // progress reports and processing records.
            _appContext.LibraryIngestImportRuns.Add(run);
            await _appContext.SaveChangesAsync(cancellationToken);

            // Counted once with the same enabled/mappingId filter as the mapping query below.
            // Items in a mapping later skipped as offline stay in this total but never advance
            // itemNumber. For example, with 212 queued and an offline mapping holding 12, the last
            // report reads 200 of 212.
            var totalItems = await _appContext.LibraryIngestItems
                .Where(item => item.Status == "matched")
                .CountAsync(
                    item => _appContext.LibraryIngestFolderMappings.Any(
                        m => m.Id == item.LibraryIngestFolderMappingId
                            && m.IsEnabled
                            && (!mappingId.HasValue || m.Id == mappingId.Value)),
                    cancellationToken);

            // Totals for the whole run so a headless client can show "item 14 of 212".
            var itemNumber = 0;
            // Null until the first heartbeat has been written. ShouldWriteHeartbeat compares it
            // with the current time to throttle writes.
            var lastProgressWriteUtc = (DateTime?)null;
            // Starts at the run's start, so the first periodic progress log comes no sooner than
            // ProgressLogInterval after it.
            var lastProgressLogUtc = DateTime.UtcNow;
            // Opening report: position 0 of the total, with no file name yet.
            progress?.Report(new IngestProgress(
                run.Id, IngestOperationKind.Import, "starting", null, 0, totalItems));

            _logger.LogInformation(
                "Library ingest import #{RunId} started ({Trigger}): {TotalItems} matched item(s) queued.",
                run.Id, run.TriggerType, totalItems);

            // A subfolder named after the run's GUID. It is assigned inside the try so the finally
            // block deletes it even when a later step throws.
            tempRoot = await ResolveTempRootAsync(run.RunIdentifier, cancellationToken);
            // A stored value that is missing, blank or not a valid bool falls back to false. The
            // result feeds into LibraryIngestNamingMode.Resolve for each mapping.
            var preserveOriginalFilename = await GetBoolSettingAsync(
                "library_ingest_preserve_original_filename",
                false,
                cancellationToken);

            // Respect the admin's image-conversion settings.
            var conversionQuality = await GetIntSettingAsync(
                "library_ingest_conversion_quality",
                82,
                0,
                100,
                cancellationToken);

            // Both conversion settings are clamped. Quality "150" becomes 100 and "abc" becomes
            // 82. A minimum savings of "250" becomes 100 and "12.5" stays 12.5.
            var minSavingsPct = await GetDecimalSettingAsync(
                "library_ingest_conversion_min_savings_pct",
                5m,
                0m,
                100m,
                cancellationToken);

            // Check volume state before doing any work: an unavailable library must be surfaced,
            // not silently "completed" with every move failing into a fresh empty folder.
            var mappings = await _appContext.LibraryIngestFolderMappings
                .Where(mapping => mapping.IsEnabled && (!mappingId.HasValue || mapping.Id == mappingId.Value))
                .OrderBy(mapping => mapping.LibraryId)
                .ThenBy(mapping => mapping.SourcePath)
                .ToListAsync(cancellationToken);

            // Volume state is collected for the whole run and announced after it: a pass over many
            // libraries mounted from one SMB share would otherwise flap the webhook once per mapping.
            var wentOffline = new List<(LibraryIngestFolderMapping Mapping, LibraryIngestVolumeMonitor.VolumeVerdict Verdict)>();
            // Mappings whose volume came back online during this pass. They are announced together
            // with wentOffline after the loop.
            var recovered = new List<LibraryIngestFolderMapping>();

            // Mappings are handled one after another, and each ends with a save. A failure in a
            // later mapping leaves the earlier mappings' item updates already committed.
            foreach (var mapping in mappings)
            {
                // Skip rules are per library and compared case-insensitively against each item's
                // normalized title. They are reloaded for each mapping, even when two mappings
                // share a library.
                var skipRules = await _appContext.LibraryIngestSeriesSkipRules
                    .AsNoTracking()
                    .Where(rule => rule.LibraryId == mapping.LibraryId)
                    .Select(rule => rule.NormalizedTitle)
                    .ToHashSetAsync(StringComparer.OrdinalIgnoreCase, cancellationToken);

                // Loaded with tracking because every item's status, messages and run Id are
                // changed in place and saved with the mapping.
                var items = await _appContext.LibraryIngestItems
                    .Where(item => item.LibraryIngestFolderMappingId == mapping.Id && item.Status == "matched")
                    .OrderBy(item => item.Id)
                    .ToListAsync(cancellationToken);

                // A mapping with nothing matched counts as a skipped folder and is not probed, so
                // its volume state is not re-evaluated on this pass.
                if (items.Count == 0)
                {
                    run.FoldersSkipped++;
                    continue;
                }

                var effectivePath = LibraryIngestPaths.GetEffectivePath(mapping);
                // The probe is told how many of the matched files still exist against how many are
                // expected. For example, 0 of 40 present is evidence the mount is gone rather than
                // a few deleted files.
                var itemsFound = items.Count(item => !string.IsNullOrWhiteSpace(item.FullPath) && File.Exists(item.FullPath));
                var verdict = _volumeMonitor.Evaluate(_volumeMonitor.Probe(mapping, effectivePath, itemsFound, items.Count));
                // A transition is returned when the state changes. The offline and recovered cases
                // are queued here rather than alerted at once.
                var transition = _volumeMonitor.ApplyTransition(mapping, verdict, DateTime.UtcNow);
                if (transition == LibraryIngestVolumeMonitor.VolumeTransition.WentOffline)
                {
                    wentOffline.Add((mapping, verdict));
                }
                else if (transition == LibraryIngestVolumeMonitor.VolumeTransition.Recovered)
                {
                    recovered.Add(mapping);
                }

                // An offline mapping is skipped without touching its items, which stay "matched"
                // for the next run. The save keeps the skip and whatever the volume monitor
                // recorded on the mapping.
                if (!verdict.IsOnline)
                {
                    _logger.LogWarning(
                        "Skipping library ingest import for library {LibraryId} ({SourcePath}): {Reason}",
                        mapping.LibraryId,
                        mapping.SourcePath,
                        verdict.OfflineReason);
                    run.FoldersSkipped++;
                    await _appContext.SaveChangesAsync(cancellationToken);
                    continue;
                }

                // Combines the mapping's own naming mode with the global preserve-original flag
                // into the single mode string used for destination names.
                var namingMode = LibraryIngestNamingMode.Resolve(mapping.NamingMode, preserveOriginalFilename);

                // Becomes true when at least one item in this mapping reaches the library, which
                // decides completed versus skipped below.
                var mappingHasImports = false;
                foreach (var item in items)
                {
                    // A cancellation here throws to the outer catch, which finalizes the run.
                    // Items not yet reached keep their "matched" status.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Stamped before any outcome, so skipped, failed and conflicted items are all
                    // tied to this run.
                    item.ImportRunId = run.Id;
                    itemNumber++;

                    // The current file goes straight to the dashboard.
                    progress?.Report(new IngestProgress(
                        run.Id, IngestOperationKind.Import, "processing", item.FileName,
                        itemNumber, totalItems));

                    // Persist the current file and a heartbeat so the dashboard's headline can show
                    // work in flight. Throttled, and written without the run's cancellation token.
                    var nowUtc = DateTime.UtcNow;
                    // This save also flushes every pending tracked change, including earlier
                    // items' statuses, records and run counters, not just the heartbeat fields.
                    if (LibraryIngestRunFinalizer.ShouldWriteHeartbeat(lastProgressWriteUtc, nowUtc))
                    {
                        run.LastProgressAtUtc = nowUtc;
                        run.CurrentActivity = $"Processing: {item.FileName}";
                        await _appContext.SaveChangesAsync(CancellationToken.None);
                        lastProgressWriteUtc = nowUtc;
                    }

                    // Logs at most once per interval, and only when an item starts. With a
                    // 10-minute interval, items starting at minutes 9 and 11 produce one log at
                    // 11, and the next comes no earlier than minute 21.
                    if (nowUtc - lastProgressLogUtc >= ProgressLogInterval)
                    {
                        _logger.LogInformation(
                            "Library ingest import #{RunId} progress: {Processed}/{TotalItems} item(s) after {Minutes:N0}m — {Imported} imported, {Skipped} skipped, {Conflicted} conflicted, {Failed} failed. Current: {FileName}",
                            run.Id,
                            itemNumber,
                            totalItems,
                            runStopwatch.Elapsed.TotalMinutes,
                            run.FilesProcessed,
                            run.FilesSkipped,
                            run.FilesConflicted,
                            run.FilesFailed,
                            item.FileName);
                        lastProgressLogUtc = nowUtc;
                    }

                    // A blank normalized title never matches a skip rule. A blocked item gets a
                    // "skipped" record and never reaches ProcessItemAsync.
                    if (!string.IsNullOrWhiteSpace(item.NormalizedParsedTitle) && skipRules.Contains(item.NormalizedParsedTitle))
                    {
                        run.FilesSkipped++;
                        item.Status = "blocked";
                        item.FailureMessage = "Series is blocked by an ingest skip rule.";
                        // A fresh, unstarted Stopwatch, so the record's processing time is 0 ms.
                        AddProcessingRecord(run, item, "skipped", item.FullPath ?? item.FileName, null, new Stopwatch(),
                            "not-attempted", 0, 0, 0, item.FailureMessage);
                        continue;
                    }

                    // The callback closes over this copy rather than the loop-wide counter, so any
                    // report it makes carries this item's position.
                    var progressItemNumber = itemNumber;
                    var itemProgress = new IngestItemProgressReporter(
                        (phase, inner, unit) => progress?.Report(new IngestProgress(
                            run.Id, IngestOperationKind.Import, phase, item.FileName, progressItemNumber, totalItems,
                            inner, unit)),
                        "processing");
                    // Returns true only when something reached the library. Per-item failures are
                    // recorded inside and do not throw, except for cancellation and unavailable
                    // image conversion.
                    var itemIngested = await ProcessItemAsync(
                        run,
                        mapping,
                        item,
                        tempRoot!,
                        namingMode,
                        conversionQuality,
                        minSavingsPct,
                        cancellationToken,
                        itemProgress);
                    // One successful item is enough to count the whole mapping as completed.
                    mappingHasImports |= itemIngested;
                }

                if (mappingHasImports)
                {
                    run.FoldersCompleted++;
                }
                else
                {
                    run.FoldersSkipped++;
                }

                // Commits this mapping's item statuses, processing records and run counters before
                // moving to the next mapping.
                await _appContext.SaveChangesAsync(cancellationToken);
            }

            // Volume alerts are sent once per run, after every mapping has been checked.
            try
            {
                // Reached only when every mapping finished. A failure that aborts the loop skips
                // these alerts, and a webhook failure here is logged without failing the run.
                await _volumeMonitor.SendTransitionAlertsAsync(wentOffline, recovered, cancellationToken);
            }
            catch (Exception webhookEx)
            {
                _logger.LogError(webhookEx, "Failed to send library ingest volume state webhook alert(s).");
            }

            // A run that reaches this point is "completed" even if some of its files failed or
            // conflicted. The per-file counters carry that detail.
            await LibraryIngestRunFinalizer.FinalizeImportRunAsync(_appContext, run, "completed");
            // SavedMb is the byte total divided by 1024 twice; for example, 524288000 bytes logs
            // as 500 MB.
            _logger.LogInformation(
                "Library ingest import #{RunId} finished in {Minutes:N1}m: {Imported} imported, {Skipped} skipped, {Conflicted} conflicted, {Failed} failed across {FoldersCompleted} folder(s) ({FoldersSkipped} skipped); {SavedMb:N0} MB saved.",
                run.Id,
                runStopwatch.Elapsed.TotalMinutes,
                run.FilesProcessed,
                run.FilesSkipped,
                run.FilesConflicted,
                run.FilesFailed,
                run.FoldersCompleted,
                run.FoldersSkipped,
                run.SpaceSavedBytes / 1024.0 / 1024.0);

            return new LibraryIngestImportResult(
                run.FilesProcessed,
                run.FilesSkipped,
                run.FilesFailed,
                run.FilesConflicted,
                run.TotalOriginalBytes,
                run.TotalFinalBytes,
                run.SpaceSavedBytes,
                run.Id);
        }
        catch (Exception ex)
        {
            // Catches every failure, including cancellation and unavailable image conversion.
            // ClassifyException chooses the run's final status, and the status notifier and SQLite
            // diagnostics go to the finalizer.
            _logger.LogError(ex, "Library ingest import failed");
            if (run != null)
            {
                await LibraryIngestRunFinalizer.FinalizeImportRunAsync(
                    _appContext,
                    run,
                    LibraryIngestRunFinalizer.ClassifyException(ex),
                    LibraryIngestRunFinalizer.DescribeException(ex),
                    _serverStatus,
                    _sqliteDiagnostics);
            }
            // A bare rethrow keeps the original stack trace for the caller.
            throw;
        }
        finally
        {
            // Deletes the whole per-run temp tree recursively. A cleanup failure is only logged,
            // so it cannot replace the run's result or its original exception.
            if (!string.IsNullOrWhiteSpace(tempRoot) && Directory.Exists(tempRoot))
            {
                try
                {
                    Directory.Delete(tempRoot, true);
                }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(cleanupEx, "Failed to clean up ingest temp directory {TempRoot}", tempRoot);
                }
            }

            // Always reached once the lock was acquired above, so an import that fails or is
            // cancelled still frees the lock for the next scan or import.
            _lockService.OperationLock.Release();
        }
    }

    /// <summary>
    /// Imports <paramref name="item"/>. Returns true only when the file actually reached the
    /// managed library, so callers can count a folder as done-versus-skipped accurately: an item
    /// that is processed but fails, conflicts, or is filtered out is never "completed".
    /// </summary>
    private async Task<bool> ProcessItemAsync(
        LibraryIngestImportRun run,
        LibraryIngestFolderMapping mapping,
        LibraryIngestItem item,
        string runTempRoot,
        string namingMode,
        int conversionQuality,
        decimal minSavingsPct,
        CancellationToken cancellationToken,
        IngestItemProgressReporter? progress = null)
    {
        // Times this item from the start. The same stopwatch is passed down and read by every
        // processing record written for it.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // A file that vanished since the scan is marked failed, with a "failed" record that
            // names its last known path.
            if (string.IsNullOrWhiteSpace(item.FullPath) || !File.Exists(item.FullPath))
            {
                run.FilesFailed++;
                item.Status = "failed";
                item.FailureMessage = "This file is no longer in the ingest folder — it was moved or deleted after the last scan. Re-run a scan to clear this row.";
                AddProcessingRecord(run, item, "failed", item.FullPath ?? item.FileName, null, stopwatch,
                    "not-attempted", 0, 0, 0, item.FailureMessage);
                return false;
            }

            var sourcePath = item.FullPath;
            // The run Id, item Id and a fresh GUID keep this item's scratch space apart from every
            // other item's, even if the same item is processed twice in one run.
            var itemTempRoot = Path.Combine(runTempRoot, $"import-{run.Id}-{item.Id}-{Guid.NewGuid():N}");
            Directory.CreateDirectory(itemTempRoot);

            try
            {
                // A container holds whole comics, which are each filed separately. Any other
                // archive is imported as one comic.
                var isContainer = await _archiveService.IsContainerArchiveAsync(sourcePath, cancellationToken);

                if (isContainer)
                {
                    return await ImportContainerItemAsync(
                        run,
                        mapping,
                        item,
                        sourcePath,
                        itemTempRoot,
                        namingMode,
                        conversionQuality,
                        minSavingsPct,
                        stopwatch,
                        cancellationToken,
                        progress);
                }

                // Also writes the item's ProposedFileName as a side effect. A blank result means
                // the series has no destination folder.
                var destinationPath = ResolveDestinationPath(item, namingMode);
                if (string.IsNullOrWhiteSpace(destinationPath))
                {
                    run.FilesSkipped++;
                    // Not a processing failure — the series is matched, only the destination folder
                    // is missing. Keep it 'blocked' (Needs Attention) instead of parking it in the
                    // red 'failed' bucket as if the disk or the pipeline had broken.
                    item.Status = "blocked";
                    item.FailureMessage = "This file is matched to a series but there is nowhere to put it — the series has no destination folder. Pick the series again to rebuild the destination.";
                    AddProcessingRecord(run, item, "skipped", sourcePath, null, stopwatch, "not-attempted", TryGetFileSize(sourcePath),
                        0, 0, item.FailureMessage);
                    return false;
                }

                // Files at the top of the ingest folder are never moved. Files in subfolders are
                // moved into the completed folder after a successful copy, or into the conflict
                // folder on a duplicate.
                var disposition = item.SourceIsRootLevel
                    ? SourceDisposition.LeaveInPlace
                    : SourceDisposition.MoveToCompleted;

                var outcome = await ImportArchiveFileAsync(
                    run,
                    mapping,
                    item,
                    sourcePath,
                    destinationPath,
                    itemTempRoot,
                    disposition,
                    stopwatch,
                    conversionQuality,
                    minSavingsPct,
                    cancellationToken,
                    progress);

                // An item that is neither imported nor conflicted returns false without any status
                // change here.
                switch (outcome.Status)
                {
                    case ArchiveImportStatus.Imported:
                        item.Status = "imported";
                        item.FailureMessage = null;
                        item.ImportedAtUtc = DateTime.UtcNow;
                        item.FinalSizeBytes = outcome.FinalSizeBytes;
                        item.ConflictPath = null;
                        return true;
                    // ConflictPath is null when the source was root-level, because a root-level
                    // copy is not moved into the conflict folder.
                    case ArchiveImportStatus.Conflicted:
                        item.Status = "blocked";
                        item.ConflictPath = outcome.ConflictPath;
                        item.FailureMessage = DescribeFileAlreadyInLibrary(item, destinationPath, outcome.ConflictPath);
                        return false;
                    default:
                        return false;
                }
            }
            finally
            {
                // Runs on success and on failure alike. If this delete throws, the exception
                // reaches the general catch below and marks the item failed.
                if (Directory.Exists(itemTempRoot))
                {
                    Directory.Delete(itemTempRoot, true);
                }

                // Runs after the source may have been moved away, so the now-empty subfolders it
                // lived in can be removed.
                TryPruneEmptySourceFolders(mapping, item);
            }
        }
        catch (ImageConversionUnavailableException)
        {
            // Not handled per item: it propagates to ImportAsync and ends the whole run.
            stopwatch.Stop();
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Catches every per-item error except a cancellation of this run's token. An
            // OperationCanceledException from some other source is treated as an ordinary item
            // failure.
            stopwatch.Stop();
            _logger.LogWarning(ex, "Failed to import ingest item {ItemId}", item.Id);
            run.FilesFailed++;
            item.Status = "failed";
            // The item card gets the finalizer's description of the exception, while the record's
            // failure reason uses the archive-oriented wording from DescribeArchiveFailure.
            item.FailureMessage = LibraryIngestRunFinalizer.DescribeException(ex);
            AddProcessingRecord(run, item, "failed", item.FullPath ?? item.FileName, null, stopwatch, "not-attempted",
                TryGetFileSize(item.FullPath), 0, 0, DescribeArchiveFailure(ex, item.FullPath ?? item.FileName), ex);
            return false;
        }
    }

    /// <summary>
    /// Only adds a record to the context. It is written by the next SaveChangesAsync, together with
    /// the run counters updated beside it.
    /// </summary>
    private void AddProcessingRecord(
        LibraryIngestImportRun run,
        LibraryIngestItem? item,
        string outcome,
        string sourcePath,
        string? destinationPath,
        Stopwatch stopwatch,
        string conversionResult = "not-attempted",
        long originalSizeBytes = 0,
        long finalSizeBytes = 0,
        long spaceSavedBytes = 0,
        string? failureReason = null,
        Exception? error = null,
        string? containerPath = null)
    {
        // ProcessingTimeMs is read when the record is created, so a stopwatch still running gives
        // the elapsed time so far.
        _appContext.LibraryIngestProcessingRecords.Add(new LibraryIngestProcessingRecord
        {
            ImportRunId = run.Id,
            IngestItemId = item?.Id,
            SourcePath = sourcePath,
            DestinationPath = destinationPath ?? string.Empty,
            OriginalSizeBytes = originalSizeBytes,
            FinalSizeBytes = finalSizeBytes,
            SpaceSavedBytes = spaceSavedBytes,
            ProcessingTimeMs = stopwatch.ElapsedMilliseconds,
            ConversionResult = conversionResult,
            ProcessedAtUtc = DateTime.UtcNow,
            Outcome = outcome,
            FailureReason = failureReason,
            ErrorDetail = error is null ? null : $"{error.GetType().Name}: {error.Message}",
            ContainerPath = containerPath,
            // When the container is known, the entry name is just the inner file name.
            ContainerEntryName = containerPath is null ? null : Path.GetFileName(sourcePath)
        });
    }

    /// <summary>
    /// Returns 0 for a blank or missing path. It swallows only IOException; other errors, such as
    /// permission errors, still propagate.
    /// </summary>
    private static long TryGetFileSize(string? path)
    {
        try
        {
            return string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? 0L : new FileInfo(path).Length;
        }
        catch (IOException)
        {
            return 0L;
        }
    }

    /// <summary>
    /// Imports a single .cbz/.cbr to its destination — converting / rebuilding the default way
    /// (WebP images kept only when they save a worthwhile amount, with a guaranteed fallback to
    /// the original when the rebuild would be broken).
    /// </summary>
    private async Task<ArchiveImportOutcome> ImportArchiveFileAsync(
        LibraryIngestImportRun run,
        LibraryIngestFolderMapping mapping,
        LibraryIngestItem item,
        string sourceArchivePath,
        string destinationPath,
        string itemTempRoot,
        SourceDisposition disposition,
        Stopwatch stopwatch,
        int conversionQuality,
        decimal minSavingsPct,
        CancellationToken cancellationToken,
        IngestItemProgressReporter? progress = null,
        string? containerPath = null)
    {
        // A destination with no parent directory is treated as an error. The exception becomes a
        // failed item in the caller's catch.
        var destinationDir = Path.GetDirectoryName(destinationPath);
        if (string.IsNullOrWhiteSpace(destinationDir))
        {
            throw new InvalidOperationException($"Destination path '{destinationPath}' has no directory.");
        }
        Directory.CreateDirectory(destinationDir);

        // An existing destination is never overwritten. The incoming file counts as conflicted and
        // gets a record whose reason names the existing file.
        if (File.Exists(destinationPath))
        {
            var skippedOriginalSize = TryGetFileSize(sourceArchivePath);

            string? conflictPath = null;
            // Only a subfolder source is parked in the conflict folder. Root-level sources and
            // bundle entries, which use LeaveInPlace, stay where they are, and conflictPath stays
            // null.
            if (disposition == SourceDisposition.MoveToCompleted)
            {
                conflictPath = MoveSourceIntoManagedFolder(
                    sourceArchivePath,
                    mapping,
                    LibraryIngestPaths.ResolveConflictFolderPath(mapping));
            }

            run.FilesConflicted++;
            AddProcessingRecord(
                run,
                item,
                "conflicted",
                sourceArchivePath,
                destinationPath,
                stopwatch,
                "not-attempted",
                skippedOriginalSize,
                0,
                0,
                failureReason: $"{Path.GetFileName(destinationPath)} is already in the library, so nothing was overwritten." +
                               (conflictPath is not null ? $" This copy was moved to {conflictPath}." : string.Empty),
                containerPath: containerPath);

            return new ArchiveImportOutcome(ArchiveImportStatus.Conflicted, ConflictPath: conflictPath);
        }

        // A work directory unique to this archive under the item's temp root, disposed when the
        // method returns. Bundle entries therefore each get their own directory beside the shared
        // extraction folder.
        using var workDir = IngestWorkDirectory.CreateUnder(itemTempRoot,
            onCleanupFailure: (ex, path) => _logger.LogWarning(ex, "Failed to clean up ingest work directory {WorkDir}", path));

        // Measured before processing so the savings can be computed against the source as it was.
        var originalSize = new FileInfo(sourceArchivePath).Length;
        var (workPath, conversionResult) = await ProcessSingleCbzToTempAsync(
            sourceArchivePath,
            workDir.Path,
            conversionQuality,
            minSavingsPct,
            cancellationToken,
            progress);

        // Report the copy into the library as its own phase.
        progress?.SetPhase("placing");

        // With overwrite false, a file that appeared at the destination after the check above
        // makes this throw, and the caller records the item as failed instead of replacing it.
        File.Copy(workPath, destinationPath, overwrite: false);

        // The source is moved only after the copy succeeded. The existence check covers a source
        // that is no longer present.
        if (disposition == SourceDisposition.MoveToCompleted && File.Exists(sourceArchivePath))
        {
            MoveSourceIntoManagedFolder(
                sourceArchivePath,
                mapping,
                LibraryIngestPaths.ResolveCompletedFolderPath(mapping));
        }

        var finalSize = new FileInfo(destinationPath).Length;
        // Negative savings are floored at zero. A 50 MB source rebuilt to 42 MB saves 8 MB, but
        // one rebuilt to 51 MB saves 0, not -1 MB.
        var savedBytes = Math.Max(0, originalSize - finalSize);
        run.FilesProcessed++;
        run.TotalOriginalBytes += originalSize;
        run.TotalFinalBytes += finalSize;
        run.SpaceSavedBytes += savedBytes;

        AddProcessingRecord(
            run,
            item,
            "imported",
            sourceArchivePath,
            destinationPath,
            stopwatch,
            conversionResult,
            originalSize,
            finalSize,
            savedBytes,
            containerPath: containerPath);

        // The final size is taken from the copy in the library, not from the temp file.
        return new ArchiveImportOutcome(ArchiveImportStatus.Imported, FinalSizeBytes: finalSize);
    }

    /// <summary>
    /// Unpacks one .cbz/.zip download, files each embedded comic into its series, converts its
    /// images for every placed comic (the same way a top-level .cbz is converted), and then
    /// decides the fate of the container itself.
    /// </summary>
    /// <remarks>
    /// A container holds whole comics, so each one is an ordinary import. The container is
    /// unpacked once and shared by all of them. The container is then parked: no duplicates →
    /// Completed, any duplicate → Conflict; after a failure, or for a root-level source, it is
    /// left in place.
    /// </remarks>
    private async Task<bool> ImportContainerItemAsync(
        LibraryIngestImportRun run,
        LibraryIngestFolderMapping mapping,
        LibraryIngestItem item,
        string containerPath,
        string itemTempRoot,
        string namingMode,
        int conversionQuality,
        decimal minSavingsPct,
        Stopwatch stopwatch,
        CancellationToken cancellationToken,
        IngestItemProgressReporter? progress = null)
    {
        // Extraction and placement are reported through the item's own progress reporter, so the
        // dashboard shows the bundle's name, with the current inner comic set below.
        progress?.SetPhase("extracting");
        // Each embedded comic gets its own work directory under the same itemTempRoot, alongside
        // this shared extraction folder.
        var extractRoot = Path.Combine(itemTempRoot, "container");

        // The bundle is unpacked once, and every embedded comic is processed from this shared
        // folder.
        await _archiveService.ExtractArchiveAsync(
            containerPath,
            extractRoot,
            cancellationToken,
            (done, total) => progress?.SetUnit("unpacking bundle", done, total));

        // An empty result means the bundle holds no comics. The item fails, and the bundle is left
        // untouched.
        var embeddedArchives = _archiveService.GetEmbeddedArchives(extractRoot);
        if (embeddedArchives.Count == 0)
        {
            run.FilesFailed++;
            item.Status = "failed";
            item.FailureMessage = "This bundle does not contain any comic files, so there is nothing to import.";
            AddProcessingRecord(run, item, "failed", containerPath, null, stopwatch,
                "not-attempted", TryGetFileSize(containerPath), 0, 0, item.FailureMessage);
            return false;
        }

        // These per-bundle tallies decide where the bundle is parked and what its card says. They
        // are kept separate from the run-wide counters.
        var imported = 0;
        var duplicates = 0;
        var failed = 0;
        var comicNumber = 0;

        foreach (var embeddedPath in embeddedArchives)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A bundle can carry dozens of comics and each one converts its whole image set,
            // so report which comic of the bundle is being worked on.
            comicNumber++;
            progress?.SetInner(Path.GetFileName(embeddedPath), comicNumber, embeddedArchives.Count);

            // Each inner comic gets its own name, not the bundle-level proposed file name. A null
            // result means the series has no destination folder.
            var destinationPath = ResolveEmbeddedArchiveDestinationPath(embeddedPath, item, namingMode);
            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                _logger.LogWarning(
                    "Skipping embedded archive {Path}: could not resolve destination.",
                    embeddedPath);
                // An entry with no destination counts as a failure, both run-wide and in the
                // bundle tally, so the bundle will not be parked.
                run.FilesFailed++;
                failed++;
                AddProcessingRecord(run, item, "failed", embeddedPath, null, stopwatch,
                    "not-attempted", TryGetFileSize(embeddedPath), 0, 0,
                    "There is nowhere to put this file — the series has no destination folder. Pick the series again to rebuild the destination.",
                    containerPath: containerPath);
                continue;
            }

            try
            {
                // LeaveInPlace because the entry lives in the temp extraction folder. The bundle
                // file itself is parked once, after all its entries have been handled.
                var outcome = await ImportArchiveFileAsync(
                    run,
                    mapping,
                    item,
                    embeddedPath,
                    destinationPath,
                    itemTempRoot,
                    SourceDisposition.LeaveInPlace,
                    stopwatch,
                    conversionQuality,
                    minSavingsPct,
                    cancellationToken,
                    progress,
                    containerPath: containerPath);

                if (outcome.Status == ArchiveImportStatus.Imported)
                {
                    imported++;
                }
                else
                {
                    // Counted as a duplicate because the only other outcome is Conflicted, meaning
                    // the file was already at its destination.
                    duplicates++;
                }
            }
            catch (ImageConversionUnavailableException)
            {
                // Unavailable image conversion still aborts the whole run instead of counting as
                // one failed entry.
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(
                    ex,
                    "Failed to import embedded archive {Path} from container {Container}",
                    embeddedPath,
                    containerPath);
                run.FilesFailed++;
                failed++;
                AddProcessingRecord(run, item, "failed", embeddedPath, destinationPath, stopwatch,
                    "not-attempted", TryGetFileSize(embeddedPath), 0, 0,
                    DescribeArchiveFailure(ex, embeddedPath), ex, containerPath);
            }
        }

        // For example, 3 imported and 1 duplicate from a subfolder gives the Conflict folder with
        // "blocked", while any failed entry leaves the bundle in place.
        var (target, containerStatus) = DecideContainerDisposition(imported, duplicates, failed, item.SourceIsRootLevel);

        string? movedPath = null;
        // The bundle is moved only when a verdict calls for it and the file is still there.
        // movedPath stays null otherwise.
        if (target != ContainerParkTarget.LeaveInPlace && File.Exists(containerPath))
        {
            var sinkFolder = target == ContainerParkTarget.Completed
                ? LibraryIngestPaths.ResolveCompletedFolderPath(mapping)
                : LibraryIngestPaths.ResolveConflictFolderPath(mapping);
            movedPath = MoveSourceIntoManagedFolder(containerPath, mapping, sinkFolder);
        }

        // A fully imported bundle clears its conflict and failure fields. FinalSizeBytes is null
        // because the bundle produced several files, not one.
        if (containerStatus == "imported")
        {
            item.Status = "imported";
            item.FailureMessage = null;
            item.ImportedAtUtc = DateTime.UtcNow;
            item.FinalSizeBytes = null;
            item.ConflictPath = null;
            return true;
        }

        if (target == ContainerParkTarget.Conflict)
        {
            _logger.LogInformation(
                "Container {FileName}: {Imported} imported, {Duplicates} already in the library. Parked at {ParkedPath}.",
                item.FileName, imported, duplicates, movedPath ?? containerPath);
        }

        // "blocked" or "failed", with the message built from the same tallies and the parked path.
        item.Status = containerStatus;
        item.ConflictPath = movedPath;
        item.FailureMessage = DescribeContainerOutcome(imported, duplicates, failed, embeddedArchives.Count, item, movedPath);
        // Returns true if any inner comic landed, even when the bundle itself ends "blocked". The
        // mapping is then still counted as completed.
        return imported > 0;
    }

    /// <summary>
    /// Where a bundle that reached a verdict should be parked. <see cref="LeaveInPlace"/> means
    /// the bundle stays where it is.
    /// </summary>
    internal enum ContainerParkTarget
    {
        Completed,
        Conflict,
        LeaveInPlace
    }

    /// <summary>
    /// The verdict a bundle earns from how its comics fared, and where (if anywhere) to park it.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    ///   <item>Any failure outranks the rest — the bundle stays in place rather than being declared done.</item>
    ///   <item>No duplicates completes.</item>
    ///   <item>Any duplicate conflicts.</item>
    /// </list>
    /// <para>
    /// A root-level bundle is never moved; only its verdict is kept.
    /// </para>
    /// </remarks>
    internal static (ContainerParkTarget Target, string Status) DecideContainerDisposition(
        int imported, int duplicates, int failed, bool sourceIsRootLevel)
    {
        // Worked cases: (2 imported, 0 duplicates, 1 failed) gives LeaveInPlace/"blocked", and (0,
        // 0, 3) gives LeaveInPlace/"failed".
        if (failed > 0)
        {
            // Whatever had already landed stays — it is filed under the admin's series and the
            // next sweep skips it as a duplicate. The bundle stays outstanding until clean.
            return (ContainerParkTarget.LeaveInPlace, imported > 0 || duplicates > 0 ? "blocked" : "failed");
        }

        // Without failures: (4, 0) gives Completed/"imported", and (3, 1) or (0, 2) gives
        // Conflict/"blocked".
        var target = duplicates == 0 ? ContainerParkTarget.Completed : ContainerParkTarget.Conflict;
        var status = duplicates == 0 ? "imported" : "blocked";

        // A root-level bundle keeps the status just chosen but always stays in place. For example,
        // (4, 0) at root level gives LeaveInPlace/"imported".
        return (sourceIsRootLevel ? ContainerParkTarget.LeaveInPlace : target, status);
    }

    /// <summary>
    /// The reason shown on a bundle's dashboard card, written for an admin who dragged a file into
    /// the ingest folder expecting the comics to arrive.
    /// </summary>
    internal static string DescribeContainerOutcome(
        int imported, int duplicates, int failed, int total, LibraryIngestItem item, string? movedPath)
    {
        // Prefers the matched series name and falls back to the proposed one. With neither, the
        // series clause below is empty.
        var seriesName = string.IsNullOrWhiteSpace(item.MatchedKavitaSeriesName)
            ? item.ProposedSeriesName
            : item.MatchedKavitaSeriesName;
        var seriesClause = string.IsNullOrWhiteSpace(seriesName) ? "" : $" under \"{seriesName}\"";

        // The closing note depends on where the bundle ended up: moved (with its new path), left
        // at the top level, or left in a subfolder.
        var parkNote = movedPath is not null
            ? $" The bundle has been moved to {movedPath}, so it will not be opened again — delete it there if you do not want to keep a spare copy."
            : item.SourceIsRootLevel
                ? " The bundle sits at the top of the ingest folder, so it was left alone — move or delete it yourself to clear this row."
                : " The bundle was left in place.";

        // With no failures: imported 3 and duplicates 1 reads "Imported 3 new files. The other 1
        // file was already in your library ... and was left untouched."
        if (failed == 0)
        {
            if (imported == 0)
            {
                // Singular when the bundle holds one file; otherwise, for example, "all 5 files in
                // this bundle are".
                var every = total == 1 ? "the file in this bundle is" : $"all {total} files in this bundle are";
                return $"Nothing new to import: {every} already in your library{seriesClause}.{parkNote}";
            }

            return $"Imported {Count(imported, "new file")}. The other {Count(duplicates, "file")} {(duplicates == 1 ? "was" : "were")} already in your library{seriesClause} and {(duplicates == 1 ? "was" : "were")} left untouched.{parkNote}";
        }

        // Every entry failed, so the message says nothing could be read and points to the ingest
        // log.
        if (imported == 0 && duplicates == 0)
        {
            var nothingRead = total == 1 ? "The file in this bundle could not be read." : $"None of the {total} files in this bundle could be read.";
            return $"{nothingRead}{parkNote} Check the ingest log for the errors.";
        }

        // Mixed results: 2 imported, 1 duplicate and 1 failed reads "Imported 2 new files, found 1
        // file already in your library ..., and could not read 1 file."
        var importedPart = imported > 0 ? $"Imported {Count(imported, "new file")}" : "Imported nothing new";
        var duplicatePart = duplicates > 0 ? $", found {Count(duplicates, "file")} already in your library{seriesClause}" : "";
        return $"{importedPart}{duplicatePart}, and could not read {Count(failed, "file")}.{parkNote} Check the ingest log for the errors, then re-run the import to retry.";
    }

    /// <summary>
    /// The image's place under the temp tree: its archive-relative path with <c>.webp</c>
    /// appended.
    /// </summary>
    /// <remarks>
    /// The relative path — not the bare file name — is used deliberately: two folders inside one
    /// comic may legitimately hold a page with the same name, and a file-name-only path would
    /// collapse both into one output.
    /// </remarks>
    internal static string BuildConvertedOutputPath(string extractedRoot, string extractedFile, string convertedRoot)
    {
        // For example, root "/t/extract", file "/t/extract/ch1/001.jpg" and converted root
        // "/t/converted" give "/t/converted/ch1/001.jpg.webp".
        return Path.Combine(convertedRoot, Path.GetRelativePath(extractedRoot, extractedFile) + ".webp");
    }

    /// <summary>
    /// What a failure looks like to the person who will read it — the underlying cause for the
    /// cases that have one, and a generic message for the rest.
    /// </summary>
    internal static string DescribeArchiveFailure(Exception ex, string archivePath)
    {
        // FileNotFoundException derives from IOException, so its arm must come before the
        // IOException arm to get its own message. Only the IOException arm and the catch-all arm
        // include the exception text.
        var fileName = Path.GetFileName(archivePath);
        return ex switch
        {
            InvalidDataException => $"{fileName} is not readable as the format its name claims — the file is damaged, or it is a different archive format wearing this extension.",
            FileNotFoundException => $"A page went missing while {fileName} was being converted, so the file could not be rebuilt.",
            UnauthorizedAccessException => $"Permission was denied while working on {fileName}.",
            IOException => $"A disk error interrupted {fileName}: {ex.Message}",
            _ => $"{fileName} could not be imported: {ex.Message}"
        };
    }

    /// <summary>
    /// The dashboard line for a file skipped because it is already filed under the same series.
    /// Explains what the admin is looking at, and what the file's own fate was.
    /// </summary>
    internal static string DescribeFileAlreadyInLibrary(LibraryIngestItem item, string destinationPath, string? conflictPath)
    {
        // Same series-name fallback as the bundle message. With no name, the text reads "Already
        // in your library".
        var seriesName = string.IsNullOrWhiteSpace(item.MatchedKavitaSeriesName)
            ? item.ProposedSeriesName
            : item.MatchedKavitaSeriesName;
        var seriesClause = string.IsNullOrWhiteSpace(seriesName) ? "your library" : $"\"{seriesName}\"";

        // The note reflects what happened to the incoming copy: parked in the conflict folder,
        // left at the top level, or left in place.
        var parkNote = conflictPath is not null
            ? $" This copy has been moved to {conflictPath} — delete it there if you do not want to keep a spare."
            : item.SourceIsRootLevel
                ? " This copy sits at the top of the ingest folder, so it was left alone — move or delete it yourself to clear this row."
                : " This copy was left in place.";

        return $"Already in {seriesClause}: {Path.GetFileName(destinationPath)} is already there, " +
               $"so nothing was overwritten.{parkNote}";
    }

    /// <summary>
    /// Simple pluralizing: 1 gives "1 file", and 0 or 2 give "0 files" and "2 files".
    /// </summary>
    private static string Count(int value, string noun) => value == 1 ? $"{value} {noun}" : $"{value} {noun}s";

    private async Task<(string ArchivePath, string ConversionResult)> ProcessSingleCbzToTempAsync(
        string archivePath,
        string tempDir,
        int conversionQuality,
        decimal minSavingsPct,
        CancellationToken cancellationToken,
        IngestItemProgressReporter? progress = null)
    {
        // Per-item child progress: these child stages reuse the parent item's event shape
        // (Phase/Item) rather than introducing a new one — see IngestProgress.
        progress?.SetPhase("extracting");
        // Everything happens under the caller's work directory: "extract" holds the pages,
        // "converted" holds the WebP outputs, and "rebuilt.cbz" is the result.
        var extractedPath = Path.Combine(tempDir, "extract");
        await _archiveService.ExtractArchiveAsync(
            archivePath,
            extractedPath,
            cancellationToken,
            (done, total) => progress?.SetUnit("pages extracted", done, total));

        var convertedRoot = Path.Combine(tempDir, "converted");
        var conversionPairs = new List<(string SourcePath, string OutputPath)>();

        // Walks every extracted file, including those in nested folders. Non-image files and files
        // already in WebP are not queued, but they remain in the extraction tree and go into the
        // rebuild.
        foreach (var extractedFile in Directory.EnumerateFiles(extractedPath, "*", SearchOption.AllDirectories))
        {
            if (!_imageConversionService.IsConvertibleImage(extractedFile))
                continue;

            if (_imageConversionService.IsWebPFile(extractedFile))
                continue;

            // The output keeps the page's relative folder, so same-named pages in different
            // folders do not collide.
            var outputPath = BuildConvertedOutputPath(extractedPath, extractedFile, convertedRoot);
            var outputDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrWhiteSpace(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            conversionPairs.Add((extractedFile, outputPath));
        }

        // A bundle that deliberately ships images as .webp has nothing to convert — its
        // pixels are already the format the output wants, and re-encoding them would cost
        // quality for no reason and zero savings.
        var hadConvertibleImages = conversionPairs.Count > 0;
        // These flags only choose the result label at the end. Whether a page was replaced is
        // decided page by page.
        var anyConversionSucceeded = false;
        var anyConversionFailed = false;
        var anyOversizeForWebP = false;
        var usedConverted = false;

        if (conversionPairs.Count > 0)
        {
            // All pages are converted as one batch.
            progress?.SetPhase("converting");
            // The admin's quality setting applies to the whole batch. Each result carries its own
            // source path, output path and sizes.
            var conversionResults = await _imageConversionService.ProcessImageBatchAsync(
                conversionPairs,
                conversionQuality,
                cancellationToken,
                (done, total) => progress?.SetUnit("pages converted", done, total));

            foreach (var conversion in conversionResults)
            {
                if (!conversion.Conversion.IsSuccess)
                {
                    // A failure of the conversion library itself aborts the run instead of letting
                    // unconverted archives pass as processed.
                    if (conversion.Conversion.IsInfrastructureFailure)
                    {
                        throw new ImageConversionUnavailableException(
                            "Image conversion is unavailable: the SkiaSharp native library failed to initialize, " +
                            "so no images could be converted. Aborting the import run to avoid moving unconverted " +
                            "files into the library. Underlying error: " + conversion.Conversion.Error);
                    }

                    // One oversize page (WebP's 16383px-per-dimension ceiling) must never sink
                    // the whole comic: the original page stays, and the rebuild below keeps it.
                    if (conversion.Conversion.ExceedsWebPLimit)
                    {
                        anyOversizeForWebP = true;
                        _logger.LogDebug(
                            "Keeping original (too large for WebP) for {SourcePath} in {Archive}: {Error}",
                            conversion.SourcePath, archivePath, conversion.Conversion.Error);
                        continue;
                    }

                    // An ordinary per-page failure leaves that page as it was and only shapes the
                    // result label.
                    anyConversionFailed = true;
                    _logger.LogWarning(
                        "WebP conversion failed for {SourcePath} in {Archive}: {Error}",
                        conversion.SourcePath, archivePath, conversion.Conversion.Error);
                    continue;
                }

                anyConversionSucceeded = true;

                // Decided per page from its original size, its converted size and the admin's
                // minimum-savings percentage.
                var shouldKeepConverted = _imageConversionService.ShouldPreferConverted(
                    conversion.Conversion.OriginalBytes,
                    conversion.Conversion.ConvertedBytes,
                    minSavingsPct);

                if (!shouldKeepConverted)
                {
                    if (File.Exists(conversion.OutputPath))
                    {
                        // The rejected WebP output is removed, so the original page is what goes
                        // into the rebuild.
                        File.Delete(conversion.OutputPath);
                    }

                    continue;
                }

                // The WebP data takes over the original page's path. The page keeps its original
                // file name and extension, and the rebuild then packs the converted bytes.
                File.Delete(conversion.SourcePath);
                File.Move(conversion.OutputPath, conversion.SourcePath);
                usedConverted = true;
            }
        }

        // Rebuilt even when no page changed, so every non-fallback result goes through the same
        // validation.
        var rebuiltPath = Path.Combine(tempDir, "rebuilt.cbz");
        await _archiveService.RebuildCbzAsync(extractedPath, rebuiltPath, cancellationToken);

        // The copy-through original is always preferable to a rebuild that failed validation.
        if (!_archiveService.ValidateCbzArchive(rebuiltPath))
        {
            // Returning the source path makes the caller copy the untouched original archive into
            // the library.
            return (archivePath, "fallback-original");
        }

        // Any kept page wins. Otherwise the label is chosen in order. If 8 pages failed, 2 were
        // oversize and none succeeded, "conversion-failed" comes before "kept-original-oversize".
        // Pages that all converted but saved too little give "kept-original-no-savings".
        var result = usedConverted
            ? "converted"
            : !hadConvertibleImages
                ? "skipped-already-webp"
                : anyConversionFailed && !anyConversionSucceeded
                    ? "conversion-failed"
                    : anyOversizeForWebP && !anyConversionSucceeded
                        ? "kept-original-oversize"
                        : "kept-original-no-savings";

        return (rebuiltPath, result);
    }

    /// <summary>
    /// Same default destination the archive path uses — but drives off the embedded archive's
    /// own filename rather than the parent .zip's proposed file name.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The container's proposed filename is the zip-level guess and must not be applied to every
    /// comic inside. In <c>original</c> mode the inner comic keeps its own filename.
    /// </para>
    /// </remarks>
    internal static string? ResolveEmbeddedArchiveDestinationPath(
        string embeddedArchivePath,
        LibraryIngestItem parentItem,
        string namingMode)
    {
        // Without a destination folder on the parent bundle, no inner comic can be placed, and
        // each entry is recorded as failed.
        if (string.IsNullOrWhiteSpace(parentItem.DestinationFullPath))
        {
            return null;
        }

        // In "original" mode the inner comic keeps its own file name, and no corrections or series
        // name are applied.
        if (namingMode == "original")
        {
            return Path.Combine(parentItem.DestinationFullPath, Path.GetFileName(embeddedArchivePath));
        }

        // Apply the admin's stored parse corrections for this exact entry, so a bundle of
        // hundreds of comics is not condemned to the single guess the parser made. Keyed by the
        // bare entry name, which is unambiguous within one bundle.
        var embeddedFileName = Path.GetFileName(embeddedArchivePath);
        // Corrections are looked up by the entry's bare file name. An entry with no stored
        // correction gets the default value.
        var correction = LibraryIngestEmbeddedParseOverrides.Parse(parentItem.EmbeddedParseOverridesJson)
            .GetValueOrDefault(embeddedFileName);
        // Uses the matched series name, then the proposed one, then the parsed title.
        var preferredSeriesName = parentItem.MatchedKavitaSeriesName ?? parentItem.ProposedSeriesName ?? parentItem.ParsedTitle;

        var proposedFileName = LibraryIngestFileNaming.BuildEmbeddedProposedFileName(
            embeddedFileName, preferredSeriesName, namingMode, correction);
        // A blank proposed name yields null, which the caller records as a failed entry.
        return string.IsNullOrWhiteSpace(proposedFileName)
            ? null
            : Path.Combine(parentItem.DestinationFullPath, proposedFileName);
    }

    /// <summary>
    /// Writes ProposedFileName on the tracked item, so the name used here is saved with the item.
    /// </summary>
    private string? ResolveDestinationPath(LibraryIngestItem item, string namingMode)
    {
        item.ProposedFileName = LibraryIngestFileNaming.BuildProposedFileName(item, namingMode);
        return LibraryIngestFileNaming.ResolveDestinationPath(item, namingMode);
    }

    private static string MoveFileIntoFolder(string sourcePath, string folder)
        => LibraryIngestPaths.MoveFileIntoFolder(sourcePath, folder);

    /// <summary>
    /// Moves a source file into a managed folder (<paramref name="managedFolderRoot"/> —
    /// <see cref="LibraryIngestPaths.ResolveCompletedFolderPath"/> or
    /// <see cref="LibraryIngestPaths.ResolveConflictFolderPath"/>) and returns its new path.
    /// </summary>
    private static string MoveSourceIntoManagedFolder(
        string sourcePath,
        LibraryIngestFolderMapping mapping,
        string managedFolderRoot)
        => LibraryIngestPaths.MoveIntoManagedFolder(sourcePath, mapping, managedFolderRoot);

    /// <summary>
    /// Once a non-root source has been moved away, removes the empty folders it left behind,
    /// up to the mapping root and sparing the managed folders.
    /// </summary>
    private void TryPruneEmptySourceFolders(LibraryIngestFolderMapping mapping, LibraryIngestItem item)
    {
        // Nothing is pruned for root-level items, for items with no path, or when the source file
        // is still there, as it is after a failure or for an item left in place.
        if (item.SourceIsRootLevel || string.IsNullOrWhiteSpace(item.FullPath) || File.Exists(item.FullPath))
        {
            return;
        }

        try
        {
            // Pruning starts at the folder that held the file and works upward toward the
            // mapping's effective path.
            var parent = Path.GetDirectoryName(Path.GetFullPath(item.FullPath));
            if (string.IsNullOrEmpty(parent))
            {
                return;
            }

            // The completed and conflict folders are passed as exclusions, so emptying them never
            // removes them.
            var pruned = LibraryIngestPaths.PruneEmptyFoldersUpToRoot(
                parent,
                LibraryIngestPaths.GetEffectivePath(mapping),
                LibraryIngestPaths.GetManagedFolderPaths(mapping));

            if (pruned.Count > 0)
            {
                _logger.LogDebug(
                    "Removed {Count} empty ingest source folder(s) after moving {Path}.",
                    pruned.Count,
                    item.FullPath);
            }
        }
        catch (Exception ex)
        {
            // A pruning error is only logged. It runs inside ProcessItemAsync's finally block, and
            // an empty folder left behind does not change the item's result.
            _logger.LogWarning(ex, "Failed to prune empty ingest source folder near {Path}", item.FullPath);
        }
    }

    private static string BuildUniqueDestinationPath(string folder, string fileName)
        => LibraryIngestPaths.BuildUniqueDestinationPath(folder, fileName);

    private async Task<string> ResolveTempRootAsync(Guid runIdentifier, CancellationToken cancellationToken)
    {
        // The stored temp path is used as given. A missing or blank value falls back to an
        // "ingest-temp" folder under the content root.
        var tempPathSetting = await _appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == "library_ingest_temp_work_path")
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);

        var tempRoot = string.IsNullOrWhiteSpace(tempPathSetting)
            ? Path.Combine(_environment.ContentRootPath, "ingest-temp")
            : tempPathSetting;

        // The "N" format writes the GUID as 32 hex digits without hyphens, so each run's folder
        // name is unique and path-safe.
        var runTempPath = Path.Combine(tempRoot, runIdentifier.ToString("N"));
        Directory.CreateDirectory(runTempPath);

        return runTempPath;
    }

    private async Task<bool> GetBoolSettingAsync(string key, bool defaultValue, CancellationToken cancellationToken)
    {
        var value = await _appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == key)
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);

        // bool.TryParse accepts "true" or "false" in any letter case. Anything else, such as
        // "yes", gives the default.
        return string.IsNullOrWhiteSpace(value) ? defaultValue : bool.TryParse(value, out var parsed) ? parsed : defaultValue;
    }

    private async Task<int> GetIntSettingAsync(string key, int defaultValue, int minValue, int maxValue, CancellationToken cancellationToken)
    {
        var value = await _appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == key)
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);

        // A missing setting or one that is not an invariant-culture integer gives the default,
        // which is not clamped.
        if (!int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
        {
            return defaultValue;
        }

        // Out-of-range values are pulled to the nearest bound, not rejected: -5 becomes 0 and 150
        // becomes 100.
        return Math.Clamp(parsed, minValue, maxValue);
    }

    private async Task<decimal> GetDecimalSettingAsync(string key, decimal defaultValue, decimal minValue, decimal maxValue, CancellationToken cancellationToken)
    {
        var value = await _appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == key)
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);

        // Parsed with the invariant culture, so "12.5" is twelve and a half regardless of the
        // server's locale. Unparsable or missing values give the default.
        if (!decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
        {
            return defaultValue;
        }

        return Math.Clamp(parsed, minValue, maxValue);
    }

    /// <summary>
    /// The result of one archive import. FinalSizeBytes is set only for Imported, and ConflictPath
    /// only for a Conflicted source that was parked.
    /// </summary>
    private readonly record struct ArchiveImportOutcome(ArchiveImportStatus Status, long? FinalSizeBytes = null, string? ConflictPath = null);

    /// <summary>
    /// Archive failures are not a status here: they surface as exceptions that the callers record.
    /// </summary>
    private enum ArchiveImportStatus
    {
        Imported,
        Conflicted
    }

    /// <summary>
    /// Whether a successfully copied or conflicting source is moved into a managed folder or left
    /// where it is.
    /// </summary>
    private enum SourceDisposition
    {
        LeaveInPlace,
        MoveToCompleted
    }
}
