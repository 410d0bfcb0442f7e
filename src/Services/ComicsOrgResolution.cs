/*
 * Pairs a Kavita series with its resolved Comics.org series and match source.
 */
namespace KavitaDiscordWeb.Services;

public sealed record ComicsOrgResolution(
    int KavitaSeriesId,
    int? ComicsOrgSeriesId,
    ComicsOrgMatchSource Source)
{
    public bool HasMatch => ComicsOrgSeriesId is > 0;
}
