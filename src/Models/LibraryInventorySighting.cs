/*
 * Plain record of one entry under an inventory series folder, tracked by its first and last
 * sighting and an active flag.
 */
namespace KavitaDiscordWeb.Models;

/// <summary>
/// One file or folder seen inside an inventory series folder.
/// </summary>
public class LibraryInventorySighting
{
    public int Id { get; set; }
    public int LibraryInventorySeriesId { get; set; }
    public LibraryInventorySeries LibraryInventorySeries { get; set; } = null!;
    public string RelativePath { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string EntryName { get; set; } = string.Empty;
    /// <summary>
    /// EntryType is a free string, and FileSizeBytes is nullable, so an entry can be stored without
    /// a size.
    /// </summary>
    public string EntryType { get; set; } = string.Empty;
    public long? FileSizeBytes { get; set; }
    public DateTime? LastModifiedUtc { get; set; }
    public bool IsActive { get; set; }
    public DateTime FirstSeenAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
}
