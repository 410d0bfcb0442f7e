namespace KavitaDiscordWeb.Models;

/// <summary>
/// A shared Discord channel that announces new series and chapters of the libraries assigned to
/// it. The last-seen ids are the group's detection floor; null means no baseline yet.
/// </summary>
public class NotificationGroup
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string WebhookUrl { get; set; } = string.Empty;
    public string? ChannelId { get; set; }
    public int? LastSeenSeriesId { get; set; }
    public int? LastSeenMangaFileId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public ICollection<LibraryNotificationGroup> Libraries { get; set; } = new List<LibraryNotificationGroup>();
}
