namespace KavitaDiscordWeb.Services.BackgroundJobs;

/// <summary>
/// The latest queued run of one job since the app started.
/// </summary>
public sealed record BackgroundJobStatus(
    string JobKey,
    BackgroundJobRunState State,
    BackgroundJobTrigger Trigger,
    DateTime QueuedAtUtc,
    DateTime? StartedAtUtc,
    DateTime? CompletedAtUtc,
    string? Message);
