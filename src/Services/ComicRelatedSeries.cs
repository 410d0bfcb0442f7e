namespace KavitaDiscordWeb.Services;

/// <summary>
/// A comic series related to another comic series.
/// </summary>
/// <param name="Id">Kavita series id.</param>
/// <param name="Title">Display title.</param>
/// <param name="Year">Release year of the related series, or null if none is known.</param>
/// <param name="RelationType">Kavita's relation kind (Sequel, Prequel, AlternateVersion, Edition,
/// Spin-Off, etc.).</param>
/// <param name="Url">Path to the related series detail page.</param>
public sealed record ComicRelatedSeries(
    int Id,
    string Title,
    int? Year,
    string RelationType,
    string Url);
