namespace KavitaDiscordWeb.Models;

// Web mirror of the bot's Genre. Cross-assembly dupe — must stay in sync
// by hand with KavitaDiscordBot.Database.Genre.
public class Genre
{
    public int Id { get; set; }
    public string? Title { get; set; }
    /// <summary>
    /// Both titles are nullable, so a genre row may lack the display form, the normalized form, or
    /// both.
    /// </summary>
    public string? NormalizedTitle { get; set; }
}
