/*
 * Logs one observed change in a series' MangaBaka status, from one status string to another, with
 * the time the change was seen.
 */
using System;

namespace KavitaDiscordWeb.Models;

public class SeriesStatusTransition
{
    public int Id { get; set; }
    public int KavitaSeriesId { get; set; }
    public int MangaBakaSeriesId { get; set; }
    public string FromStatus { get; set; } = string.Empty;
    public string ToStatus { get; set; } = string.Empty;
    public DateTime ObservedAtUtc { get; set; }
}
