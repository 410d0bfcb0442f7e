using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Decorates a <see cref="BackgroundService"/> so that it (a) reports a System
/// Health component and (b) sends a server status notification if — and only
/// if — its <c>ExecuteAsync</c> task ends <em>outside</em> of a normal
/// application shutdown, so a worker that dies silently does not go unnoticed.
///
/// Each decorated service keeps its own DI registration (and its injected
/// dependencies can stay <c>sealed</c>) — this wrapper just forwards to it.
/// </summary>
public sealed class MonitoredHostedService<TService> : IHostedService
    where TService : BackgroundService
{
    private readonly TService _inner;
    private readonly string _displayName;
    private readonly SystemHealthService _health;
    private readonly ServerStatusNotifier _notifier;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<MonitoredHostedService<TService>> _logger;

    public string ComponentKey => "background:" + typeof(TService).Name;

    public MonitoredHostedService(
        TService inner,
        string displayName,
        SystemHealthService health,
        ServerStatusNotifier notifier,
        IHostApplicationLifetime lifetime,
        ILogger<MonitoredHostedService<TService>> logger)
    {
        _inner = inner;
        _displayName = displayName;
        _health = health;
        _notifier = notifier;
        _lifetime = lifetime;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The component is marked healthy before the inner service starts, so a failure during
        // StartAsync leaves it healthy and propagates to the host instead.
        _health.ReportHealthy(ComponentKey, _displayName, false);
        // BackgroundService.StartAsync returns once ExecuteAsync yields, so ExecuteTask is set by
        // the next line.
        await _inner.StartAsync(cancellationToken);

        // Background watcher for the lifetime of this service. Intentionally
        // not awaited here, so it does not delay host startup.
        _ = ObserveAsync(_inner.ExecuteTask);
    }

    /// <summary>
    /// Stopping cancels the inner service's token, which the observer then treats as graceful
    /// because ApplicationStopping is already set.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => _inner.StopAsync(cancellationToken);

    private async Task ObserveAsync(Task? executeTask)
    {
        // A null task means there is nothing to observe, so no report is ever made for this
        // service.
        if (executeTask is null)
            return;

        try
        {
            await executeTask;

            // Completed before the host began stopping: the service exited on
            // its own, which a long-running background service never should.
            if (!_lifetime.ApplicationStopping.IsCancellationRequested)
            {
                // Normal completion without a stop request is reported as Degraded rather than
                // Unhealthy because no exception was thrown.
                await ReportStoppedAsync(SystemHealthService.HealthState.Degraded,
                    $"The {_displayName} worker stopped unexpectedly (its task completed before shutdown).",
                    ex: null);
            }
        }
        catch (OperationCanceledException) when (_lifetime.ApplicationStopping.IsCancellationRequested)
        {
            // Graceful shutdown — expected, not an incident.
        }
        catch (Exception ex)
        {
            // An unhandled exception ended the worker; report it so the
            // notification is as accurate as possible.
            await ReportStoppedAsync(SystemHealthService.HealthState.Unhealthy,
                $"The {_displayName} worker crashed and is no longer running.", ex);
        }
    }

    private async Task ReportStoppedAsync(SystemHealthService.HealthState state, string summary, Exception? ex)
    {
        var details = ex?.ToString();
        // Health status is recorded before the notification, so it stays accurate even if
        // NotifyAsync throws.
        _health.Report(ComponentKey, _displayName, state, false, summary, details);
        if (ex is null) _logger.LogError("{Summary}", summary);
        else _logger.LogError(ex, "{Summary}", summary);

        var fields = new List<DiscordWebhookService.ServerMessageField>
        {
            new("Worker", _displayName, true),
            new("State", state.ToString(), true),
        };
        if (ex is not null)
        {
            // The error text is capped at 900 characters plus an ellipsis to keep the message
            // field short. The full text is in details and the log.
            var exMessage = ex.Message.Length > 900 ? ex.Message[..900] + "…" : ex.Message;
            fields.Add(new("Error", exMessage, false));
        }

        await _notifier.NotifyAsync("⚠️ Background Worker Stopped",
            $"{summary} Other features remain available; restart the service to recover this worker.",
            true, fields);
    }
}
