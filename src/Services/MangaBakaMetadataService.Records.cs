/*
 * Declares value-equal record types nested in the metadata service: public shapes for series
 * themes, tags, external links, source ratings and related series, plus two internal candidate
 * records that pair a value with ranking numbers.
 */
using System;

namespace KavitaDiscordWeb.Services;

public partial class MangaBakaMetadataService
{
    public sealed record SeriesTheme(string Name, string Category);

    internal sealed record ThemeCandidate(SeriesTheme Theme, int WeightRank, int SeriesCount);

    public sealed record SeriesTagEdge(int MangaBakaSeriesId, string Kind, string Name, string Category);

    public sealed record SeriesExternalLink(string Name, string Url, string Language, string Type);

    /// <summary>
    /// Score is nullable, so a rating source can be kept even when it gives no score.
    /// </summary>
    public sealed record SeriesSourceRating(string Name, int? Score);

    public sealed record RelatedSeries(int Id, string Title, string Type, int? Year, string RelationType);

    internal sealed record SeriesRelationshipCandidate(int SeriesId, string RelationType, int Priority);
}
