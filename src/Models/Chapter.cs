namespace KavitaDiscordWeb.Models;

// Web mirror of the bot's Chapter. Same mirror pattern as Volume / Library /
// Genre.
public class Chapter
{
    public int Id { get; set; }
    public int VolumeId { get; set; }

    /// <summary>
    /// Number is stored as text, so ordering by it is lexical: "10" sorts before "2".
    /// </summary>
    public string Number { get; set; } = string.Empty;
    public string? Title { get; set; }
    public int Pages { get; set; }
    public bool IsSpecial { get; set; }
    public string? ComicVineId { get; set; }
    public string? WebLinks { get; set; }
    public DateTime Created { get; set; }
    public DateTime LastModified { get; set; }

    public Volume? Volume { get; set; }
    public ICollection<MangaFile> MangaFiles { get; set; } = new List<MangaFile>();
}
