namespace KavitaDiscordWeb.Models;

/// <summary>A library one user hides from themselves while safe mode is on.</summary>
public class SafeModeHiddenLibrary
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int LibraryId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
