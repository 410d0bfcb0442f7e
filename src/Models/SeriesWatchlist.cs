/*
 * Tracks one user's watch on a series. It holds enable, hide and alert settings, an optional
 * webhook target, and the last observed state that later checks compare against.
 */
using System;

namespace KavitaDiscordWeb.Models;

public class SeriesWatchlist
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int SeriesId { get; set; }
    public string SeriesName { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public bool IsHidden { get; set; }
    public bool PublishingStatusAlertsEnabled { get; set; }
    public string? WebhookUrl { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    /// <summary>
    /// LastChecked, LastNotified and the LastSeen and LastObserved fields have no initialiser, so
    /// they remain null until something sets them.
    /// </summary>
    public DateTime? LastChecked { get; set; }
    public DateTime? LastNotified { get; set; }
    public int? LastSeenMangaFileId { get; set; }
    /// <summary>
    /// The threshold is nullable, so "no threshold" (null) is kept apart from a threshold of zero.
    /// </summary>
    public int? AlertThresholdPercentage { get; set; }
    public double? LastObservedReadPercentage { get; set; }
    public int? LastObservedMangaBakaSeriesId { get; set; }
    public string? LastObservedMangaBakaStatus { get; set; }
    public AppUser? User { get; set; }
}
