namespace KavitaDiscordWeb.Models;

/// <summary>
/// Assigns one Kavita library to a notification group (a library belongs to at most one). The
/// starting ids keep items that existed before the assignment from being announced.
/// </summary>
public class LibraryNotificationGroup
{
    public int Id { get; set; }
    public int LibraryId { get; set; }
    public int NotificationGroupId { get; set; }
    public int? StartingSeriesId { get; set; }
    public int? StartingMangaFileId { get; set; }
    public NotificationGroup? NotificationGroup { get; set; }
}
