namespace KavitaDiscordWeb.Services.BackgroundJobs;

/// <summary>
/// Who or what started a background job run.
/// </summary>
/// <param name="TriggeredByUserId">
/// The local user behind a manual run, or <c>null</c> when no user started it.
/// </param>
/// <param name="Trigger">
/// What kind of run this is.
/// </param>
public sealed record BackgroundJobRunContext(int? TriggeredByUserId = null, BackgroundJobTrigger Trigger = BackgroundJobTrigger.Scheduled);
