/*
 * Runs ComicVine dump matching on a cron schedule and on demand. ExecuteAsync waits for each due
 * occurrence and calls RunAsync, which other callers can also invoke with their own trigger
 * context. RunAsync wraps each pass in _singleFlight under Key, resolves a scoped
 * CvDumpMatchService and turns its summary into a job result. It records cancellations and
 * failures in the shared progress store. A pending full-rematch request lives in
 * _fullRematchRequested until the next pass consumes it.
 */
using KavitaDiscordWeb.Services.BackgroundJobs;

namespace KavitaDiscordWeb.Services;

public class CvDumpMatchBackgroundService : BackgroundService, IBackgroundJob
{
    private readonly IServiceProvider _serviceProvider;
    private readonly CronScheduleService _cronScheduleService;
    private readonly CronScheduleDefinition _scheduleDefinition;
    private readonly BackgroundJobSingleFlight _singleFlight;
    private readonly CvDumpMatchProgressStore _progressStore;
    private readonly ILogger<CvDumpMatchBackgroundService> _logger;
    /// <summary>
    /// 1 means a full rematch is pending and 0 means none is. It is an int rather than a bool so
    /// Interlocked.Exchange can set and consume it atomically.
    /// </summary>
    private int _fullRematchRequested;

    public CvDumpMatchBackgroundService(
        IServiceProvider serviceProvider,
        CronScheduleService cronScheduleService,
        BackgroundJobSingleFlight singleFlight,
        CvDumpMatchProgressStore progressStore,
        ILogger<CvDumpMatchBackgroundService> logger)
    {
        _serviceProvider = serviceProvider;
        _cronScheduleService = cronScheduleService;
        // The definition is looked up once, and Key, DisplayName, Description and the schedule all
        // come from it.
        _scheduleDefinition = cronScheduleService.GetDefinition("cron_cvdump_match");
        _singleFlight = singleFlight;
        _progressStore = progressStore;
        _logger = logger;
    }

    public string Key => _scheduleDefinition.SettingKey;
    public string DisplayName => _scheduleDefinition.DisplayName;
    public string Description => _scheduleDefinition.Description;
    public bool IncludeInRefreshAll => false;

    /// <summary>Rematch every series, not just unmatched ones. One-shot: the next run after calling
    /// this picks it up, then the flag resets to false.</summary>
    public void RequestFullRematch() => Interlocked.Exchange(ref _fullRematchRequested, 1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "ComicVine Match Service started. Default cron schedule: {CronExpression}",
            _scheduleDefinition.DefaultExpression);

        while (!stoppingToken.IsCancellationRequested)
        {
            // When this returns false, no pass runs and the loop goes back to waiting.
            var shouldRun = await _cronScheduleService.DelayUntilNextOccurrenceAsync(
                _scheduleDefinition,
                "ComicVine Match Service",
                stoppingToken);

            // Checking again after the delay means a shutdown during the wait exits without
            // starting a pass.
            if (stoppingToken.IsCancellationRequested)
                break;

            if (shouldRun)
            {
                try
                {
                    await RunAsync(new BackgroundJobRunContext(Trigger: BackgroundJobTrigger.Scheduled), stoppingToken);
                }
                catch (Exception ex)
                {
                    // Catching here keeps one failed pass from ending the loop, so later
                    // occurrences still run.
                    _logger.LogError(ex, "Error occurred while matching comic series against the ComicVine dump");
                }
            }
        }
    }

    public Task<BackgroundJobRunResult> RunAsync(BackgroundJobRunContext context, CancellationToken cancellationToken)
    {
        return _singleFlight.RunAsync(Key, context, async () =>
        {
            // Exchange reads and clears the flag in one step, so exactly one pass consumes a
            // request. A request made after this line applies to the following pass.
            var forceRematch = Interlocked.Exchange(ref _fullRematchRequested, 0) == 1;
            // Each pass gets a fresh scope, which is disposed when the lambda ends.
            using var scope = _serviceProvider.CreateScope();
            var matchService = scope.ServiceProvider.GetRequiredService<CvDumpMatchService>();

            try
            {
                var summary = await matchService.MatchComicSeriesAsync(forceRematch, cancellationToken);
                // A pass that did not run is reported as Skipped but is still recorded as a
                // failure in the progress store.
                if (!summary.Ran)
                {
                    _progressStore.Fail(summary.Message ?? "ComicVine matching did not run.");
                    return BackgroundJobRunResult.Skipped(summary.Message ?? "ComicVine matching did not run.");
                }

                if (summary.TotalSeries == 0)
                    return BackgroundJobRunResult.Succeeded(summary.Message ?? "No comic series to match.");

                // N0 adds group separators and no decimals, so 12345 shows as "12,345" under an
                // en-US culture.
                return BackgroundJobRunResult.Succeeded(
                    $"Matched {summary.TotalSeries:N0} comic series — {summary.Tier1IssueId:N0} by issue id, " +
                    $"{summary.Tier2Fuzzy:N0} by title, {summary.Unmatched:N0} unmatched " +
                    $"({summary.MultiVolume:N0} multi-volume) in {summary.ElapsedMs:N0} ms.");
            }
            catch (OperationCanceledException)
            {
                _progressStore.Fail("ComicVine matching was cancelled.");
                // Rethrowing lets the cancellation reach the caller instead of becoming a result.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error becomes a Failed result rather than propagating. The details go
                // only to the log.
                _logger.LogError(ex, "Error running cvdump match pass");
                _progressStore.Fail("ComicVine matching failed. Check the server log for details.");
                return BackgroundJobRunResult.Failed("ComicVine matching failed. Check the server log for details.");
            }
        }, cancellationToken);
    }
}
