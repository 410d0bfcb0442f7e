/*
 * Runs the cron-scheduled ingest scan: ExecuteAsync waits for each occurrence of the
 * "cron_library_ingest_scan" schedule and then calls RunAsync, which callers can also invoke
 * directly. RunAsync wraps the request in an IngestJob that carries a TaskCompletionSource, hands
 * it to the shared coordinator and awaits that source until the job runner completes it. If the
 * coordinator refuses the job, the run is reported as skipped and nothing is queued.
 */
using KavitaDiscordWeb.Services.BackgroundJobs;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Background service that enqueues cron-driven ingest scans on the shared
/// LibraryIngestJobCoordinator; also runnable on demand as a background job. A scheduled scan
/// lets the job runner chain an import when auto-import after scan is on.
/// </summary>
public sealed class LibraryIngestScanBackgroundService : BackgroundService, IBackgroundJob
{
    private readonly ILogger<LibraryIngestScanBackgroundService> _logger;
    private readonly CronScheduleService _cronScheduleService;
    private readonly CronScheduleDefinition _scheduleDefinition;
    private readonly LibraryIngestJobCoordinator _coordinator;

    public LibraryIngestScanBackgroundService(
        ILogger<LibraryIngestScanBackgroundService> logger,
        CronScheduleService cronScheduleService,
        LibraryIngestJobCoordinator coordinator)
    {
        _logger = logger;
        _cronScheduleService = cronScheduleService;
        // Resolved once at construction; Key, DisplayName and Description all read from this one
        // definition.
        _scheduleDefinition = cronScheduleService.GetDefinition("cron_library_ingest_scan");
        _coordinator = coordinator;
    }

    public string Key => _scheduleDefinition.SettingKey;
    public string DisplayName => _scheduleDefinition.DisplayName;
    public string Description => _scheduleDefinition.Description;
    public bool IncludeInRefreshAll => false;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "Library Ingest Scan Service started. Default cron schedule: {CronExpression}",
            _scheduleDefinition.DefaultExpression);

        while (!stoppingToken.IsCancellationRequested)
        {
            var waited = await _cronScheduleService.DelayUntilNextOccurrenceAsync(
                _scheduleDefinition,
                "Library Ingest Scan Service",
                stoppingToken);

            // If the delay ends because shutdown was requested, the loop stops here before a scan
            // can be enqueued.
            if (stoppingToken.IsCancellationRequested)
            {
                break;
            }

            // A false result means no occurrence was waited for, so the loop goes round again
            // without running a scan.
            if (waited)
            {
                var result = await RunAsync(
                    new BackgroundJobRunContext(null, BackgroundJobTrigger.Scheduled),
                    stoppingToken);
                if (result.State == BackgroundJobRunState.Skipped)
                {
                    _logger.LogInformation(
                        "Skipped scheduled ingest scan: another ingest operation is already running.");
                }
            }
        }
    }

    public async Task<BackgroundJobRunResult> RunAsync(
        BackgroundJobRunContext context,
        CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the runner that sets the result from running the
        // rest of this method inline on its own thread.
        var completion = new TaskCompletionSource<IngestJobCompletion>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Scheduled runs are labelled "scheduled", which is what the runner chains auto-import on.
        var job = new IngestJob(
            IngestOperationKind.Scan,
            context.TriggeredByUserId,
            context.Trigger == BackgroundJobTrigger.Scheduled ? "scheduled" : "manual",
            null,
            completion);

        // When TryEnqueue refuses the job, nothing will ever complete this source, so the method
        // returns here instead of waiting on it.
        if (!_coordinator.TryEnqueue(job))
        {
            return BackgroundJobRunResult.Skipped(
                "Another ingest scan or import is already queued or running.");
        }

        // WaitAsync only stops this wait on cancellation; a job already queued stays with the
        // coordinator.
        var result = await completion.Task.WaitAsync(cancellationToken);
        return result.Succeeded
            ? BackgroundJobRunResult.Succeeded(result.Message)
            : BackgroundJobRunResult.Failed(result.Message);
    }
}
