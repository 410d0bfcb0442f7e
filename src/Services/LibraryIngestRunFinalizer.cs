using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Classifies how a library-ingest run ended and finalizes its row. A cancelled run
/// is not a failure: it records as "interrupted" and is never pushed as a failure.
/// Only a genuine exception lands in "failed" <em>and</em> triggers the failure push,
/// so a clean shutdown stays silent and a real fault is heard about.
/// </summary>
internal static class LibraryIngestRunFinalizer
{
    /// <summary>
    /// How often an in-flight scan/import records that it is still making progress,
    /// so a live run looks live without a database write per item.
    /// </summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Maps ingest exceptions to a durable run status.
    /// OperationCanceledException is interrupted; every other exception is failed.
    /// </summary>
    public static string ClassifyException(Exception ex)
    {
        // Cancellation-derived exceptions, including TaskCanceledException, also count as
        // interrupted.
        return ex is OperationCanceledException
            ? "interrupted"
            : "failed";
    }

    /// <summary>True only for genuine failures worth an out-of-band message.</summary>
    public static bool ShouldNotifyFailure(string status)
    {
        return status == "failed";
    }

    /// <summary>
    /// Flattens an exception and its inner chain into one human- and admin-readable
    /// string, so the inner cause (for example a SqliteException naming the actual
    /// problem) is kept alongside the top-level message.
    /// </summary>
    public static string DescribeException(Exception ex)
    {
        var parts = new List<string>();
        for (var current = ex; current is not null; current = current.InnerException)
        {
            // Layers with blank messages are skipped and never produce an empty segment.
            var message = current.Message?.Trim();
            if (string.IsNullOrEmpty(message))
            {
                continue;
            }

            // A chained layer often repeats its parent's message verbatim; keeping
            // one copy reads cleanly while preserving every distinct cause.
            if (parts.Count > 0 && string.Equals(parts[^1], message, StringComparison.Ordinal))
            {
                continue;
            }

            parts.Add(message);
        }

        // "A → A → B" becomes "A → B"; if every message is blank, the type name is used instead.
        return parts.Count > 0 ? string.Join(" → ", parts) : ex.GetType().Name;
    }

    /// <summary>
    /// Whether a heartbeat is due. The first one always is, so a run records that it is
    /// alive immediately rather than only once it has spent an interval scanning.
    /// </summary>
    public static bool ShouldWriteHeartbeat(DateTime? lastWriteUtc, DateTime nowUtc)
    {
        // With a 5-second interval, a write at 10:00:00 makes the next due at 10:00:05 or later.
        return lastWriteUtc is null || nowUtc - lastWriteUtc.Value >= HeartbeatInterval;
    }

    /// <param name="diagnostics">
    /// Optional. When supplied and the failure is identifiably storage corruption, the
    /// databases are verified and the <em>culprit file</em> is named in the status.
    /// </param>
    public static async Task FinalizeImportRunAsync(
        AppDbContext db,
        LibraryIngestImportRun run,
        string status,
        string? errorMessage = null,
        ServerStatusNotifier? notifier = null,
        SqliteDatabaseDiagnostics? diagnostics = null)
    {
        // The corruption check runs before the row is written, so the verdict is stored with it.
        var culprit = await IdentifyCorruptDatabaseAsync(diagnostics, status, errorMessage);

        run.Status = status;
        run.CompletedAtUtc = DateTime.UtcNow;
        // The stored message carries the verdict, while the alert keeps it in a separate field.
        run.ErrorMessage = Append(errorMessage, culprit);
        if (status == "completed")
        {
            // Only completed runs record savings; clamped at zero so files that grew never show
            // negative savings.
            run.SpaceSavedBytes = Math.Max(0L, run.TotalOriginalBytes - run.TotalFinalBytes);
        }

        // Saved before notifying, so the row is stored even if the alert throws.
        await db.SaveChangesAsync();

        if (notifier is not null && ShouldNotifyFailure(status))
        {
            await NotifyFailureAsync(notifier, "import", run.Id, run.TriggerType, errorMessage, culprit);
        }
    }

