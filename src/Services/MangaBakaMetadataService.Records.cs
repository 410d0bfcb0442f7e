using System;

namespace KavitaDiscordWeb.Services;

public partial class MangaBakaMetadataService
{
    public sealed partial record SeriesDetailEnrichment
    {
        /// <summary>
        /// Starts each collection as an empty array, so a new instance can be read without null
        /// checks before any enrichment data is assigned.
        /// </summary>
        public SeriesDetailEnrichment()
        {
            kuo = Array.Empty<MangaBakaMetadataService.SeriesTheme>();
            kup = Array.Empty<MangaBakaMetadataService.SeriesExternalLink>();
            kuq = Array.Empty<MangaBakaMetadataService.RelatedSeries>();
            kur = Array.Empty<MangaBakaMetadataService.SeriesSourceRating>();
        }
    }

    public sealed record SeriesTheme(string Name, string Category);

    internal sealed record ThemeCandidate(SeriesTheme Theme, int WeightRank, int SeriesCount);

    public sealed record SeriesTagEdge(int MangaBakaSeriesId, string Kind, string Name, string Category);

    public sealed record SeriesExternalLink(string Name, string Url, string Language, string Type);

    /// <summary>
    /// Score is nullable, so a source can be listed without a score.
    /// </summary>
    public sealed record SeriesSourceRating(string Name, int? Score);

    public sealed record RelatedSeries(int Id, string Title, string Type, int? Year, string RelationType);

    internal sealed record SeriesRelationshipCandidate(int SeriesId, string RelationType, int Priority);
}
