using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services.BackgroundJobs;

/// <summary>
/// Durable per-job run state (BackgroundJobExecutionStates): the last success, handled failures,
/// and the attempt in flight. An attempt that is still open when the next one begins was
/// abandoned: the application stopped before the job finished. Too many of those in a row hold
/// the job back (<see cref="BackgroundJobCrashLoop"/>) until it is run manually.
/// </summary>
public sealed class BackgroundJobExecutionStore
{
    private readonly IServiceScopeFactory _scopeFactory;

    public BackgroundJobExecutionStore(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public sealed record AttemptGate(bool Allowed, int ConsecutiveAbandonedAttempts);

    /// <summary>
    /// Opens an attempt, first counting a still-open earlier attempt as abandoned. A job held back
    /// gets no open attempt, so waiting while held back does not raise the count further.
    /// </summary>
    public async Task<AttemptGate> BeginAttemptAsync(string jobKey, DateTime startedUtc, CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var appContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var state = await GetOrAddAsync(appContext, jobKey, cancellationToken);
        if (state.AttemptStartedAtUtc is not null)
        {
            state.ConsecutiveAbandonedAttempts++;
            state.AttemptStartedAtUtc = null;
        }

        var allowed = !BackgroundJobCrashLoop.ShouldHoldBack(state.ConsecutiveAbandonedAttempts);
        if (allowed)
        {
            state.AttemptStartedAtUtc = startedUtc;
        }

        await appContext.SaveChangesAsync(cancellationToken);
        return new AttemptGate(allowed, state.ConsecutiveAbandonedAttempts);
    }

    public async Task ClearCrashLoopHoldAsync(string jobKey, CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var appContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var state = await appContext.BackgroundJobExecutionStates
            .FirstOrDefaultAsync(row => row.JobKey == jobKey, cancellationToken);
        if (state is null)
        {
            return;
        }

        state.ConsecutiveAbandonedAttempts = 0;
        state.AttemptStartedAtUtc = null;
        state.CrashLoopAlertedAtUtc = null;
        await appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Stamps the crash-loop alert for the held-back job. False when it was already stamped, so the
    /// alert goes out once per hold.
    /// </summary>
    public async Task<bool> TryMarkCrashLoopAlertedAsync(string jobKey, DateTime alertedUtc, CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var appContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var state = await GetOrAddAsync(appContext, jobKey, cancellationToken);
        if (state.CrashLoopAlertedAtUtc is not null)
        {
            return false;
        }

        state.CrashLoopAlertedAtUtc = alertedUtc;
        await appContext.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Closes the open attempt. Any finished run ends the abandoned streak; a success also stamps
    /// the time and trigger shown on the jobs page, and a failure is counted until the next
    /// success.
    /// </summary>
    public async Task RecordOutcomeAsync(
        string jobKey,
        BackgroundJobTrigger trigger,
        BackgroundJobRunState outcome,
        string? message,
        DateTime completedUtc,
        CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var appContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var state = await GetOrAddAsync(appContext, jobKey, cancellationToken);
        state.AttemptStartedAtUtc = null;
        state.ConsecutiveAbandonedAttempts = 0;
        state.CrashLoopAlertedAtUtc = null;
        switch (outcome)
        {
            case BackgroundJobRunState.Succeeded:
                state.LastSucceededAtUtc = completedUtc;
                state.LastTrigger = trigger.ToString();
                state.ConsecutiveFailureCount = 0;
                state.LastFailureMessage = null;
                break;
            case BackgroundJobRunState.Failed:
                state.ConsecutiveFailureCount++;
                state.LastFailureMessage = message;
                break;
        }

        await appContext.SaveChangesAsync(cancellationToken);
    }

    private static async Task<BackgroundJobExecutionState> GetOrAddAsync(AppDbContext appContext, string jobKey, CancellationToken cancellationToken)
    {
        var state = await appContext.BackgroundJobExecutionStates
            .FirstOrDefaultAsync(row => row.JobKey == jobKey, cancellationToken);
        if (state is null)
        {
            state = new BackgroundJobExecutionState { JobKey = jobKey };
            appContext.BackgroundJobExecutionStates.Add(state);
        }

        return state;
    }
}
