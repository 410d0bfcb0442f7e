/*
 * Pairs a Kavita series with an optional MangaBaka series id and the source of that match.
 */
using System.ComponentModel.DataAnnotations;

namespace KavitaDiscordWeb.Services;

public sealed record MangaBakaResolution(
    int KavitaSeriesId,
    int? MangaBakaSeriesId,
    MangaBakaMatchSource Source)
{
    /// <summary>
    /// A null, zero or negative id all count as no match.
    /// </summary>
    public bool HasMatch => MangaBakaSeriesId is > 0;
}
