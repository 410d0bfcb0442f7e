namespace KavitaDiscordWeb.Models;

/// <summary>
/// Web-side mirror of the bot's Library table, declared with a parameterless
/// constructor so the web build can instantiate it.
/// </summary>
public class Library
{
    public int Id { get; set; }

    public string? Name { get; set; }

    /// <summary>
    /// Type holds a KavitaLibraryTypes integer. Values outside 0..5 reach the formatter's fallback.
    /// </summary>
    public int Type { get; set; }

    public string? PrimaryColor { get; set; }

    public string? SecondaryColor { get; set; }
}
