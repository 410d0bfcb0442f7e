namespace KavitaDiscordWeb.Models;

/// <summary>
/// Per-job execution state that feeds the /admin/cronjobs crash-loop and
/// failure signals. Web mirror of the bot's BackgroundJobExecutionState;
/// must stay in sync with the bot's copy.
/// </summary>
public sealed class BackgroundJobExecutionState
{
    // Key of the cron job this row belongs to.
    public string JobKey { get; set; } = string.Empty;

    // UTC time of the last run that reached handler success; NULL until one does.
    public DateTime? LastSucceededAtUtc { get; set; }

    // UTC time the current attempt was started; NULL when no attempt is in flight.
    public DateTime? AttemptStartedAtUtc { get; set; }

    // Number of consecutive attempts that were abandoned without finishing.
    public int ConsecutiveAbandonedAttempts { get; set; }

    // Handled failures since the last success: nonzero while broken.
    public int ConsecutiveFailureCount { get; set; }

    // Text of the most recent handled failure; NULL when the job is healthy.
    public string? LastFailureMessage { get; set; }

    // When a crash-loop alert was raised for the current unfinished attempt.
    public DateTime? CrashLoopAlertedAtUtc { get; set; }

    // Name of the trigger that started the last run; empty when none was recorded.
    public string LastTrigger { get; set; } = string.Empty;
}
