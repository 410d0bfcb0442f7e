namespace KavitaDiscordWeb.Services.BackgroundJobs;

public enum BackgroundJobTrigger
{
    Scheduled,
    Manual,
    RefreshAll
}
