namespace KavitaDiscordWeb.Services;

/// <summary>
/// Snapshot of the last (or in-flight) CvDumpMatchService run.
/// Computed on read: <c>PercentComplete</c> and <c>EstimatedRemaining</c> don't need to be stored.
/// </summary>
public sealed record CvDumpMatchProgressState(
    int Completed,
    int Total,
    string Message,
    bool IsActive,
    bool IsCompleted,
    bool IsError,
    DateTime? StartedAtUtc,
    DateTime UpdatedAtUtc)
{
    private const int MinSamplesForEstimate = 50;

    /// <summary>
    /// Multiplying as long avoids int overflow, and the clamp covers Completed above Total. For
    /// example, 37 of 120 gives 30, truncated.
    /// </summary>
    public int PercentComplete => Total > 0
        ? (int)Math.Clamp(Completed * 100L / Total, 0, 100)
        : 0;

    /// <summary>Average pace × remaining items since the run began. Null until enough items have
    /// been matched for the average to be meaningful.</summary>
    public TimeSpan? EstimatedRemaining
    {
        get
        {
            // No estimate before 50 items, after a run has finished, or when nothing remains.
            if (!(IsActive && StartedAtUtc.HasValue && Completed >= MinSamplesForEstimate && Total > Completed))
                return null;
            var elapsed = DateTime.UtcNow - StartedAtUtc.Value;
            // For example, 100 items in 20 s is 0.2 s each; with 400 left that gives 80 s.
            var perItem = elapsed / Completed;
            return perItem * (Total - Completed);
        }
    }
}

/// <summary>
/// Process-local progress state for the CvDumpMatchService. Written by the background match pass
/// and read by whatever displays its progress.
/// </summary>
public sealed class CvDumpMatchProgressStore
{
    private static readonly CvDumpMatchProgressState IdleState = new(
        Completed: 0,
        Total: 0,
        Message: string.Empty,
        IsActive: false,
        IsCompleted: false,
        IsError: false,
        StartedAtUtc: null,
        UpdatedAtUtc: DateTime.MinValue);

    /// <summary>
    /// State is an immutable record replaced whole under the lock, so readers get a consistent
    /// snapshot.
    /// </summary>
    private readonly Lock _gate = new();
    private CvDumpMatchProgressState _state = IdleState;

    public CvDumpMatchProgressState Current
    {
        get
        {
            using (_gate.EnterScope())
                return _state;
        }
    }

    /// <summary>
    /// Starts from IdleState so counts and error flags from the previous run are cleared.
    /// </summary>
    public void Start(string message)
    {
        using (_gate.EnterScope())
        {
            var now = DateTime.UtcNow;
            _state = IdleState with
            {
                Message = message,
                IsActive = true,
                StartedAtUtc = now,
                UpdatedAtUtc = now,
            };
        }
    }

    public void Report(int completed, int total, string message)
    {
        using (_gate.EnterScope())
        {
            // Ignore reports unless a run is actually active.
            if (!_state.IsActive)
                return;
            _state = _state with
            {
                Completed = completed,
                Total = total,
                Message = message,
                UpdatedAtUtc = DateTime.UtcNow,
            };
        }
    }

    /// <summary>
    /// Counts and start time are kept so the finished run's totals stay readable.
    /// </summary>
    public void Complete(string message)
    {
        using (_gate.EnterScope())
            _state = _state with
            {
                Message = message,
                IsActive = false,
                IsCompleted = true,
                IsError = false,
                UpdatedAtUtc = DateTime.UtcNow,
            };
    }

    /// <summary>
    /// Same as Complete, but sets IsError; the last reported counts are kept.
    /// </summary>
    public void Fail(string message)
    {
        using (_gate.EnterScope())
            _state = _state with
            {
                Message = message,
                IsActive = false,
                IsCompleted = true,
                IsError = true,
                UpdatedAtUtc = DateTime.UtcNow,
            };
    }
}
