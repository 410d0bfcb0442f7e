/*
 * Runs as a hosted loop that waits for each cron occurrence and then calls RunAsync, the same
 * entry point the jobs page can call, so every run goes through the single-flight gate under this
 * job's key. SweepAsync reads the checkpoint row, lets the planner choose full or incremental
 * mode, and walks the chosen readers in id order, each handed to SweepUserAsync with a scope of
 * its own. The checkpoint is written only after the loop over readers ends, so a cancelled sweep
 * throws before saving and leaves the previous stamps, and the same readers are picked up next
 * run.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.BackgroundJobs;
using KavitaDiscordWeb.Services.Notifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// The reader achievement sweep: evaluates readers (everyone on a full sweep, only readers whose
/// progress changed since the last sweep otherwise), files what they earned, announces the awards
/// they just experienced to their achievement webhook and, for public profiles, to the server's
/// achievement channel, then stamps the sweep checkpoint.
/// </summary>
public sealed class UserAchievementUpdateService : BackgroundService, IBackgroundJob
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<UserAchievementUpdateService> _logger;
    private readonly CronScheduleService _cronScheduleService;
    private readonly CronScheduleDefinition _scheduleDefinition;
    private readonly BackgroundJobSingleFlight _singleFlight;
    private readonly IOptions<AchievementProcessingOptions> _options;

    public UserAchievementUpdateService(
        IServiceProvider serviceProvider,
        ILogger<UserAchievementUpdateService> logger,
        CronScheduleService cronScheduleService,
        BackgroundJobSingleFlight singleFlight,
        IOptions<AchievementProcessingOptions> options)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _cronScheduleService = cronScheduleService;
        // The definition is looked up once here; Key, DisplayName and Description all read from
        // it.
        _scheduleDefinition = cronScheduleService.GetDefinition(ApplicationSetting.AchievementUserUpdateCronKey);
        _singleFlight = singleFlight;
        _options = options;
    }

    public string Key => _scheduleDefinition.SettingKey;
    public string DisplayName => _scheduleDefinition.DisplayName;
    public string Description => _scheduleDefinition.Description;
    public bool IncludeInRefreshAll => false;
    public BackgroundJobCategory Category => BackgroundJobCategory.Achievements;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // When this returns false no run is started and the loop asks for the next occurrence
            // again.
            var delayedUntilCron = await _cronScheduleService.DelayUntilNextOccurrenceAsync(
                _scheduleDefinition,
                "User Achievement Update Service",
                stoppingToken);

            // A stop request during the wait ends the loop before a sweep starts.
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
                    // Every exception is logged and swallowed so one bad sweep does not end the
                    // hosted service; the while condition then decides whether to keep going.
                    _logger.LogError(ex, "Error occurred while sweeping reader achievements");
                }
            }
        }
    }

    public Task<BackgroundJobRunResult> RunAsync(BackgroundJobRunContext context, CancellationToken cancellationToken)
        => _singleFlight.RunAsync(Key, context, () => SweepAsync(cancellationToken), cancellationToken);

    private async Task<BackgroundJobRunResult> SweepAsync(CancellationToken cancellationToken)
    {
        // Stamped from the start of the sweep, so progress made while it runs is walked next time.
        var startedUtc = DateTime.UtcNow;
        using var scope = _serviceProvider.CreateScope();
        var appContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var kavitaContext = scope.ServiceProvider.GetRequiredService<KavitaDbContext>();

        var checkpoint = await appContext.AchievementProcessingCheckpoints
            .OrderBy(row => row.Id)
            .FirstOrDefaultAsync(cancellationToken);
        // The configured full-sweep interval is clamped before the planner compares it with the
        // last full sweep; with no checkpoint row both stamps passed are null.
        var plan = AchievementSweepPlanner.Plan(
            startedUtc,
            checkpoint?.LastFullSweepUtc,
            checkpoint?.LastIncrementalSweepUtc,
            AchievementSweepPlanner.ClampInterval(_options.Value.FullSweepIntervalHours));

        var readers = kavitaContext.Users.AsNoTracking();
        if (plan.Mode == AchievementSweepMode.Incremental)
        {
            // The null-forgiving operator relies on the planner always setting ChangedSinceUtc in
            // incremental mode.
            var changedSince = plan.ChangedSinceUtc!.Value;
            // Keeps readers with at least one progress row changed at or after the cutoff; because
            // the cutoff is a previous sweep's start, progress written during that sweep is caught
            // here.
            readers = readers.Where(user => kavitaContext.AppUserProgresses
                .Any(progress => progress.AppUserId == user.Id && progress.LastModifiedUtc >= changedSince));
        }
        // Only id and name are loaded, in id order so the walk order is stable between runs.
        var users = await readers
            .OrderBy(user => user.Id)
            .Select(user => new { user.Id, user.UserName })
            .ToListAsync(cancellationToken);

        int awarded = 0, announced = 0, failed = 0;
        foreach (var user in users)
        {
            try
            {
                var (awards, news) = await SweepUserAsync(user.Id, user.UserName ?? string.Empty, cancellationToken);
                awarded += awards;
                announced += news;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed++;
                _logger.LogWarning(ex, "Could not evaluate achievements for user {UserId}", user.Id);
            }
        }

        if (checkpoint is null)
        {
            checkpoint = new AchievementProcessingCheckpoint();
            appContext.AchievementProcessingCheckpoints.Add(checkpoint);
        }
        // Every sweep moves the incremental stamp, only a full sweep moves the full stamp.
        checkpoint.LastIncrementalSweepUtc = startedUtc;
        if (plan.Mode == AchievementSweepMode.Full)
        {
            checkpoint.LastFullSweepUtc = startedUtc;
        }
        checkpoint.UpdatedAt = DateTime.UtcNow;
        await appContext.SaveChangesAsync(cancellationToken);

        var message = $"{plan.Mode} sweep: {users.Count} reader(s) evaluated, {awarded} award(s) filed, {announced} announced"
                      + (failed > 0 ? $", {failed} failed." : ".");
        _logger.LogInformation("Reader achievement {Message}", message);
        // Failure is reported only when every evaluated reader failed: 3 of 3 failing gives
        // Failed, 2 of 3 gives Succeeded with ", 2 failed." appended, and zero readers gives
        // Succeeded.
        return failed > 0 && failed == users.Count
            ? BackgroundJobRunResult.Failed(message)
            : BackgroundJobRunResult.Succeeded(message);
    }

    // One reader in a scope of their own, so each evaluation starts with a clean change tracker.
    private async Task<(int Awarded, int Announced)> SweepUserAsync(int userId, string userName, CancellationToken cancellationToken)
    {
        using var scope = _serviceProvider.CreateScope();
        var appContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var kavitaContext = scope.ServiceProvider.GetRequiredService<KavitaDbContext>();
        var achievementService = scope.ServiceProvider.GetRequiredService<ReadingAchievementService>();

        // A reader seen for the first time gets a new backfill state row.
        var backfill = await appContext.UserAchievementBackfillStates
            .FirstOrDefaultAsync(state => state.UserId == userId, cancellationToken);
        if (backfill is null)
        {
            backfill = new UserAchievementBackfillState { UserId = userId };
            appContext.UserAchievementBackfillStates.Add(backfill);
        }
        // Stamped before evaluating but saved only after it, so an evaluation that throws leaves
        // nothing saved for this reader.
        backfill.LastAttemptedAt = DateTime.UtcNow;

        var result = await achievementService.EvaluateAndAwardAsync(userId, cancellationToken);

        // Only the first completed evaluation sets BackfilledAt; later ones keep it.
        if (!backfill.IsBackfilled)
        {
            backfill.IsBackfilled = true;
            backfill.BackfilledAt = DateTime.UtcNow;
        }
        // The cast to nullable makes MaxAsync return null for a reader with no progress rows
        // rather than failing on an empty set.
        backfill.LastSourceActivityAt = await kavitaContext.AppUserProgresses
            .AsNoTracking()
            .Where(progress => progress.AppUserId == userId)
            .MaxAsync(progress => (DateTime?)progress.LastModifiedUtc, cancellationToken);
        await appContext.SaveChangesAsync(cancellationToken);

        // With nothing to announce the awards still count, and no notification settings are read.
        if (result.Announceable.Count == 0)
        {
            return (result.Awards.Count, 0);
        }

        var settings = await appContext.NotificationSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(setting => setting.UserId == userId, cancellationToken);
        // A blank or missing destination skips the webhook, but the broadcast below still runs.
        var webhookUrl = NotificationRouter.ResolveAchievementDestination(settings);
        if (!string.IsNullOrWhiteSpace(webhookUrl))
        {
            var webhookService = scope.ServiceProvider.GetRequiredService<DiscordWebhookService>();
            // A failed send is only logged: the awards are already saved and are still counted as
            // announced.
            if (!await webhookService.SendAchievementNotificationAsync(webhookUrl, result.Announceable))
            {
                _logger.LogWarning("Failed to send {Count} achievement notification(s) for user {UserId}", result.Announceable.Count, userId);
            }
        }

        var broadcaster = scope.ServiceProvider.GetRequiredService<PublicAchievementBroadcaster>();
        // The broadcaster gets the full announceable list whatever the webhook outcome was.
        await broadcaster.BroadcastAsync(userId, userName, result.Announceable, cancellationToken);
        return (result.Awards.Count, result.Announceable.Count);
    }
}
