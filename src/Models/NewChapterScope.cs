namespace KavitaDiscordWeb.Models;

/// <summary>Which new chapters a user hears about. Stored as an integer; 0 is the default.</summary>
public enum NewChapterScope
{
    Off = 0,
    WatchedOnly = 1,
    Everything = 2
}
