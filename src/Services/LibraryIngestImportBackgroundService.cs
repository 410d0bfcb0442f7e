/*
 * Runs ingest imports on a cron schedule and on demand, handing each run to the shared ingest
 * coordinator as a job instead of doing the work here. The hosted loop waits for the next schedule
 * occurrence, then calls RunAsync with a scheduled trigger. RunAsync builds an import job carrying
 * a completion source, tries to enqueue it, and awaits that source to turn its outcome into a job
 * result. A rejected enqueue yields Skipped at once, which the loop only logs.
 */
using KavitaDiscordWeb.Services.BackgroundJobs;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Background service that enqueues cron-driven ingest import jobs on the shared
/// LibraryIngestJobCoordinator; also runnable on demand as a background job.
/// </summary>
public sealed class LibraryIngestImportBackgroundService : BackgroundService, IBackgroundJob
{
    private readonly ILogger<LibraryIngestImportBackgroundService> _logger;
    private readonly CronScheduleService _cronScheduleService;
    private readonly CronScheduleDefinition _scheduleDefinition;
    private readonly LibraryIngestJobCoordinator _coordinator;

    public LibraryIngestImportBackgroundService(
        ILogger<LibraryIngestImportBackgroundService> logger,
        CronScheduleService cronScheduleService,
        LibraryIngestJobCoordinator coordinator)
    {
        _logger = logger;
        _cronScheduleService = cronScheduleService;
        // The definition is looked up once here; Key, DisplayName and Description all read from
        // it, and the loop uses it for every delay.
        _scheduleDefinition = cronScheduleService.GetDefinition("cron_library_ingest_import");
        _coordinator = coordinator;
    }

    public string Key => _scheduleDefinition.SettingKey;
    public string DisplayName => _scheduleDefinition.DisplayName;
    public string Description => _scheduleDefinition.Description;
    public bool IncludeInRefreshAll => false;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "Library Ingest Import Service started. Default cron schedule: {CronExpression}",
            _scheduleDefinition.DefaultExpression);

        while (!stoppingToken.IsCancellationRequested)
        {
            var waited = await _cronScheduleService.DelayUntilNextOccurrenceAsync(
                _scheduleDefinition,
                "Library Ingest Import Service",
                stoppingToken);

            // Stops before enqueuing anything when shutdown was requested during the delay.
            if (stoppingToken.IsCancellationRequested)
            {
                break;
            }

            if (waited)
            {
                var result = await RunAsync(
                    new BackgroundJobRunContext(null, BackgroundJobTrigger.Scheduled),
                    stoppingToken);
                if (result.State == BackgroundJobRunState.Skipped)
                {
                    _logger.LogInformation(
                        "Skipped scheduled ingest import: another ingest operation is already running.");
                }
            }
        }
    }

    public async Task<BackgroundJobRunResult> RunAsync(
        BackgroundJobRunContext context,
        CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the code after the await below from running inline
        // on whichever thread completes the job.
        var completion = new TaskCompletionSource<IngestJobCompletion>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var job = new IngestJob(
            IngestOperationKind.Import,
            context.TriggeredByUserId,
            context.Trigger == BackgroundJobTrigger.Scheduled ? "cron" : "manual",
            null,
            completion);

        if (!_coordinator.TryEnqueue(job))
        {
            return BackgroundJobRunResult.Skipped(
                "Another ingest scan or import is already queued or running.");
        }

        // The token only ends this wait, throwing OperationCanceledException; it is not passed
        // into the job, so an enqueued job is not cancelled by it.
        var result = await completion.Task.WaitAsync(cancellationToken);
        return result.Succeeded
            ? BackgroundJobRunResult.Succeeded(result.Message)
            : BackgroundJobRunResult.Failed(result.Message);
    }
}
