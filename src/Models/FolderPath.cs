namespace KavitaDiscordWeb.Models;

// FolderPath web mirror. Must stay in sync with KavitaDiscordBot.Database.FolderPath.
public class FolderPath
{
    public int Id { get; set; }
    public int LibraryId { get; set; }
    /// <summary>
    /// Path is nullable, so callers must handle a folder row that has no path.
    /// </summary>
    public string? Path { get; set; }
    public DateTime LastScanned { get; set; }
}
