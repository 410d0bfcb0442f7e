namespace KavitaDiscordWeb.Models;

/// <summary>
/// The app's settings for one Kavita library (one row per library): which of its Kavita folders
/// the inventory scans and where that folder is on this server, plus the library's content
/// policy and preferred title languages.
/// </summary>
public class LibraryPathMapping
{
    public int Id { get; set; }
    public int LibraryId { get; set; }
    public int? SelectedFolderPathId { get; set; }
    public string? LocalPath { get; set; }
    public bool IsEnabled { get; set; }
    public bool BlockOutsideSharing { get; set; }
    public bool HideInSafeMode { get; set; }
    public string? PreferredTitleLanguages { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public int? UpdatedByUserId { get; set; }
    public DateTime? LastScannedAtUtc { get; set; }
    public string? LastScanStatus { get; set; }
    public string? LastScanMessage { get; set; }
}
