using System.Collections.Concurrent;

namespace KavitaDiscordWeb.Services.BackgroundJobs;

/// <summary>
/// Every run of a job, scheduled or manual, goes through here under the job's key: a second call
/// while a run is in flight waits for that run and gets its result instead of starting another.
/// Each run opens an attempt in <see cref="BackgroundJobExecutionStore"/>, which holds a job back
/// after repeated abandoned attempts; a manual run lifts the hold.
/// </summary>
public sealed class BackgroundJobSingleFlight
{
    private readonly ConcurrentDictionary<string, Task<BackgroundJobRunResult>> _inFlight = new(StringComparer.Ordinal);
    private readonly BackgroundJobExecutionStore _executionStore;
    private readonly ServerStatusNotifier _statusNotifier;
    private readonly ILogger<BackgroundJobSingleFlight> _logger;

    public BackgroundJobSingleFlight(
        BackgroundJobExecutionStore executionStore,
        ServerStatusNotifier statusNotifier,
        ILogger<BackgroundJobSingleFlight> logger)
    {
        _executionStore = executionStore;
        _statusNotifier = statusNotifier;
        _logger = logger;
    }

    public async Task<BackgroundJobRunResult> RunAsync(
        string key,
        BackgroundJobRunContext context,
        Func<Task<BackgroundJobRunResult>> work,
        CancellationToken cancellationToken)
    {
        var run = new TaskCompletionSource<BackgroundJobRunResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var inFlight = _inFlight.GetOrAdd(key, run.Task);
        if (inFlight != run.Task)
        {
            _logger.LogInformation("Background job {JobKey} is already running; this {Trigger} run waits for it.", key, context.Trigger);
            return await inFlight.WaitAsync(cancellationToken);
        }

        try
        {
            var result = await RunGatedAsync(key, context, work, cancellationToken);
            run.SetResult(result);
            return result;
        }
        catch (OperationCanceledException)
        {
            run.SetCanceled(CancellationToken.None);
            throw;
        }
        catch (Exception exception)
        {
            run.SetResult(BackgroundJobRunResult.Failed(exception.Message));
            throw;
        }
        finally
        {
            _inFlight.TryRemove(new KeyValuePair<string, Task<BackgroundJobRunResult>>(key, run.Task));
        }
    }

    private async Task<BackgroundJobRunResult> RunGatedAsync(
        string key,
        BackgroundJobRunContext context,
        Func<Task<BackgroundJobRunResult>> work,
        CancellationToken cancellationToken)
    {
        var gate = await BeginAttemptAsync(key, context.Trigger);
        if (!gate.Allowed)
        {
            var holdBack = BackgroundJobCrashLoop.DescribeHoldBack(gate.ConsecutiveAbandonedAttempts);
            _logger.LogWarning("Background job {JobKey} was not started: {Reason}", key, holdBack);
            await AlertHoldBackOnceAsync(key, holdBack, cancellationToken);
            return BackgroundJobRunResult.Skipped(holdBack);
        }

        BackgroundJobRunResult result;
        try
        {
            result = await work();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            await RecordOutcomeAsync(key, context.Trigger, BackgroundJobRunState.Skipped, "Cancelled before it finished.");
            throw;
        }
        catch (Exception exception)
        {
            await RecordOutcomeAsync(key, context.Trigger, BackgroundJobRunState.Failed, exception.Message);
            throw;
        }

        await RecordOutcomeAsync(key, context.Trigger, result.State, result.Message);
        return result;
    }

    /// <summary>
    /// Fails open: a store that cannot be written must not stop the job itself.
    /// </summary>
    private async Task<BackgroundJobExecutionStore.AttemptGate> BeginAttemptAsync(string key, BackgroundJobTrigger trigger)
    {
        try
        {
            if (trigger == BackgroundJobTrigger.Manual)
            {
                await _executionStore.ClearCrashLoopHoldAsync(key, CancellationToken.None);
            }

            return await _executionStore.BeginAttemptAsync(key, DateTime.UtcNow, CancellationToken.None);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not record the start of background job {JobKey}.", key);
            return new BackgroundJobExecutionStore.AttemptGate(Allowed: true, ConsecutiveAbandonedAttempts: 0);
        }
    }

    private async Task RecordOutcomeAsync(string key, BackgroundJobTrigger trigger, BackgroundJobRunState outcome, string? message)
    {
        try
        {
            await _executionStore.RecordOutcomeAsync(key, trigger, outcome, message, DateTime.UtcNow, CancellationToken.None);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not record how background job {JobKey} ended.", key);
        }
    }

    private async Task AlertHoldBackOnceAsync(string key, string holdBack, CancellationToken cancellationToken)
    {
        try
        {
            if (await _executionStore.TryMarkCrashLoopAlertedAsync(key, DateTime.UtcNow, CancellationToken.None))
            {
                await _statusNotifier.NotifyAsync("⏸️ Background Job Paused", $"`{key}`: {holdBack}", isError: true, cancellationToken: cancellationToken);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not raise the crash-loop alert for background job {JobKey}.", key);
        }
    }
}
