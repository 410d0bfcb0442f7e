namespace KavitaDiscordWeb.Models;

/// <summary>
/// Web-side mirror of the bot's AppUserLibrary. The composite-keyed join between
/// AppUser and Library.
/// </summary>
public class AppUserLibrary
{
    /// <summary>
    /// There is no Id property; each row is keyed by the UserId and LibraryId pair.
    /// </summary>
    public int UserId { get; set; }
    public int LibraryId { get; set; }
}
