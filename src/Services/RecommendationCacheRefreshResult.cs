namespace KavitaDiscordWeb.Services;

/// <summary>What one run of the "readers also like" cache refresh did.</summary>
public sealed record RecommendationCacheRefreshResult(int Seeds, int Stale, int Fetched, int Failed, bool RateLimited)
{
    /// <summary>Discover is off, so nothing was looked at.</summary>
    public static RecommendationCacheRefreshResult Skipped() => new(0, 0, 0, 0, false);

    /// <summary>No read series resolved to a MangaBaka seed.</summary>
    public static RecommendationCacheRefreshResult Empty() => new(0, 0, 0, 0, false);
}
