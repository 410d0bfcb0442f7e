using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.BackgroundJobs;

namespace KavitaDiscordWeb.Services.Backups;

/// <summary>
/// Backs up the application database on the cron_database_backup schedule; also runnable on demand
/// from the jobs page. Scheduled runs are skipped while backups are switched off on /Server/Backups.
/// </summary>
public sealed class DatabaseBackupBackgroundService : BackgroundService, IBackgroundJob
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly CronScheduleService _cronScheduleService;
    private readonly CronScheduleDefinition _scheduleDefinition;
    private readonly BackgroundJobSingleFlight _singleFlight;
    private readonly ILogger<DatabaseBackupBackgroundService> _logger;

    public DatabaseBackupBackgroundService(
        IServiceScopeFactory scopeFactory,
        CronScheduleService cronScheduleService,
        BackgroundJobSingleFlight singleFlight,
        ILogger<DatabaseBackupBackgroundService> logger)
    {
        _scopeFactory = scopeFactory;
        _cronScheduleService = cronScheduleService;
        _scheduleDefinition = cronScheduleService.GetDefinition(ApplicationSetting.DatabaseBackupCronKey);
        _singleFlight = singleFlight;
        _logger = logger;
    }

    public string Key => _scheduleDefinition.SettingKey;
    public string DisplayName => _scheduleDefinition.DisplayName;
    public string Description => _scheduleDefinition.Description;
    public bool IncludeInRefreshAll => false;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Database Backup Service started. Default cron schedule: {CronExpression}", _scheduleDefinition.DefaultExpression);
        while (!stoppingToken.IsCancellationRequested)
        {
            var due = await _cronScheduleService.DelayUntilNextOccurrenceAsync(_scheduleDefinition, "Database Backup Service", stoppingToken);
            if (stoppingToken.IsCancellationRequested)
            {
                break;
            }

            if (!due)
            {
                continue;
            }

            try
            {
                await RunAsync(new BackgroundJobRunContext(Trigger: BackgroundJobTrigger.Scheduled), stoppingToken);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error occurred while backing up the application database");
            }
        }
    }

    public Task<BackgroundJobRunResult> RunAsync(BackgroundJobRunContext context, CancellationToken cancellationToken) =>
        _singleFlight.RunAsync(Key, context, async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            var backupService = scope.ServiceProvider.GetRequiredService<DatabaseBackupService>();
            if (context.Trigger == BackgroundJobTrigger.Scheduled
                && !(await backupService.GetSettingsAsync(cancellationToken)).Enabled)
            {
                return BackgroundJobRunResult.Skipped("Scheduled backups are turned off on the Backups page.");
            }

            var result = await backupService.RunAsync(context.TriggeredByUserId ?? 0, cancellationToken);
            return result.Ok
                ? BackgroundJobRunResult.Succeeded(result.Message + (result.PrunedCount > 0 ? $" Pruned {result.PrunedCount} older backup(s)." : string.Empty))
                : BackgroundJobRunResult.Failed(result.Message);
        }, cancellationToken);
}
