namespace KavitaDiscordWeb.Models;

// Web mirror of the bot's AppUserRating. Must stay in sync with the bot's
// field shape.
public class AppUserRating
{
    public int Id { get; set; }
    public int AppUserId { get; set; }
    public int SeriesId { get; set; }
    public bool HasBeenRated { get; set; }
    /// <summary>
    /// Rating defaults to 0, so a zero Rating cannot tell an unrated series from a rated zero.
    /// HasBeenRated carries that distinction.
    /// </summary>
    public double Rating { get; set; }
    public string? Review { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime LastModifiedUtc { get; set; }

    public AppUser? AppUser { get; set; }
    public Series? Series { get; set; }
}
