namespace KavitaDiscordWeb.Models;

/// <summary>
/// A stored digest of what a check found, reachable by its token. It belongs to one reader
/// (UserId) or to a notification group (NotificationGroupId).
/// </summary>
public class ScanSummary
{
    public int Id { get; set; }
    public int? UserId { get; set; }
    public int? NotificationGroupId { get; set; }
    public string Token { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public int ItemCount { get; set; }
    public int TotalNewFiles { get; set; }
    public DateTime GeneratedAtUtc { get; set; }
    public List<ScanSummarySeriesItem> SeriesItems { get; set; } = new();
}
