using KavitaDiscordWeb.Data;
using Microsoft.Extensions.Hosting;

namespace KavitaDiscordWeb.Services
{
    // Boot-time reconciliation of orphaned RUNNING rows. A prior process can stop (deploy,
    // OOM, machine reboot, operator stop) with background workloads still flagged 'running',
    // even though the work never finished — the process that would have updated those rows
    // is gone. This hosted service runs once, at startup, and marks those stuck rows
    // interrupted.
    //
    // The stale-cutoff is derived from the actual process start time read off the OS, not
    // from a hardcoded constant.
    public sealed class StartupRunReconcilerService : IHostedService
    {
        private readonly IServiceProvider _services;
        private readonly ILogger<StartupRunReconcilerService> _logger;

        public StartupRunReconcilerService(
            IServiceProvider services,
            ILogger<StartupRunReconcilerService> logger)
        {
            _services = services;
            _logger = logger;
        }

        /// <summary>
        /// Any failure is logged and swallowed, so a reconciliation error never stops host startup.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                using var scope = _services.CreateScope();
                var dbContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                // The process start time is the cutoff: a row still 'running' from before this
                // process began cannot belong to it.
                var reconciled = await OrphanedRunReconciler.ReconcileOrphanedRunsAsync(
                    dbContext, ResolveProcessStartUtc(), cancellationToken);
                if (reconciled > 0)
                {
                    _logger.LogWarning(
                        "Reconciled {Count} run(s) left 'running' by a prior restart; marked interrupted. Interrupted work is not resumed — it runs again on its next schedule or when started manually.",
                        reconciled);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Run reconciliation failed at startup.");
            }
        }

        /// <summary>
        /// Nothing to stop; all the work happens once, inside StartAsync.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        private static DateTime ResolveProcessStartUtc()
        {
            try
            {
                // Converted to UTC so it compares on the same clock as the UTC "now" fallback.
                return System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime();
            }
            catch (Exception)
            {
                // Fallback: treat "now" as the start time.
                return DateTime.UtcNow;
            }
        }
    }
}
