namespace KavitaDiscordWeb.Models;

// Web mirror of the bot's AppUserAnnotation. Field shape and table name must
// stay in sync with KavitaDiscordBot.Database.AppUserAnnotation.
public class AppUserAnnotation
{
    public int Id { get; set; }

    public int AppUserId { get; set; }

    public int ChapterId { get; set; }

    public int SeriesId { get; set; }

    /// <summary>
    /// SeriesId sits beside ChapterId so annotations can be filtered by series without joining
    /// through Chapter and Volume.
    /// </summary>
    public int HighlightCount { get; set; }

    public DateTime CreatedUtc { get; set; }

    public DateTime LastModifiedUtc { get; set; }

    // Navigations match the bot's same-named props.
    public AppUser? AppUser { get; set; }

    public Series? Series { get; set; }

    public Chapter? Chapter { get; set; }
}
