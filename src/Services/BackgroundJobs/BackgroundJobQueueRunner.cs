namespace KavitaDiscordWeb.Services.BackgroundJobs;

/// <summary>
/// The only consumer of <see cref="BackgroundJobQueue"/>: runs each queued request through its
/// job's RunAsync, one at a time, and records how it ended.
/// </summary>
public sealed class BackgroundJobQueueRunner : BackgroundService
{
    private readonly BackgroundJobQueue _queue;
    private readonly IServiceProvider _services;
    private readonly ILogger<BackgroundJobQueueRunner> _logger;

    public BackgroundJobQueueRunner(BackgroundJobQueue queue, IServiceProvider services, ILogger<BackgroundJobQueueRunner> logger)
    {
        _queue = queue;
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Resolved here rather than in the constructor: the jobs are hosted services themselves.
        var jobs = _services.GetServices<IBackgroundJob>().ToDictionary(job => job.Key, StringComparer.Ordinal);
        while (!stoppingToken.IsCancellationRequested)
        {
            BackgroundJobRequest request;
            try
            {
                request = await _queue.DequeueAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (!jobs.TryGetValue(request.JobKey, out var job))
            {
                _queue.MarkCompleted(request, BackgroundJobRunState.Failed, "That background job is not available in the current configuration.");
                continue;
            }

            _queue.MarkRunning(request);
            try
            {
                // User id 0 stands for "no user", e.g. the batch queued at startup.
                var context = new BackgroundJobRunContext(request.TriggeredByUserId > 0 ? request.TriggeredByUserId : null, request.Trigger);
                var result = await job.RunAsync(context, stoppingToken);
                _queue.MarkCompleted(request, result.State, result.Message);
                _logger.LogInformation("Background job {JobKey} ({Trigger}) ended {State}: {Message}", job.Key, request.Trigger, result.State, result.Message);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                _queue.MarkCompleted(request, BackgroundJobRunState.Skipped, "Stopped because the application is shutting down.");
                break;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Background job {JobKey} ({Trigger}) failed.", job.Key, request.Trigger);
                _queue.MarkCompleted(request, BackgroundJobRunState.Failed, exception.Message);
            }
        }
    }
}
