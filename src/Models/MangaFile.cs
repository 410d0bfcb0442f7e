namespace KavitaDiscordWeb.Models;

// Web mirror of the bot's MangaFile: one file on disk behind a chapter.
public class MangaFile
{
    public int Id { get; set; }
    public int ChapterId { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public long Bytes { get; set; }

    public Chapter? Chapter { get; set; }
}
