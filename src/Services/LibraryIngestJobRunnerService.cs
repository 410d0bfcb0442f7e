/*
 * Runs queued ingest jobs one at a time in a hosted loop: each job is taken from the coordinator,
 * checked against the execution store's crash-loop hold, then run as an import or a scan in a
 * fresh DI scope. Every dequeued job has its optional completion set and the coordinator marked
 * idle, and each allowed job also gets its outcome written to the store. A scheduled scan can
 * queue an automatic import, but only after that idle mark.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.BackgroundJobs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Owns the only consumer for ingest scan/import jobs. Page handlers enqueue work
/// immediately; this service performs it off the request lifetime.
/// </summary>
public sealed class LibraryIngestJobRunnerService : BackgroundService
{
    private readonly LibraryIngestJobCoordinator _coordinator;
    /// <summary>
    /// Hosted services are singletons, so scoped services such as the database context come from a
    /// new scope created for each job.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<LibraryIngestJobRunnerService> _logger;
    private readonly BackgroundJobExecutionStore _executionStore;

    public LibraryIngestJobRunnerService(
        LibraryIngestJobCoordinator coordinator,
        IServiceProvider services,
        ILogger<LibraryIngestJobRunnerService> logger,
        BackgroundJobExecutionStore executionStore)
    {
        _coordinator = coordinator;
        _services = services;
        _logger = logger;
        _executionStore = executionStore;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            IngestJob job;
            try
            {
                // Waits for the next job; cancellation of the stopping token while waiting ends
                // the loop instead of counting as a failed job.
                job = await _coordinator.DequeueAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            var chainAutoImport = false;
            var completedSuccessfully = false;
            var completionMessage = "The ingest operation completed.";
            // The execution store keys by operation kind, so scans and imports keep separate
            // attempt histories and crash-loop holds; any kind other than Import counts as a scan.
            var jobKey = job.Kind == IngestOperationKind.Import
                ? "cron_library_ingest_import"
                : "cron_library_ingest_scan";
            // A job with a starting user is a manual run, which clears any crash-loop hold in
            // BeginAttemptAsync; jobs without one, including the chained auto-import, count as
            // scheduled.
            var trigger = job.StartedByUserId.HasValue
                ? BackgroundJobTrigger.Manual
                : BackgroundJobTrigger.Scheduled;

            var attempt = await BeginAttemptAsync(jobKey, trigger);
            if (!attempt.Allowed)
            {
                // Earlier attempts ended with the application stopping before the job finished,
                // so running it again would likely repeat that. Record the skip and leave it
                // for a manual run.
                var holdBack = BackgroundJobCrashLoop.DescribeHoldBack(attempt.ConsecutiveAbandonedAttempts);
                _logger.LogWarning(
                    "Background ingest {Kind} was not started: {Attempts} consecutive attempts " +
                    "ended with the application stopping before it finished. It stays paused " +
                    "until it is run manually.",
                    job.Kind, attempt.ConsecutiveAbandonedAttempts);
                // Completion is optional; when present, whoever awaits it gets a failed result
                // carrying the hold-back text. MarkIdle is needed here because this path never
                // enters the try and its finally block.
                job.Completion?.TrySetResult(new IngestJobCompletion(false, holdBack));
                _coordinator.MarkIdle();
                continue;
            }

            try
            {
                using var scope = _services.CreateScope();
                if (job.Kind == IngestOperationKind.Import)
                {
                    var importService = scope.ServiceProvider.GetRequiredService<LibraryIngestImportService>();
                    var result = await importService.ImportAsync(
                        job.StartedByUserId, job.Trigger, job.MappingId, stoppingToken, _coordinator);
                    // An import counts as successful whenever it returns, even when some files
                    // failed or conflicted; those counts only appear in the message.
                    completedSuccessfully = true;
                    completionMessage = $"Processed {result.FilesProcessed:N0} file(s); {result.FilesFailed:N0} failed and {result.FilesConflicted:N0} conflicted.";
                }
                else
                {
                    var scanService = scope.ServiceProvider.GetRequiredService<LibraryIngestService>();
                    var result = await scanService.ScanAsync(job.StartedByUserId, job.Trigger, stoppingToken, _coordinator);
                    // A scan reports problems through ErrorMessage instead of throwing, so a
                    // non-blank message marks it failed and becomes the completion text.
                    completedSuccessfully = string.IsNullOrWhiteSpace(result.ErrorMessage);
                    completionMessage = completedSuccessfully
                        ? $"Discovered {result.DiscoveryCount:N0} item(s); matched {result.MatchedCount:N0}."
                        : result.ErrorMessage;

                    // Only scans triggered as scheduled can chain; the chained import carries the
                    // trigger auto-after-scan, so it never chains again.
                    if (job.Trigger == "scheduled")
                    {
                        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                        var settingValue = await db.ApplicationSettings
                            .AsNoTracking()
                            .Where(setting => setting.Key == "library_ingest_auto_import_after_scan")
                            .Select(setting => setting.Value)
                            .FirstOrDefaultAsync(stoppingToken);
                        // A missing row gives null, which fails to parse, so auto-import stays off
                        // unless the stored value parses as true in any letter case.
                        chainAutoImport = bool.TryParse(settingValue, out var enabled) && enabled;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Background ingest {Kind} job ended with an exception.", job.Kind);
                completedSuccessfully = false;
                completionMessage = ex.Message;
            }
            finally
            {
                // Runs on success and failure alike, so each allowed attempt is followed by an
                // outcome write; a message is stored only for failures.
                await RecordOutcomeAsync(
                    jobKey,
                    trigger,
                    completedSuccessfully ? BackgroundJobRunState.Succeeded : BackgroundJobRunState.Failed,
                    completedSuccessfully ? null : completionMessage,
                    job.Kind);
                job.Completion?.TrySetResult(new IngestJobCompletion(completedSuccessfully, completionMessage));
                _coordinator.MarkIdle();
            }

            // Queue the follow-up only after the scheduled scan has been marked idle;
            // while it is still running the import would be rejected.
            if (chainAutoImport)
            {
                var queued = _coordinator.TryEnqueue(new IngestJob(
                    IngestOperationKind.Import,
                    StartedByUserId: null,
                    Trigger: "auto-after-scan"));
                if (!queued)
                {
                    _logger.LogWarning(
                        "Could not chain auto-import after scheduled scan: an ingest operation is already running.");
                }
            }
        }
    }

    /// <summary>
    /// Opens the durable attempt row for a job, reporting whether it may run.
    /// Failing open: a datastore error must not stop matching/import/organize.
    /// </summary>
    private async Task<BackgroundJobExecutionStore.AttemptGate> BeginAttemptAsync(
        string jobKey,
        BackgroundJobTrigger trigger)
    {
        try
        {
            // A manual run is an explicit action, so it clears the crash-loop hold first.
            if (trigger == BackgroundJobTrigger.Manual)
            {
                // CancellationToken.None keeps these store writes from being cancelled when the
                // stopping token fires.
                await _executionStore.ClearCrashLoopHoldAsync(jobKey, CancellationToken.None);
            }

            return await _executionStore.BeginAttemptAsync(jobKey, DateTime.UtcNow, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not record the start of background ingest job {JobKey}.", jobKey);
            return new BackgroundJobExecutionStore.AttemptGate(Allowed: true, ConsecutiveAbandonedAttempts: 0);
        }
    }

    private async Task RecordOutcomeAsync(
        string jobKey,
        BackgroundJobTrigger trigger,
        BackgroundJobRunState outcome,
        string? message,
        IngestOperationKind kind)
    {
        try
        {
            // Failures here are only logged, so a store error never keeps the caller from
            // completing the job's waiter and marking the coordinator idle.
            await _executionStore.RecordOutcomeAsync(
                jobKey, trigger, outcome, message, DateTime.UtcNow, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not persist the completion state for background ingest {Kind}.", kind);
        }
    }
}
