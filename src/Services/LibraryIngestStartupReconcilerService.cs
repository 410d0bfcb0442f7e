/*
 * At host startup, resolves the database context inside a new scope and hands it to the run
 * reconciler, logging a warning when the returned count is positive. Any exception is logged
 * rather than rethrown, so a failed reconciliation does not stop startup; stopping does nothing.
 */
using KavitaDiscordWeb.Data;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Startup reconciler for interrupted library ingest runs. Runs left
/// "running" by a prior process are marked interrupted once the process
/// has restarted.
/// </summary>
public sealed class LibraryIngestStartupReconcilerService : IHostedService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<LibraryIngestStartupReconcilerService> _logger;

    public LibraryIngestStartupReconcilerService(IServiceProvider services, ILogger<LibraryIngestStartupReconcilerService> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A fresh scope lets the long-lived hosted service resolve the scoped database
            // context, which is disposed when the try block exits.
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var reconciled = await LibraryIngestRunReconciler.ReconcileOrphanedRunsAsync(db, cancellationToken);
            // A count of zero logs nothing.
            if (reconciled > 0)
            {
                _logger.LogWarning("Reconciled {Count} orphaned ingest run(s) left 'running' by a prior restart; marked interrupted.", reconciled);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ingest run reconciliation failed at startup.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
