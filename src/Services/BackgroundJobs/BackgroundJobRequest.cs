namespace KavitaDiscordWeb.Services.BackgroundJobs;

/// <param name="BatchId">
/// When the job was dispatched as part of Refresh All, the identifier of that batch; otherwise
/// <c>null</c>.
/// </param>
public sealed record BackgroundJobRequest(string JobKey, int TriggeredByUserId, BackgroundJobTrigger Trigger, Guid? BatchId);
