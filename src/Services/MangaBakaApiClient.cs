/*
 * Calls MangaBaka's readers-also-like endpoint for a seed series and returns recommendations
 * together with an outcome. HTTP, JSON and timeout failures become outcomes rather than
 * exceptions. Successful answers, including the empty answer for an unknown series, are kept in
 * IMemoryCache for an hour per series id and limit. Rate-limited and failed calls are not cached,
 * so the next call tries the API again.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Caching.Memory;

namespace KavitaDiscordWeb.Services;

/// <summary>One title that readers of a seed series also read.</summary>
public sealed record ReadersAlsoLikeRecommendation(int MangaBakaSeriesId, double Score, int SharedUsers);

/// <summary>
/// Success covers both fresh and cached answers. RateLimited means HTTP 429, and Error means any
/// caught request, JSON or timeout failure; both come with an empty list.
/// </summary>
public enum ReadersAlsoLikeOutcome
{
    Success,
    RateLimited,
    Error
}

/// <summary>
/// The answer to one "readers also like" call. WasCached is true when it came from the client's own
/// short-lived cache instead of the API.
/// </summary>
public sealed record ReadersAlsoLikeResult(
    ReadersAlsoLikeOutcome Outcome,
    IReadOnlyList<ReadersAlsoLikeRecommendation> Recommendations,
    bool WasCached);

/// <summary>
/// Typed client for MangaBaka's HTTP API; its base URL is the MangaBaka:ApiBaseUrl setting.
/// </summary>
public class MangaBakaApiClient
{
    public const string BaseUrlConfigKey = "MangaBaka:ApiBaseUrl";
    /// <summary>
    /// A cached recommendation list expires this long after it is stored.
    /// </summary>
    private static readonly TimeSpan ResponseCacheLifetime = TimeSpan.FromHours(1);

    private readonly HttpClient _httpClient;
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<MangaBakaApiClient> _logger;

    public MangaBakaApiClient(HttpClient httpClient, IMemoryCache memoryCache, ILogger<MangaBakaApiClient> logger)
    {
        _httpClient = httpClient;
        _memoryCache = memoryCache;
        _logger = logger;
    }

    public async Task<ReadersAlsoLikeResult> GetReadersAlsoLikeAsync(int mangaBakaSeriesId, int limit, CancellationToken cancellationToken = default)
    {
        // The limit is part of the key, so asking for the same series with limits 5 and 10 fetches
        // and caches it twice.
        var cacheKey = $"mangabaka-readers-also-like::{mangaBakaSeriesId}::{limit}";
        if (_memoryCache.TryGetValue(cacheKey, out IReadOnlyList<ReadersAlsoLikeRecommendation>? cached) && cached is not null)
        {
            return new ReadersAlsoLikeResult(ReadersAlsoLikeOutcome.Success, cached, true);
        }

        try
        {
            // The path is relative, so it resolves against the HttpClient's BaseAddress.
            using var response = await _httpClient.GetAsync($"v1/series/{mangaBakaSeriesId}/readers-also-like?limit={limit}", cancellationToken);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                return new ReadersAlsoLikeResult(ReadersAlsoLikeOutcome.RateLimited, [], false);
            }

            IReadOnlyList<ReadersAlsoLikeRecommendation> recommendations = [];
            // A series MangaBaka doesn't know has nobody reading it, which is no recommendations
            // rather than a failure.
            if (response.StatusCode != HttpStatusCode.NotFound)
            {
                // Any other non-success status throws here and ends in the Error result below.
                response.EnsureSuccessStatusCode();
                var payload = await response.Content.ReadFromJsonAsync<ReadersAlsoLikePayload>(cancellationToken);
                // A missing data array gives an empty list. Non-positive ids and the seed itself
                // are removed before Take, so with limit 5 and six items, one of them the seed,
                // all five others are kept.
                recommendations = (payload?.Data ?? [])
                    .Where(item => item.SeriesId > 0 && item.SeriesId != mangaBakaSeriesId)
                    .Select(item => new ReadersAlsoLikeRecommendation(item.SeriesId, item.Score, item.SharedUsers))
                    .Take(limit)
                    .ToList();
            }

            _memoryCache.Set(cacheKey, recommendations, ResponseCacheLifetime);
            return new ReadersAlsoLikeResult(ReadersAlsoLikeOutcome.Success, recommendations, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or InvalidOperationException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A TaskCanceledException is treated as a failure only when the caller's token was not
            // cancelled. If the caller cancelled, the exception propagates.
            _logger.LogWarning(ex, "MangaBaka readers-also-like call failed for series {MangaBakaSeriesId}", mangaBakaSeriesId);
            return new ReadersAlsoLikeResult(ReadersAlsoLikeOutcome.Error, [], false);
        }
    }

    /// <summary>
    /// These records give the JSON shape of the response body, mapped through its snake_case
    /// property names.
    /// </summary>
    private sealed record ReadersAlsoLikePayload([property: JsonPropertyName("data")] List<ReadersAlsoLikeItem>? Data);

    private sealed record ReadersAlsoLikeItem(
        [property: JsonPropertyName("series_id")] int SeriesId,
        [property: JsonPropertyName("score")] double Score,
        [property: JsonPropertyName("shared_users")] int SharedUsers);
}
