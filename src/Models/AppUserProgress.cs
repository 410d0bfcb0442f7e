namespace KavitaDiscordWeb.Models;

// Web mirror of the bot's AppUserProgress: pages read by one user in one chapter.
public class AppUserProgress
{
    public int Id { get; set; }
    public int AppUserId { get; set; }
    public int SeriesId { get; set; }
    public int VolumeId { get; set; }
    public int ChapterId { get; set; }
    public int PagesRead { get; set; }
    public DateTime Created { get; set; }
    public DateTime LastModified { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime LastModifiedUtc { get; set; }

    public AppUser? AppUser { get; set; }
    public Series? Series { get; set; }
}
