/*
 * Hosts the update check both as a background loop and as a job that can be run from the jobs
 * page. The loop's first pass waits a random startup delay read from the settings table, and later
 * passes wait for the next cron occurrence. Every pass calls RunAsync. RunAsync goes through the
 * single-flight helper and skips dev builds, a missing manifest URL and the Off mode before asking
 * UpdateManifestPoller to poll. It then reports the latest known version from the store.
 */
using System.Globalization;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.BackgroundJobs;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.Updates;

/// <summary>
/// The update check on cron_update_notification_check, plus one check shortly after startup (after
/// a random wait of up to update_check_jitter_minutes); also runnable on demand from the jobs page.
/// </summary>
public sealed class UpdateNotificationCheckService : BackgroundService, IBackgroundJob
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly CronScheduleService _cronScheduleService;
    private readonly CronScheduleDefinition _scheduleDefinition;
    private readonly BackgroundJobSingleFlight _singleFlight;
    private readonly UpdateManifestPoller _poller;
    private readonly AppVersionService _appVersion;
    private readonly ILogger<UpdateNotificationCheckService> _logger;

    public UpdateNotificationCheckService(
        IServiceScopeFactory scopeFactory,
        CronScheduleService cronScheduleService,
        BackgroundJobSingleFlight singleFlight,
        UpdateManifestPoller poller,
        AppVersionService appVersion,
        ILogger<UpdateNotificationCheckService> logger)
    {
        _scopeFactory = scopeFactory;
        _cronScheduleService = cronScheduleService;
        // The schedule definition is read once at construction, and its setting key doubles as
        // this job's key.
        _scheduleDefinition = cronScheduleService.GetDefinition(ApplicationSetting.UpdateNotificationCheckCronKey);
        _singleFlight = singleFlight;
        _poller = poller;
        _appVersion = appVersion;
        _logger = logger;
    }

    public string Key => _scheduleDefinition.SettingKey;
    public string DisplayName => _scheduleDefinition.DisplayName;
    public string Description => _scheduleDefinition.Description;
    public bool IncludeInRefreshAll => false;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Update Notification Check Service started. Default cron schedule: {CronExpression}", _scheduleDefinition.DefaultExpression);
        // Only the first pass uses the jitter; every later pass waits on the cron schedule.
        var firstCheck = true;
        while (!stoppingToken.IsCancellationRequested)
        {
            if (firstCheck)
            {
                firstCheck = false;
                try
                {
                    await Task.Delay(await GetStartupJitterAsync(stoppingToken), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // Shutdown during the startup wait ends the loop without running a check.
                    break;
                }
            }
            else if (!await _cronScheduleService.DelayUntilNextOccurrenceAsync(_scheduleDefinition, "Update Notification Check Service", stoppingToken))
            {
                // When the delay reports false, the loop starts over without running a check.
                continue;
            }

            // The delay may finish just as shutdown begins, and this keeps a check from starting
            // then.
            if (stoppingToken.IsCancellationRequested)
            {
                break;
            }

            // Any exception from a run is logged and swallowed, so the loop keeps its schedule.
            try
            {
                await RunAsync(new BackgroundJobRunContext(Trigger: BackgroundJobTrigger.Scheduled), stoppingToken);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error occurred while checking for a new release");
            }
        }
    }

    public Task<BackgroundJobRunResult> RunAsync(BackgroundJobRunContext context, CancellationToken cancellationToken) =>
        _singleFlight.RunAsync(Key, context, async () =>
        {
            // Each skip returns before any network call, and a dev build is skipped even when a
            // manifest URL is set.
            if (_appVersion.IsDevBuild)
            {
                return BackgroundJobRunResult.Skipped($"This is a development build ({_appVersion.Version}), so update checks are skipped.");
            }

            if (!_poller.IsConfigured)
            {
                return BackgroundJobRunResult.Skipped($"No update manifest URL is configured ({UpdateManifestPoller.ManifestUrlSetting}).");
            }

            // This scope is disposed before polling, since PollOnceAsync opens its own.
            using (var scope = _scopeFactory.CreateScope())
            {
                var store = scope.ServiceProvider.GetRequiredService<UpdateNotificationStore>();
                if ((await store.GetPreferencesAsync(cancellationToken)).Mode == UpdateNotifyMode.Off)
                {
                    return BackgroundJobRunResult.Skipped("Update checks are turned off on the About page.");
                }
            }

            if (!await _poller.PollOnceAsync(cancellationToken))
            {
                // PollOnceAsync returns false only when no manifest could be fetched or read.
                return BackgroundJobRunResult.Failed("Couldn't reach the update server.");
            }

            // A fresh scope reads the state that the poll has just saved.
            using var stateScope = _scopeFactory.CreateScope();
            var state = await stateScope.ServiceProvider.GetRequiredService<UpdateNotificationStore>().GetStateAsync(cancellationToken);
            return BackgroundJobRunResult.Succeeded($"The latest release is {state.LatestKnownVersionRaw}; this server runs {_appVersion.Version}.");
        }, cancellationToken);

    /// <summary>A random wait of 0..N minutes, N from update_check_jitter_minutes (default and cap 10).</summary>
    private async Task<TimeSpan> GetStartupJitterAsync(CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var appContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var raw = await appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == ApplicationSetting.UpdateCheckJitterMinutesKey)
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);
        // A missing or non-numeric setting falls back to the cap. Other values are clamped into
        // 0..cap, so -5 becomes 0 and anything above the cap becomes the cap.
        var maxMinutes = int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Clamp(parsed, 0, ApplicationSetting.UpdateCheckJitterMaxMinutes)
            : ApplicationSetting.UpdateCheckJitterMaxMinutes;
        // Random.Next excludes its upper bound, hence the +1. With N of 10 the wait is 0 to 600
        // seconds inclusive, and with N of 0 there is no wait.
        return TimeSpan.FromSeconds(Random.Shared.Next(0, maxMinutes * 60 + 1));
    }
}
