using KavitaDiscordWeb.Data;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

// A run that is still "running" while this process starts can only belong to a run that died
// with the old process (a restart, an OOM kill). No live worker survives a restart, so these
// are orphans. This sweep turns them into an honest terminal state.
//
// Deliberately swallows nothing: a reconcile failure propagates to the caller.
internal static class LibraryIngestRunReconciler
{
    public const string InterruptedByRestartMessage = "Interrupted by a restart.";

    /// <summary>
    /// Marks every run row left in the "running" phase as "interrupted" and stamps
    /// CompletedAtUtc = now. Returns the count healed (0 on a clean boot, which performs no
    /// write at all). Throws if the sweep itself fails.
    /// </summary>
    public static async Task<int> ReconcileOrphanedRunsAsync(AppDbContext db, CancellationToken ct)
    {
        // One timestamp shared by every healed row, so imports and scans closed by the same sweep
        // report an identical completion time.
        var now = DateTime.UtcNow;

        var orphanedImports = await db.LibraryIngestImportRuns
            .Where(r => r.Status == "running")
            .ToListAsync(ct);
        foreach (var run in orphanedImports)
        {
            run.Status = "interrupted";
            run.CompletedAtUtc = now;
            run.ErrorMessage = InterruptedByRestartMessage;
        }

        var orphanedScans = await db.LibraryIngestScanRuns
            .Where(r => r.Status == "running")
            .ToListAsync(ct);
        foreach (var run in orphanedScans)
        {
            run.Status = "interrupted";
            run.CompletedAtUtc = now;
            run.ErrorMessage = InterruptedByRestartMessage;
        }

        // Example: 2 orphaned imports and 1 orphaned scan return 3.
        var healed = orphanedImports.Count + orphanedScans.Count;
        // A clean boot with no orphans skips SaveChangesAsync entirely, so startup performs no
        // write.
        if (healed > 0)
        {
            // A single save commits both the import and scan updates together; a failure here is
            // not caught and reaches the caller.
            await db.SaveChangesAsync(ct);
        }

        return healed;
    }
}
