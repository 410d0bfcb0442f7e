/*
 * Pairs a job card with its optional run status, deriving an active flag, a state label and a
 * Bootstrap badge class from that status.
 */
using KavitaDiscordWeb.Services.BackgroundJobs;

namespace KavitaDiscordWeb.Pages.Server;

public sealed record BackgroundJobCardModel(CronModel.JobCardItem Job, BackgroundJobStatus? Status)
{
    public bool IsActive => Status?.State is BackgroundJobRunState.Queued or BackgroundJobRunState.Running;

    /// <summary>
    /// A null status reads as "Idle"; otherwise the enum name, such as "Running".
    /// </summary>
    public string StateLabel => Status?.State.ToString() ?? "Idle";

    /// <summary>
    /// A null status or any unlisted state gets the secondary style.
    /// </summary>
    public string StateClass => Status?.State switch
    {
        BackgroundJobRunState.Queued => "text-bg-warning",
        BackgroundJobRunState.Running => "text-bg-primary",
        BackgroundJobRunState.Succeeded => "text-bg-success",
        BackgroundJobRunState.Failed => "text-bg-danger",
        _ => "text-bg-secondary"
    };
}
