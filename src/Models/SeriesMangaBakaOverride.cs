/*
 * Maps a Kavita series id to a MangaBaka series id, recording which user set the override and
 * when.
 */
using System;

namespace KavitaDiscordWeb.Models;

public class SeriesMangaBakaOverride
{
    public int Id { get; set; }
    public int KavitaSeriesId { get; set; }
    /// <summary>
    /// Nullable, so an override row can exist with no target series.
    /// </summary>
    public int? MangaBakaSeriesId { get; set; }
    public int? OverrideByUserId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
