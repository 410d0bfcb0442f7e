namespace KavitaDiscordWeb.Models;

/// <summary>
/// Trimmed series payload returned by the popularity scorer. Holds just what the
/// "Trending" rail card needs to render (cover + title + year + meta) so the
/// client doesn't have to make follow-up requests to richen each card.
/// </summary>
public sealed record DiscoverPopularityEntry(
    int MangaBakaSeriesId,
    string Title,
    int? Year,
    string Type,
    string CoverImageUrl,
    string? ContentRating = null);
