namespace KavitaDiscordWeb.Services.BackgroundJobs;

/// <summary>
/// Decides when a job has crashed the application often enough in a row that it should stop being
/// allowed to run. Also holds the wording shown on the jobs page, so the hold-back reason reads the
/// same wherever it appears.
/// </summary>
public static class BackgroundJobCrashLoop
{
    /// <summary>
    /// How many attempts in a row can end with the application shutting down before a job stops
    /// being allowed to run at all.
    /// </summary>
    public const int MaxAbandonedAttempts = 3;

    /// <summary>
    /// Whether a run should be stopped before it starts, given how the job has been doing.
    /// </summary>
    public static bool ShouldHoldBack(int consecutiveAbandonedAttempts) =>
        consecutiveAbandonedAttempts >= MaxAbandonedAttempts;

    /// <summary>
    /// Builds the reason shown on the jobs page, from the recorded count alone.
    /// </summary>
    public static string DescribeHoldBack(int consecutiveAbandonedAttempts) =>
        $"Paused: {consecutiveAbandonedAttempts} attempts in a row ended with the application stopping " +
        "before this job finished. Use \"Run now\" to try it again.";
}
