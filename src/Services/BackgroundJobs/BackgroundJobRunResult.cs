/*
 * Pairs a run's outcome state with a display message. The static factories fix the state, so
 * callers supply only the text.
 */
namespace KavitaDiscordWeb.Services.BackgroundJobs;

public sealed record BackgroundJobRunResult(BackgroundJobRunState State, string Message)
{
    public static BackgroundJobRunResult Succeeded(string message) =>
        new(BackgroundJobRunState.Succeeded, message);

    public static BackgroundJobRunResult Skipped(string message) =>
        new(BackgroundJobRunState.Skipped, message);

    public static BackgroundJobRunResult Failed(string message) =>
        new(BackgroundJobRunState.Failed, message);
}