    /// <inheritdoc cref="FinalizeImportRunAsync"/>
    public static async Task FinalizeScanRunAsync(
        AppDbContext db,
        LibraryIngestScanRun run,
        string status,
        string? errorMessage = null,
        ServerStatusNotifier? notifier = null,
        SqliteDatabaseDiagnostics? diagnostics = null)
    {
        var culprit = await IdentifyCorruptDatabaseAsync(diagnostics, status, errorMessage);

        run.Status = status;
        run.CompletedAtUtc = DateTime.UtcNow;
        run.ErrorMessage = Append(errorMessage, culprit);
        await db.SaveChangesAsync();

        if (notifier is not null && ShouldNotifyFailure(status))
        {
            await NotifyFailureAsync(notifier, "scan", run.Id, run.Trigger, errorMessage, culprit);
        }
    }

    /// <summary>
    /// Runs only on the failure path and only for a genuine failure, so the healthy hot
    /// path pays nothing. Verifies the whole database family and returns a verdict that
    /// names the corrupted file(s); returns null when there is nothing corruption-specific
    /// to add, so an ordinary failure message is left exactly as it was.
    /// </summary>
    private static async Task<string?> IdentifyCorruptDatabaseAsync(
        SqliteDatabaseDiagnostics? diagnostics,
        string status,
        string? errorMessage)
    {
        if (diagnostics is null
            || !ShouldNotifyFailure(status)
            || !SqliteDatabaseDiagnostics.MentionsCorruption(errorMessage))
        {
            return null;
        }

        try
        {
            // The 20-second timeout bounds how long finalizing a failed run can take.
            var probes = await diagnostics.ProbeAllAsync(
                deep: true,
                budgetPerDatabase: TimeSpan.FromSeconds(20));

            return SqliteDatabaseDiagnostics.SummarizeForAdmin(probes);
        }
        catch (Exception ex)
        {
            // Diagnosis must never be what makes a failed run unrecordable.
            return "The database integrity check could not be completed: " + ex.Message;
        }
    }

    private static string? Append(string? errorMessage, string? culprit)
    {
        if (string.IsNullOrWhiteSpace(culprit))
        {
            return errorMessage;
        }

        // The verdict goes on its own line after the error, or stands alone when there is no
        // error.
        return string.IsNullOrWhiteSpace(errorMessage)
            ? culprit
            : errorMessage + Environment.NewLine + culprit;
    }

    /// <summary>
    /// Pushes a failed-run alert. The run id and trigger are the pointers an admin
    /// needs to find the full error on the Library page; the detail is capped so a
    /// pathological exception message cannot overflow Discord's 4096-character embed
    /// description limit.
    /// </summary>
    private static async Task NotifyFailureAsync(
        ServerStatusNotifier notifier,
        string operation,
        int runId,
        string? trigger,
        string? errorMessage,
        string? databaseVerdict = null)
    {
        var detail = string.IsNullOrWhiteSpace(errorMessage)
            ? "The run ended in a failed state; see the server logs for the full stack trace."
            : Truncate(errorMessage.Trim(), 1800);

        var fields = new List<DiscordWebhookService.ServerMessageField>
        {
            new("Run", $"#{runId}", Inline: true),
            new("Trigger", string.IsNullOrWhiteSpace(trigger) ? "manual" : trigger, Inline: true)
        };

        // The verdict gets its own field rather than being folded into the detail, so it
        // survives the 1800-character cap on the error text.
        if (!string.IsNullOrWhiteSpace(databaseVerdict))
        {
            // Capped at 900 characters so it fits the limit for a single embed field.
            fields.Add(new("Database check", Truncate(databaseVerdict.Trim(), 900), Inline: true));
        }

        await notifier.NotifyAsync(
            "Library ingest " + operation + " failed",
            detail,
            true,
            fields);
    }

    private static string Truncate(string value, int max)
    {
        // The result may be one character over max because of the ellipsis.
        return value.Length <= max ? value : value[..max] + "…";
    }
}
