namespace KavitaDiscordWeb.Services.Achievements;

public static partial class UserAchievementCatalog
{
    /// <summary>
    /// 1 when the reader is part-way through a series (started, not finished) whose MangaBaka
    /// status says it stopped short: cancelled or on hiatus.
    /// </summary>
    private static async Task<int> GetLeftHangingFeatAsync(MetricContext ctx, CancellationToken ct)
    {
        if (ctx.MangaBakaFacts.Count == 0) return 0;
        var snapshot = await ctx.ProgressAsync(ct);
        return snapshot.SeriesAggregates.Any(aggregate =>
            aggregate.PagesRead > 0
            && !AchievementMetrics.IsSeriesComplete(aggregate, snapshot.SeriesTotals)
            && ctx.MangaBakaFacts.TryGetValue(aggregate.SeriesId, out var facts)
            && SeriesStatus.StoppedShort.Any(facts.HasStatus))
            ? 1 : 0;
    }
}
