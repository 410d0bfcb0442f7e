/*
 * Keeps one shared snapshot of a download's progress behind a lock, so callers on different
 * threads can read and update it. A run calls Start, then any number of Report calls, then
 * Complete or Fail, and Clear returns to the idle snapshot. Each change swaps in a whole new
 * immutable record, so a reader of Current gets values that belong together.
 */
namespace KavitaDiscordWeb.Services;

public sealed class MangaBakaDownloadProgressStore
{
    private readonly Lock _gate = new();
    private DownloadProgressState _state = IdleState;

    private static readonly DownloadProgressState IdleState = new(
        Percent: 0,
        Message: string.Empty,
        IsActive: false,
        IsCompleted: false,
        IsError: false,
        IsAutomatic: false,
        TriggeredByUserId: null,
        UpdatedAtUtc: DateTime.MinValue);

    public DownloadProgressState Current
    {
        get
        {
            lock (_gate)
            {
                return _state;
            }
        }
    }

    public void Start(string message, bool isAutomatic, int? triggeredByUserId)
    {
        lock (_gate)
        {
            // Start replaces the whole state even if a run is already active, so the percent
            // restarts at 0.
            _state = new DownloadProgressState(
                Percent: 0,
                Message: message,
                IsActive: true,
                IsCompleted: false,
                IsError: false,
                IsAutomatic: isAutomatic,
                TriggeredByUserId: triggeredByUserId,
                UpdatedAtUtc: DateTime.UtcNow);
        }
    }

    public void Report(int percent, string message)
    {
        lock (_gate)
        {
            // Progress<T> delivers reports asynchronously, so one can arrive after Complete or
            // Fail; it must not make the finished download look active again.
            if (!_state.IsActive)
            {
                return;
            }

            _state = _state with
            {
                Percent = Math.Clamp(percent, 0, 100),
                Message = message,
                IsActive = true,
                IsCompleted = false,
                IsError = false,
                UpdatedAtUtc = DateTime.UtcNow
            };
        }
    }

    public void Complete(string message)
    {
        Finish(message, isError: false);
    }

    public void Fail(string message)
    {
        Finish(message, isError: true);
    }

    public void Clear()
    {
        lock (_gate)
        {
            // After Clear, Report calls are ignored until the next Start, because the idle state
            // is inactive.
            _state = IdleState;
        }
    }

    private void Finish(string message, bool isError)
    {
        lock (_gate)
        {
            // The with-copy keeps IsAutomatic and TriggeredByUserId from Start; with no prior
            // Start, the idle values of those two carry over instead.
            _state = _state with
            {
                Percent = 100,
                Message = message,
                IsActive = false,
                IsCompleted = true,
                IsError = isError,
                UpdatedAtUtc = DateTime.UtcNow
            };
        }
    }

    public sealed record DownloadProgressState(
        int Percent,
        string Message,
        bool IsActive,
        bool IsCompleted,
        bool IsError,
        bool IsAutomatic,
        int? TriggeredByUserId,
        DateTime UpdatedAtUtc);
}
