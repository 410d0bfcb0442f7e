namespace KavitaDiscordWeb.Services.BackgroundJobs;

public enum BackgroundJobRunState
{
    Queued,
    Running,
    Succeeded,
    Skipped,
    Failed
}
