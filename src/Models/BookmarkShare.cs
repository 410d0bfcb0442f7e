namespace KavitaDiscordWeb.Models;

// Web mirror of the bot's BookmarkShare (KavitaDiscordBot.Database.BookmarkShare).
// Bot/web mirror, must stay in sync by hand.
public class BookmarkShare
{
    /// <summary>
    /// A share counts as live while RevokedUtc is null. Live rows are the ones the per-member
    /// bookmark_share_cap limits.
    /// </summary>
    public int Id { get; set; }

    public int UserId { get; set; }

    public int BookmarkId { get; set; }

    /// <summary>Opaque URL-safe token keying the public '/shared/bookmark/{token}' link; null while unminted.</summary>
    public string? ShareToken { get; set; }

    public DateTime CreatedUtc { get; set; }

    public DateTime? UpdatedUtc { get; set; }

    /// <summary>Set once when the share is revoked; null while live.</summary>
    public DateTime? RevokedUtc { get; set; }
}
