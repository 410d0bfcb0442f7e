using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Services.Achievements;
using KavitaDiscordWeb.Services.BackgroundJobs;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Background service that periodically evaluates the server-wide achievement milestones and
/// delivers a single admin-only Discord notification covering the newly-unlocked milestones.
/// </summary>
/// <remarks>
/// Server achievements apply to the entire Kavita instance, not to any one user. This service:
///   * Skips the cycle entirely while the configured webhook is within its quiet hours.
///   * Otherwise evaluates and awards milestones, regardless of whether a webhook is configured.
///   * Delivers a single notification per run that aggregates every newly-awarded tier, using the
///     webhook settings resolved by <see cref="ServerAchievementWebhookProvider"/>.
/// </remarks>
public class ServerAchievementUpdateService : BackgroundService, IBackgroundJob
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ServerAchievementUpdateService> _logger;
    private readonly CronScheduleService _cronScheduleService;
    private readonly CronScheduleDefinition _scheduleDefinition;
    private readonly BackgroundJobSingleFlight _singleFlight;

    public ServerAchievementUpdateService(
        IServiceProvider serviceProvider,
        ILogger<ServerAchievementUpdateService> logger,
        CronScheduleService cronScheduleService,
        BackgroundJobSingleFlight singleFlight)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _cronScheduleService = cronScheduleService;
        _scheduleDefinition = cronScheduleService.GetDefinition("cron_server_achievement_update");
        _singleFlight = singleFlight;
    }

    #region IBackgroundJob

    public string Key => _scheduleDefinition.SettingKey;
    public string DisplayName => _scheduleDefinition.DisplayName;
    public string Description => _scheduleDefinition.Description;
    public bool IncludeInRefreshAll => false;

    #endregion

    /// <summary>
    /// Loops until shutdown, sleeping until each cron occurrence; a run that throws is logged and
    /// the loop carries on to the next occurrence instead of ending the host service.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Server Achievement Update Service started. Default cron schedule: {CronExpression}",
            _scheduleDefinition.DefaultExpression);

        while (!stoppingToken.IsCancellationRequested)
        {
            // A false result means the wait ended without reaching an occurrence, so no run
            // happens and the loop simply waits again.
            var delayedUntilCron = await _cronScheduleService.DelayUntilNextOccurrenceAsync(
                _scheduleDefinition,
                "Server Achievement Update Service",
                stoppingToken);

            // A stop request during the wait must not start a run after shutdown began.
            if (stoppingToken.IsCancellationRequested)
                break;

            if (delayedUntilCron)
            {
                try
                {
                    await RunAsync(new BackgroundJobRunContext(Trigger: BackgroundJobTrigger.Scheduled), stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error occurred while checking server achievements");
                }
            }
        }
    }

    /// <summary>
    /// Scheduled and manual runs share one single-flight key, so two runs never overlap and award
    /// the same milestones twice.
    /// </summary>
    public Task<BackgroundJobRunResult> RunAsync(BackgroundJobRunContext context, CancellationToken cancellationToken)
    {
        return _singleFlight.RunAsync(Key, context, async () =>
        {
            await CheckForServerAchievementUpdatesAsync(cancellationToken);
            return BackgroundJobRunResult.Succeeded("Server achievement processing completed.");
        }, cancellationToken);
    }

    private async Task CheckForServerAchievementUpdatesAsync(CancellationToken cancellationToken)
    {
        // A fresh scope per run keeps the scoped database contexts short-lived instead of holding
        // one for the service's lifetime.
        using var scope = _serviceProvider.CreateScope();

        var webhookService = scope.ServiceProvider.GetRequiredService<DiscordWebhookService>();
        var webhookProvider = scope.ServiceProvider.GetRequiredService<ServerAchievementWebhookProvider>();
        var serverAchievementService = scope.ServiceProvider.GetRequiredService<ServerAchievementService>();

        var webhook = await webhookProvider.GetAsync(cancellationToken);
        // Quiet hours skip evaluation as well as delivery, so milestones reached while muted stay
        // unawarded and are announced by the first run after the window ends.
        if (webhook.IsConfigured && webhook.IsMutedAt(DateTime.UtcNow))
        {
            _logger.LogDebug(
                "Server achievement webhook is muted due to quiet hours ({MuteWindow}); skipping this cycle",
                webhook.DescribeMuteWindow());
            return;
        }

        // Awarding happens before any delivery check, so milestones are recorded even when no
        // owner or webhook exists; they will not be announced later.
        var evaluation = await serverAchievementService.EvaluateAndAwardAsync(cancellationToken);
        if (evaluation.Awards.Count == 0)
        {
            _logger.LogDebug("No new server achievement awards in this cycle");
            return;
        }

        // The first-ever evaluation only establishes a baseline: the library is routinely
        // already past several milestone thresholds, so announcing them all at once would be
        // nothing but noise. Say so in the log instead of announcing.
        if (evaluation.WasFirstEvaluation)
        {
            _logger.LogInformation(
                "Suppressed {Count} server achievement notification(s): first evaluation awards every " +
                "milestone the library had already passed",
                evaluation.Awards.Count);
            return;
        }

        var awards = evaluation.Awards;

        // Checked before the URL, since an unresolved owner also yields a null URL and this
        // warning explains the more serious cause.
        if (!webhook.OwnerUserId.HasValue)
        {
            // Server achievements are server-wide, so "the owner" is whichever user the
            // role resolution found; without one there is nowhere to deliver to.
            _logger.LogWarning(
                "Server achievements were unlocked, but no owner/admin role could be resolved for webhook delivery");
            return;
        }

        if (!webhook.IsConfigured)
        {
            _logger.LogDebug(
                "Server achievements unlocked, but owner/admin user {UserId} has no server achievement webhook configured",
                webhook.OwnerUserId);
            return;
        }

        // A failed send is only logged; the awards are already stored, so this notification is not
        // retried.
        var sent = await webhookService.SendServerAchievementNotificationAsync(
            webhook.Url,
            webhook.RoleIds,
            awards);
        if (!sent)
        {
            _logger.LogWarning(
                "Failed to send server achievement notification for owner/admin user ID {UserId}",
                webhook.OwnerUserId);
        }
    }
}
