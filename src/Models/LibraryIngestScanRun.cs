/*
 * Plain record of one ingest-folder scan: how it started, how it ended and the counts it produced,
 * with no logic of its own.
 */
namespace KavitaDiscordWeb.Models;

/// <summary>
/// One scan of the ingest folders and what it found.
/// </summary>
public class LibraryIngestScanRun
{
    public int Id { get; set; }
    public string Trigger { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int? StartedByUserId { get; set; }
    public DateTime StartedAtUtc { get; set; }
    /// <summary>
    /// Nullable, so a run can be stored before it has a completion time.
    /// </summary>
    public DateTime? CompletedAtUtc { get; set; }
    public int MappingCount { get; set; }
    public int DiscoveryCount { get; set; }
    public int MatchedCount { get; set; }
    public int PendingCount { get; set; }
    public int ImportedCount { get; set; }
    public int BlockedCount { get; set; }
    public int FailedCount { get; set; }
    public string? ErrorMessage { get; set; }
}
