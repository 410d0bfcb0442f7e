namespace KavitaDiscordWeb.Services;

/// <summary>
/// A single labelled value in the comic detail block. Splitting strings like "8.9 /10" or
/// "9 February 2011" into <see cref="Label"/> and <see cref="Value"/> lets the view render the two
/// pieces differently (muted label, primary value) rather than one flat sentence.
/// </summary>
public sealed record ComicSeriesFact(string Label, string Value);

/// <summary>
/// The comics-specific portion of a series detail view. Every list defaults to empty and every
/// scalar to null, so a renderer can branch on <see cref="HasAny"/> without enumerating all of them.
/// </summary>
public sealed record ComicSeriesDetail
{
    public string? CoverImageUrl { get; init; }

    public string? ExternalUrl { get; init; }

    public string? PublishedRange { get; init; }

    /// <summary>
    /// Lists default to empty arrays so their counts can be read without null checks.
    /// </summary>
    public IReadOnlyList<ComicSeriesFact> Facts { get; init; } = Array.Empty<ComicSeriesFact>();

    public IReadOnlyList<string> Authors { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Artists { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Characters { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Teams { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> StoryArcs { get; init; } = Array.Empty<string>();

    public IReadOnlyList<ComicRelatedSeries> RelatedSeries { get; init; } = Array.Empty<ComicRelatedSeries>();

    public IReadOnlyList<string> Awards { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Blank scalars and empty lists count as absent. A new field only affects this check once it
    /// is added here.
    /// </summary>
    public bool HasAny =>
        !string.IsNullOrWhiteSpace(CoverImageUrl)
        || !string.IsNullOrWhiteSpace(PublishedRange)
        || Facts.Count > 0
        || Authors.Count > 0
        || Artists.Count > 0
        || Characters.Count > 0
        || Teams.Count > 0
        || StoryArcs.Count > 0
        || RelatedSeries.Count > 0
        || Awards.Count > 0;
}
