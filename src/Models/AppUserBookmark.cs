namespace KavitaDiscordWeb.Models;

// Web mirror of the bot's AppUserBookmark: one bookmarked page, saved as an image file under
// Kavita's bookmarks folder.
public class AppUserBookmark
{
    public int Id { get; set; }
    public int AppUserId { get; set; }
    public int SeriesId { get; set; }
    public int VolumeId { get; set; }
    public int ChapterId { get; set; }
    public int Page { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? ChapterTitle { get; set; }
    public int ImageOffset { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime LastModifiedUtc { get; set; }

    public AppUser? AppUser { get; set; }
    public Series? Series { get; set; }
    public Chapter? Chapter { get; set; }
    public Volume? Volume { get; set; }
}
