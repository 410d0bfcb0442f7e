namespace KavitaDiscordWeb.Services.BackgroundJobs;

/// <summary>
/// A copy of the queue's state for one page render or status poll.
/// </summary>
public sealed record BackgroundJobQueueSnapshot(
    IReadOnlyDictionary<string, BackgroundJobStatus> Jobs,
    BackgroundJobBatchStatus? LatestBatch);

/// <summary>
/// Progress of a Refresh All batch: its jobs run one after another, in the order they were queued.
/// </summary>
public sealed record BackgroundJobBatchStatus(
    Guid Id,
    int Total,
    int Completed,
    bool IsActive,
    DateTime QueuedAtUtc,
    DateTime? CompletedAtUtc);
