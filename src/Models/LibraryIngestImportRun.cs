/*
 * Plain record of one import run's identity, state and totals; it has no logic, so whatever fills
 * these properties must keep them consistent.
 */
namespace KavitaDiscordWeb.Models;

/// <summary>
/// One import run: matched ingest files converted and written into their series folders.
/// </summary>
public class LibraryIngestImportRun
{
    public int Id { get; set; }
    public Guid RunIdentifier { get; set; }
    public string TriggerType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int? StartedByUserId { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public DateTime? LastProgressAtUtc { get; set; }
    public string? CurrentActivity { get; set; }
    public int FilesProcessed { get; set; }
    public int FilesSkipped { get; set; }
    public int FilesFailed { get; set; }
    public int FilesConflicted { get; set; }
    public int FoldersCompleted { get; set; }
    public int FoldersSkipped { get; set; }
    /// <summary>
    /// Byte totals are long, so sums past int's 2,147,483,647 limit fit; SpaceSavedBytes is stored
    /// on its own and nothing here derives it from the other two.
    /// </summary>
    public long TotalOriginalBytes { get; set; }
    public long TotalFinalBytes { get; set; }
    public long SpaceSavedBytes { get; set; }
    public string? ErrorMessage { get; set; }
}
