namespace KavitaDiscordWeb.Models;

// Web mirror of the bot's BookmarkNote. Bot/web mirror, must stay in sync by hand.
public class BookmarkNote
{
    /// <summary>
    /// Length cap for the markdown note body. The website textarea clamps to
    /// this; the bot is just a reader, so the cap is web-enforced.
    /// </summary>
    public const int MaxLength = 1000;

    public int Id { get; set; }
    public int UserId { get; set; }
    public int BookmarkId { get; set; }
    /// <summary>
    /// The body is not length-checked here. The 1000-character MaxLength is applied only by the
    /// website textarea.
    /// </summary>
    public string NoteMarkdown { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
}
