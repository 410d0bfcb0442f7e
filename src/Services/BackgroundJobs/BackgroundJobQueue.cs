using System.Threading.Channels;
using Cronos;

namespace KavitaDiscordWeb.Services.BackgroundJobs;

/// <summary>
/// Manual and Refresh All runs waiting for <see cref="BackgroundJobQueueRunner"/>, which runs them
/// one at a time in the order they were queued, and the status of each job's latest queued run.
/// Scheduled runs do not pass through here; each job's own loop starts those.
/// </summary>
public sealed class BackgroundJobQueue
{
    private readonly Channel<BackgroundJobRequest> _requests = Channel.CreateUnbounded<BackgroundJobRequest>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly Dictionary<string, BackgroundJobStatus> _jobs = new(StringComparer.Ordinal);
    private readonly IServiceProvider _services;
    private readonly object _gate = new();
    private BackgroundJobBatchStatus? _latestBatch;

    public BackgroundJobQueue(IServiceProvider services)
    {
        _services = services;
    }

    public static bool ValidateExpression(string expression, CronFormat mode) =>
        CronScheduleService.TryParse(expression, mode, out _);

    /// <summary>False when the job is already queued or running.</summary>
    public bool TryEnqueue(string jobKey, int userId, BackgroundJobTrigger trigger)
    {
        lock (_gate)
        {
            if (IsBusy(jobKey))
            {
                return false;
            }

            MarkQueued(jobKey, trigger);
            _requests.Writer.TryWrite(new BackgroundJobRequest(jobKey, userId, trigger, BatchId: null));
            return true;
        }
    }

    /// <summary>
    /// Queues the given jobs as one batch, in the given order, leaving out keys no registered job
    /// has and jobs already queued or running. Null when none is left to queue.
    /// </summary>
    public BackgroundJobBatchStatus? TryEnqueueBatch(IEnumerable<string> jobKeys, int userId)
    {
        var registered = _services.GetServices<IBackgroundJob>().Select(job => job.Key).ToHashSet(StringComparer.Ordinal);
        lock (_gate)
        {
            var keys = jobKeys.Distinct(StringComparer.Ordinal)
                .Where(key => registered.Contains(key) && !IsBusy(key))
                .ToList();
            if (keys.Count == 0)
            {
                return null;
            }

            var batch = new BackgroundJobBatchStatus(Guid.NewGuid(), keys.Count, 0, IsActive: true, DateTime.UtcNow, CompletedAtUtc: null);
            _latestBatch = batch;
            foreach (var key in keys)
            {
                MarkQueued(key, BackgroundJobTrigger.RefreshAll);
                _requests.Writer.TryWrite(new BackgroundJobRequest(key, userId, BackgroundJobTrigger.RefreshAll, batch.Id));
            }

            return batch;
        }
    }

    public BackgroundJobQueueSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            return new BackgroundJobQueueSnapshot(new Dictionary<string, BackgroundJobStatus>(_jobs, StringComparer.Ordinal), _latestBatch);
        }
    }

    internal ValueTask<BackgroundJobRequest> DequeueAsync(CancellationToken cancellationToken) =>
        _requests.Reader.ReadAsync(cancellationToken);

    internal void MarkRunning(BackgroundJobRequest request)
    {
        lock (_gate)
        {
            if (_jobs.TryGetValue(request.JobKey, out var status))
            {
                _jobs[request.JobKey] = status with { State = BackgroundJobRunState.Running, StartedAtUtc = DateTime.UtcNow };
            }
        }
    }

    internal void MarkCompleted(BackgroundJobRequest request, BackgroundJobRunState state, string? message)
    {
        lock (_gate)
        {
            if (_jobs.TryGetValue(request.JobKey, out var status))
            {
                _jobs[request.JobKey] = status with { State = state, CompletedAtUtc = DateTime.UtcNow, Message = message };
            }

            if (_latestBatch is { } batch && batch.Id == request.BatchId)
            {
                var completed = batch.Completed + 1;
                _latestBatch = batch with
                {
                    Completed = completed,
                    IsActive = completed < batch.Total,
                    CompletedAtUtc = completed < batch.Total ? null : DateTime.UtcNow
                };
            }
        }
    }

    private bool IsBusy(string jobKey) =>
        _jobs.TryGetValue(jobKey, out var status)
        && status.State is BackgroundJobRunState.Queued or BackgroundJobRunState.Running;

    private void MarkQueued(string jobKey, BackgroundJobTrigger trigger) =>
        _jobs[jobKey] = new BackgroundJobStatus(jobKey, BackgroundJobRunState.Queued, trigger, DateTime.UtcNow, null, null, null);
}
