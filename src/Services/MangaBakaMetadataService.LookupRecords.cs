/*
 * Declares the immutable record types the metadata service uses for title lookups and
 * series-detail enrichment. These hold title indexes, title candidates, per-series lookup input
 * and enrichment results.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace KavitaDiscordWeb.Services;

public partial class MangaBakaMetadataService
{
    /// <summary>
    /// Holds three maps from a title key to matches, one for each form of a title; a key can have
    /// several matches.
    /// </summary>
    private sealed record TitleMatchLookup(
        IReadOnlyDictionary<string, IReadOnlyList<SeriesMetadataMatch>> ExactMatches,
        IReadOnlyDictionary<string, IReadOnlyList<SeriesMetadataMatch>> NormalizedMatches,
        IReadOnlyDictionary<string, IReadOnlyList<SeriesMetadataMatch>> CompactMatches);

    /// <summary>
    /// Keeps one title in its raw, normalized and compact forms together.
    /// </summary>
    private sealed record TitleCandidate(string Value, string NormalizedValue, string CompactValue);

    /// <summary>
    /// Lookup input for one series. The name variants may be null, and unset int ids default to 0.
    /// </summary>
    public sealed record SeriesMetadataLookupItem
    {
        public int SeriesId { get; init; }
        public int LibraryId { get; init; }
        public string? SeriesName { get; init; }
        public string? LocalizedName { get; init; }
        public string? OriginalName { get; init; }
        public string? SortName { get; init; }
        public string? DiscoveryTitle { get; init; }
        public int AniListId { get; init; }
        public int MalId { get; init; }
        public int MangaBakaId { get; init; }
    }

    public sealed partial record SeriesDetailEnrichment(
        IReadOnlyList<SeriesTheme> Themes,
        IReadOnlyList<SeriesExternalLink> OfficialLinks,
        IReadOnlyList<RelatedSeries> RelatedSeries,
        IReadOnlyList<SeriesSourceRating> SourceRatings,
        int? TypePopularityRank,
        int? TypePopularityRank30DaysAgo,
        int? GlobalPopularityRank,
        int? GlobalPopularityRank30DaysAgo,
        bool? IsLicensed,
        DateTimeOffset? LastUpdatedAt);
}
