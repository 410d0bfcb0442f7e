/*
 * Runs the Discover recommendation cache refresh both on a cron schedule and as a named job that
 * can be triggered directly. ExecuteAsync waits for each cron occurrence and then calls RunAsync.
 * RunAsync wraps the work in the shared single-flight helper under this job's key. Each run
 * resolves a RecommendationCacheService from a new scope and turns its counts into a skipped,
 * failed or succeeded result.
 */
using KavitaDiscordWeb.Services.BackgroundJobs;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Background job that warms the MangaBaka "also liked" cache on a cron schedule.
/// The Discover page reads what this caches; it never calls the API while rendering.
/// </summary>
public class RecommendationCacheRefreshService : BackgroundService, IBackgroundJob
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<RecommendationCacheRefreshService> _logger;
    private readonly CronScheduleService _cronScheduleService;
    private readonly CronScheduleDefinition _scheduleDefinition;
    private readonly BackgroundJobSingleFlight _singleFlight;

    public RecommendationCacheRefreshService(
        IServiceProvider serviceProvider,
        ILogger<RecommendationCacheRefreshService> logger,
        CronScheduleService cronScheduleService,
        BackgroundJobSingleFlight singleFlight)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _cronScheduleService = cronScheduleService;
        // The definition is looked up once, when the service is constructed; Key, DisplayName and
        // Description all read from it.
        _scheduleDefinition = cronScheduleService.GetDefinition("cron_discover_cache_refresh");
        _singleFlight = singleFlight;
    }

    public string Key => _scheduleDefinition.SettingKey;
    public string DisplayName => _scheduleDefinition.DisplayName;
    public string Description => _scheduleDefinition.Description;
    public bool IncludeInRefreshAll => true;
    public int RefreshAllOrder => 20;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "Discover Recommendation Cache Refresh Service started. Default cron schedule: {CronExpression}",
            _scheduleDefinition.DefaultExpression);

        while (!stoppingToken.IsCancellationRequested)
        {
            var firedAsScheduled = await _cronScheduleService.DelayUntilNextOccurrenceAsync(
                _scheduleDefinition, "Discover Recommendation Cache Refresh Service", stoppingToken);

            // If the service is stopped during the delay, the loop exits here instead of starting
            // a refresh.
            if (stoppingToken.IsCancellationRequested) break;
            // A wake-up that was not a scheduled firing goes back to waiting without running the
            // job.
            if (!firedAsScheduled) continue;

            try
            {
                await RunAsync(new BackgroundJobRunContext(Trigger: BackgroundJobTrigger.Scheduled), stoppingToken);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so one bad run does not end the hosted
                // loop; the next occurrence tries again.
                _logger.LogError(ex, "Error occurred while refreshing the Discover recommendation cache");
            }
        }
    }

    public Task<BackgroundJobRunResult> RunAsync(BackgroundJobRunContext context, CancellationToken cancellationToken)
        => _singleFlight.RunAsync(Key, context, async () =>
        {
            // The cache service comes from a scope created for this run and disposed when it ends,
            // rather than being held by this long-lived service.
            using var scope = _serviceProvider.CreateScope();
            var cacheService = scope.ServiceProvider.GetRequiredService<RecommendationCacheService>();

            var result = await cacheService.RefreshAsync(cancellationToken);

            // Stopping early on a rate limit is expected, not a failure.
            if (result.RateLimited)
            {
                return BackgroundJobRunResult.Skipped(
                    $"Fetched {result.Fetched:N0} recommendation set(s) before MangaBaka rate-limited the run.");
            }

            // This is checked only after the rate-limit case, which therefore wins. Any failed
            // seed marks the whole run as failed: for example, Fetched 40 with Failed 2 reports
            // Failed.
            if (result.Failed > 0)
            {
                return BackgroundJobRunResult.Failed(
                    $"Fetched {result.Fetched:N0} recommendation set(s); {result.Failed:N0} failed.");
            }

            return BackgroundJobRunResult.Succeeded(
                $"Fetched {result.Fetched:N0} recommendation set(s); {result.Failed:N0} failed.");
        }, cancellationToken);
}
