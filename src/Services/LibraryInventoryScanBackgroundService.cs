/*
 * Runs the library inventory scan on a cron schedule and on demand. ExecuteAsync loops for the
 * life of the host, waits through CronScheduleService for the next occurrence of the schedule read
 * in the constructor, then calls RunAsync with a Scheduled context. The background job host can
 * also call RunAsync directly with another trigger. Each run opens its own DI scope to get
 * LibraryInventoryScanService and turns the scan's counts into a one-line summary, or its error
 * into a failed result.
 */
using KavitaDiscordWeb.Services.BackgroundJobs;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Background service that runs the library inventory scan of every enabled library mapping on
/// its cron schedule; also runnable on demand as a background job.
/// </summary>
public sealed class LibraryInventoryScanBackgroundService : BackgroundService, IBackgroundJob
{
    private readonly ILogger<LibraryInventoryScanBackgroundService> _logger;
    private readonly CronScheduleService _cronScheduleService;
    private readonly CronScheduleDefinition _scheduleDefinition;
    private readonly IServiceScopeFactory _scopeFactory;

    public LibraryInventoryScanBackgroundService(
        ILogger<LibraryInventoryScanBackgroundService> logger,
        CronScheduleService cronScheduleService,
        IServiceScopeFactory scopeFactory)
    {
        _logger = logger;
        _cronScheduleService = cronScheduleService;
        // The definition is looked up once here, and Key, DisplayName, Description and every cron
        // wait read from it.
        _scheduleDefinition = cronScheduleService.GetDefinition("cron_library_inventory_scan");
        _scopeFactory = scopeFactory;
    }

    public string Key => _scheduleDefinition.SettingKey;
    public string DisplayName => _scheduleDefinition.DisplayName;
    public string Description => _scheduleDefinition.Description;
    /// <summary>
    /// Returns false, so any caller that batches jobs by this flag leaves the scan out.
    /// </summary>
    public bool IncludeInRefreshAll => false;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "Library Inventory Scan Service started. Default cron schedule: {CronExpression}",
            _scheduleDefinition.DefaultExpression);

        while (!stoppingToken.IsCancellationRequested)
        {
            var waited = await _cronScheduleService.DelayUntilNextOccurrenceAsync(
                _scheduleDefinition,
                "Library Inventory Scan Service",
                stoppingToken);

            // Checked again after the wait so that no scan starts once shutdown has begun.
            if (stoppingToken.IsCancellationRequested)
            {
                break;
            }

            // When the delay call returns false, no scan runs and the loop goes back to waiting.
            if (waited)
            {
                try
                {
                    await RunAsync(new BackgroundJobRunContext(null, BackgroundJobTrigger.Scheduled), stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Other failures are logged and the loop moves on to the next occurrence. An
                    // OperationCanceledException is not caught, so it ends ExecuteAsync.
                    _logger.LogError(ex, "Scheduled library inventory scan failed.");
                }
            }
        }
    }

    public async Task<BackgroundJobRunResult> RunAsync(
        BackgroundJobRunContext context,
        CancellationToken cancellationToken)
    {
        // Each run gets a fresh scope, so the scan has its own scoped services, and they are
        // disposed when the run returns.
        using var scope = _scopeFactory.CreateScope();
        // Any trigger other than Scheduled is passed to the scan as "manual".
        var result = await scope.ServiceProvider.GetRequiredService<LibraryInventoryScanService>().ScanAsync(
            context.TriggeredByUserId,
            context.Trigger == BackgroundJobTrigger.Scheduled ? "scheduled" : "manual",
            null,
            cancellationToken);
        var summary = $"Discovered {result.DiscoveryCount:N0} series folder(s) in {result.RootCount:N0} library(ies); matched {result.MatchedCount:N0}, unmatched {result.UnmatchedCount:N0}, stale {result.StaleCount:N0}.";
        // A non-blank ErrorMessage fails the run with that message and drops the summary, even
        // when the counts were filled in.
        return string.IsNullOrWhiteSpace(result.ErrorMessage)
            ? BackgroundJobRunResult.Succeeded(summary)
            : BackgroundJobRunResult.Failed(result.ErrorMessage);
    }
}
