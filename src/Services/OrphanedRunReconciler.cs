using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services
{
    /// <summary>
    /// Closes out library-ingest run rows left in "running" state by a process that ended
    /// without reaching its own finalization (restart, crash, redeploy mid-scan).
    /// </summary>
    internal static class OrphanedRunReconciler
    {
        public const string InterruptedByRestartMessage = "Interrupted by a restart.";

        /// <param name="startedBeforeUtc">
        /// Only runs that started before this cutoff are reconciled — pass the time the
        /// current process began so it does not touch anything this process just started.
        /// </param>
        public static async Task<int> ReconcileOrphanedRunsAsync(
            AppDbContext db,
            DateTime startedBeforeUtc,
            CancellationToken ct)
        {
            // One timestamp shared by every row closed in this pass, so all reconciled runs carry
            // the same completion time.
            var now = DateTime.UtcNow;

            // The start-time cutoff keeps runs begun by the current process out of the sweep even
            // while they show "running".
            var imports = await db.LibraryIngestImportRuns
                .Where(r => r.Status == "running" && r.StartedAtUtc < startedBeforeUtc)
                .ToListAsync(ct);
            foreach (var run in imports)
            {
                run.Status = "interrupted";
                run.CompletedAtUtc = now;
                run.ErrorMessage = InterruptedByRestartMessage;
            }

            var scans = await db.LibraryIngestScanRuns
                .Where(r => r.Status == "running" && r.StartedAtUtc < startedBeforeUtc)
                .ToListAsync(ct);
            foreach (var run in scans)
            {
                run.Status = "interrupted";
                run.CompletedAtUtc = now;
                run.ErrorMessage = InterruptedByRestartMessage;
            }

            var inventoryScans = await db.LibraryInventoryScanRuns
                .Where(r => r.Status == "running" && r.StartedAtUtc < startedBeforeUtc)
                .ToListAsync(ct);
            foreach (var run in inventoryScans)
            {
                run.Status = "interrupted";
                run.CompletedAtUtc = now;
                run.ErrorMessage = InterruptedByRestartMessage;
            }

            // Counts rows changed across all three tables; with none, the save is skipped and 0 is
            // returned.
            var healed = imports.Count + scans.Count + inventoryScans.Count;
            if (healed > 0)
            {
                // A single save commits all three tables' updates together after every query has
                // run.
                await db.SaveChangesAsync(ct);
            }

            return healed;
        }
    }
}
