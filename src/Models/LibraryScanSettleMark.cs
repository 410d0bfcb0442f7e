namespace KavitaDiscordWeb.Models;

/// <summary>
/// The highest series and file ids last seen in one Kavita library and when they last moved, so
/// the update check can wait until a library scan has gone quiet.
/// </summary>
public class LibraryScanSettleMark
{
    public int Id { get; set; }
    public int LibraryId { get; set; }
    public int LastMaxSeriesId { get; set; }
    public int LastMaxMangaFileId { get; set; }
    public int? BurstStartMangaFileId { get; set; }
    public DateTime FirstSeenUtc { get; set; }
    public DateTime MarksChangedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public bool DiscoveredAfterBootstrap { get; set; }
}
