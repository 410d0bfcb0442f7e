namespace KavitaDiscordWeb.Models;

/// <summary>
/// One MangaBaka "readers also like" answer per seed series, kept by the Discover cache refresh.
/// ResultsJson holds the list of ReadersAlsoLikeRecommendation in System.Text.Json web form.
/// </summary>
public class MangaBakaReadersAlsoLikeCache
{
    public int Id { get; set; }
    public int SeedMangaBakaSeriesId { get; set; }
    public string ResultsJson { get; set; } = "[]";
    public int RecommendationCount { get; set; }
    public DateTime FetchedAtUtc { get; set; }
}
