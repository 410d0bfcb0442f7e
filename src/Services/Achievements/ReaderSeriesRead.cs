using KavitaDiscordWeb.Services;
namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// One reader's own reading of one series.
/// </summary>
/// <remarks>
/// <c>SeriesId</c>, <c>StartedUtc</c> and <c>LastReadUtc</c> are surfaced from the nested aggregate
/// so call sites can read them directly.
/// </remarks>
public sealed record ReaderSeriesRead(
    int UserId,
    AchievementMetrics.SeriesReadAggregate Read)
{
    /// <summary>
    /// StartedUtc and LastReadUtc pass through the aggregate's FirstCreated and LastModified under
    /// reader-facing names.
    /// </summary>
    public int SeriesId => Read.SeriesId;
    public DateTime StartedUtc => Read.FirstCreated;
    public DateTime LastReadUtc => Read.LastModified;
}
