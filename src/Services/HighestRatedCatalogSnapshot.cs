/*
 * Immutable record pairing a database version string with discovery entries; Empty is a blank
 * default.
 */
namespace KavitaDiscordWeb.Services;

public sealed record HighestRatedCatalogSnapshot(
    string DatabaseVersion,
    IReadOnlyList<DiscoverySeriesEntry> Entries)
{
    public static HighestRatedCatalogSnapshot Empty { get; } =
        new(string.Empty, Array.Empty<DiscoverySeriesEntry>());
}
