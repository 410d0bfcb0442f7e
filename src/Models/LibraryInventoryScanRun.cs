namespace KavitaDiscordWeb.Models;

/// <summary>
/// One run of the library inventory scan: what started it, how it ended and what it counted.
/// </summary>
public class LibraryInventoryScanRun
{
    public int Id { get; set; }
    public string Trigger { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int? StartedByUserId { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public int RootCount { get; set; }
    public int DiscoveryCount { get; set; }
    public int MatchedCount { get; set; }
    public int UnmatchedCount { get; set; }
    public int StaleCount { get; set; }
    public string? ErrorMessage { get; set; }
}
