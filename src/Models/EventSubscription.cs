namespace KavitaDiscordWeb.Models;

// Web mirror of the bot's EventSubscription. Bot/web mirror — must stay
// in sync by hand with KavitaDiscordBot.Database.EventSubscription.
public class EventSubscription
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string EventType { get; set; } = string.Empty;
    /// <summary>
    /// A row can exist with IsEnabled false, so the presence of a row alone does not mean the user
    /// is subscribed.
    /// </summary>
    public bool IsEnabled { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public AppUser? User { get; set; }
}
