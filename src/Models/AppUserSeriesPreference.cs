namespace KavitaDiscordWeb.Models;

/// <summary>
/// A reader's per-series preference in Kavita. ShareReviews lets other readers of the series see
/// this reader's progress.
/// </summary>
public class AppUserSeriesPreference
{
    public int Id { get; set; }
    public int AppUserId { get; set; }
    public int SeriesId { get; set; }
    public bool ShareReviews { get; set; }
}
