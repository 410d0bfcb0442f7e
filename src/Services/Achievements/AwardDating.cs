namespace KavitaDiscordWeb.Services.Achievements;

using KavitaDiscordWeb.Models;

/// <summary>
/// What an award should be dated as, and how exact that date is. Everything here is a pure
/// function of its inputs, so the projector decision stays testable without a database.
/// </summary>
public sealed record AwardDating(
    IReadOnlyDictionary<string, MetricTimeline>? Timelines = null,
    EarnedAtPrecision FallbackPrecision = EarnedAtPrecision.Exact)
{
    /// <summary>Used where a family has no reconstructible timeline.</summary>
    public static readonly AwardDating Live = new();

    /// <summary>
    /// Backfill dates from reconstructed timelines, so a tier with no usable crossing is marked
    /// Recorded rather than Exact.
    /// </summary>
    public static AwardDating Backfill(IReadOnlyDictionary<string, MetricTimeline> timelines) =>
        new(timelines, EarnedAtPrecision.Recorded);

    /// <summary>
    /// The crossing time for this metric, but only when there is one and it is not in the future.
    /// Otherwise the tier is dated as just earned, with the fallback precision.
    /// </summary>
    public (DateTime EarnedAt, EarnedAtPrecision Precision) Resolve(string metricType, int targetValue, DateTime nowUtc)
    {
        if (Timelines != null && Timelines.TryGetValue(metricType, out var timeline))
        {
            // A null crossing or one later than nowUtc is ignored, and the tier falls through to
            // being dated nowUtc.
            DateTime? at = timeline.CrossingAt(targetValue);
            if (at is DateTime crossing && crossing <= nowUtc)
                return (crossing, timeline.Precision);
        }

        return (nowUtc, FallbackPrecision);
    }
}
