/*
 * Runs at most one library ingest job at a time. TryEnqueue admits a job only while no other job
 * is pending or running, and a single consumer takes it through DequeueAsync. The running job
 * reports progress through the IProgress interface, which builds the status snapshot that
 * GetStatus returns. MarkIdle must be called when the job ends, to clear the status and allow the
 * next job in.
 */
using System.Threading.Channels;

namespace KavitaDiscordWeb.Services;

public sealed class LibraryIngestJobCoordinator : IProgress<IngestProgress>
{
    private readonly Channel<IngestJob> _channel = Channel.CreateUnbounded<IngestJob>(new UnboundedChannelOptions { SingleReader = true });
    private readonly object _lock = new();
    /// <summary>
    /// Holds 0 when idle and 1 once a job has been admitted; only MarkIdle or a failed write resets
    /// it.
    /// </summary>
    private int _busy;
    private IngestOperationStatus? _status;
    private DateTime _startedAtUtc;

    public bool TryEnqueue(IngestJob job)
    {
        // Atomically claims the idle slot, so a second caller gets false instead of a second
        // queued job.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            return false;
        }

        if (!_channel.Writer.TryWrite(job))
        {
            // Releases the claim so that a failed write does not block every later job.
            Interlocked.Exchange(ref _busy, 0);
            return false;
        }

        return true;
    }

    public ValueTask<IngestJob> DequeueAsync(CancellationToken cancellationToken)
    {
        return _channel.Reader.ReadAsync(cancellationToken);
    }

    void IProgress<IngestProgress>.Report(IngestProgress value)
    {
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            // Only the first report after idle sets the start time; later reports keep it.
            if (_status is null)
            {
                _startedAtUtc = now;
            }

            _status = new IngestOperationStatus(
                value.Kind,
                value.RunId,
                value.Phase,
                value.CurrentItem,
                value.Processed,
                value.Total,
                _startedAtUtc,
                now,
                value.Inner,
                value.Unit);
        }
    }

    public IngestOperationStatus? GetStatus()
    {
        lock (_lock)
        {
            return _status;
        }
    }

    public void MarkIdle()
    {
        lock (_lock)
        {
            _status = null;
        }

        // Cleared after the status, so the next admitted job starts with no stale status.
        Interlocked.Exchange(ref _busy, 0);
    }
}

public sealed record IngestJob(
    IngestOperationKind Kind,
    int? StartedByUserId,
    string Trigger,
    int? MappingId = null,
    TaskCompletionSource<IngestJobCompletion>? Completion = null);

public sealed record IngestJobCompletion(bool Succeeded, string Message);

public sealed record IngestProgressStage(string Label, int Completed, int Total)
{
    /// <summary>
    /// A Total of zero or less means the stage has no known total.
    /// </summary>
    public bool HasTotal => Total > 0;
}

public sealed record IngestProgress(
    int RunId,
    IngestOperationKind Kind,
    string Phase,
    string CurrentItem,
    int Processed,
    int Total,
    IngestProgressStage? Inner = null,
    IngestProgressStage? Unit = null);

public sealed record IngestOperationStatus(
    IngestOperationKind Kind,
    int RunId,
    string Phase,
    string CurrentItem,
    int Processed,
    int Total,
    DateTime StartedAtUtc,
    DateTime UpdatedAtUtc,
    IngestProgressStage? Inner = null,
    IngestProgressStage? Unit = null);
