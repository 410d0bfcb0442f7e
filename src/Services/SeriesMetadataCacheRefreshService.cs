/*
 * Hosts a loop that waits for each occurrence of a cron schedule and then refreshes the series
 * metadata cache. The same work is also exposed as a background job that can be started on demand.
 * Scheduled and on-demand runs both go through RunAsync, which passes the work to the shared
 * single-flight object keyed by the schedule's setting key.
 */
using KavitaDiscordWeb.Services.BackgroundJobs;

namespace KavitaDiscordWeb.Services;

public class SeriesMetadataCacheRefreshService : BackgroundService, IBackgroundJob
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<SeriesMetadataCacheRefreshService> _logger;
    private readonly CronScheduleService _cronScheduleService;
    private readonly CronScheduleDefinition _scheduleDefinition;
    private readonly BackgroundJobSingleFlight _singleFlight;

    public SeriesMetadataCacheRefreshService(
        IServiceProvider serviceProvider,
        ILogger<SeriesMetadataCacheRefreshService> logger,
        CronScheduleService cronScheduleService,
        BackgroundJobSingleFlight singleFlight)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _cronScheduleService = cronScheduleService;
        // The definition is looked up once here, and Key, DisplayName and Description all read
        // from it, so this setting key must be known to the schedule service.
        _scheduleDefinition = cronScheduleService.GetDefinition("cron_series_metadata_cache_refresh");
        _singleFlight = singleFlight;
    }

    public string Key => _scheduleDefinition.SettingKey;

    public string DisplayName => _scheduleDefinition.DisplayName;

    public string Description => _scheduleDefinition.Description;

    public bool IncludeInRefreshAll => true;

    public int RefreshAllOrder => 10;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "Series Metadata Cache Refresh Service started. Default cron schedule: {CronExpression}",
            _scheduleDefinition.DefaultExpression);

        while (!stoppingToken.IsCancellationRequested)
        {
            var shouldRun = await _cronScheduleService.DelayUntilNextOccurrenceAsync(_scheduleDefinition, "Series Metadata Cache Refresh Service", stoppingToken);

            // The delay can return because shutdown was requested, so this check stops the loop
            // instead of starting a run during shutdown.
            if (stoppingToken.IsCancellationRequested)
            {
                break;
            }

            if (!shouldRun)
            {
                // A false result means this cycle should not run, so the loop goes back to waiting
                // for the next occurrence.
                continue;
            }

            try
            {
                await RunAsync(new BackgroundJobRunContext(null, BackgroundJobTrigger.Scheduled), stoppingToken);
            }
            catch (Exception ex)
            {
                // Catching here keeps one failed refresh from ending the hosted loop, so the next
                // occurrence still runs.
                _logger.LogError(ex, "Error occurred while refreshing the series metadata cache");
            }
        }
    }

    public Task<BackgroundJobRunResult> RunAsync(BackgroundJobRunContext context, CancellationToken cancellationToken)
    {
        return _singleFlight.RunAsync(
            Key,
            context,
            async () =>
            {
                // A new scope is created for each run, and the cache service resolved from it is
                // disposed with the scope when the delegate finishes.
                using var scope = _serviceProvider.CreateScope();
                var seriesMetadataCacheService = scope.ServiceProvider.GetRequiredService<SeriesMetadataCacheService>();
                var result = await seriesMetadataCacheService.RefreshCacheAsync(cancellationToken);

                if (!result.UsedConfiguredDatabase)
                {
                    // A run that used no configured database reports Skipped rather than
                    // Succeeded, with default text when the error message is null.
                    return BackgroundJobRunResult.Skipped(result.ErrorMessage ?? "No configured MangaBaka database is available.");
                }

                // N0 formats counts with group separators, so 1234 shows as "1,234" under an en-US
                // culture.
                return BackgroundJobRunResult.Succeeded($"Refreshed {result.RefreshedSeriesCount:N0} of {result.CandidateSeriesCount:N0} candidate series.");
            },
            cancellationToken);
    }
}
