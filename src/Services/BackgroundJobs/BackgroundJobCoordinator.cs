using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services.BackgroundJobs;

/// <summary>
/// Queues the derived-data jobs in <see cref="InitialJobKeys"/> as one batch when the application
/// starts (the jobs page queues them again after its schedules are saved). Keys of jobs that are
/// not registered are left out by the queue.
/// </summary>
public sealed class BackgroundJobCoordinator : IHostedService
{
    private readonly BackgroundJobQueue _queue;
    private readonly ILogger<BackgroundJobCoordinator> _logger;

    public BackgroundJobCoordinator(BackgroundJobQueue queue, ILogger<BackgroundJobCoordinator> logger)
    {
        _queue = queue;
        _logger = logger;
    }

    public static IEnumerable<string> InitialJobKeys { get; } = new[]
    {
        ApplicationSetting.SeriesMetadataCacheRefreshCronKey
    };

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // User id 0: no user queued this batch.
        var batch = _queue.TryEnqueueBatch(InitialJobKeys, 0);
        if (batch is not null)
        {
            _logger.LogInformation("Queued {Count} derived-data job(s) at startup.", batch.Total);
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
