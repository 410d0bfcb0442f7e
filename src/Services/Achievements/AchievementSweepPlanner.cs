using KavitaDiscordWeb.Services;
namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>What a single tick of the achievement sweep should do.</summary>
public readonly record struct AchievementSweepPlan(
    AchievementSweepMode Mode,
    DateTime? ChangedSinceUtc);

/// <summary>
/// Decides whether a given tick recomputes everything or only walks what changed since the last pass.
///
/// Kept pure — timestamps in, plan out — so the schedule is testable without a clock, a database or
/// an HTTP context, and so the rule for when a full sweep is due lives in one place.
/// </summary>
public static class AchievementSweepPlanner
{
    /// <summary>Lower bound on <see cref="AchievementProcessingOptions.FullSweepIntervalHours"/>.</summary>
    public static readonly TimeSpan MinFullSweepInterval = TimeSpan.FromHours(1);

    /// <summary>Upper bound, so a stale setting row can never silence full recomputation for days.</summary>
    public static readonly TimeSpan MaxFullSweepInterval = TimeSpan.FromHours(8);

    /// <summary>
    /// Lookback subtracted from the incremental cursor — re-walking a few extra users is harmless,
    /// missing one is not.
    /// </summary>
    public static readonly TimeSpan CursorOverlap = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Clamp a configured interval into the supported range.
    /// </summary>
    public static TimeSpan ClampInterval(TimeSpan configured)
    {
        // Both bounds are inclusive: 30 minutes becomes 1 hour, 12 hours becomes 8, and 3 hours
        // passes through unchanged.
        if (configured < MinFullSweepInterval) return MinFullSweepInterval;
        return configured > MaxFullSweepInterval ? MaxFullSweepInterval : configured;
    }

    /// <summary>
    /// Hours-form convenience for <see cref="ClampInterval(TimeSpan)"/>. A missing (zero or negative)
    /// value falls back to the ceiling.
    /// </summary>
    public static TimeSpan ClampInterval(int configuredHours)
        => ClampInterval(configuredHours <= 0 ? MaxFullSweepInterval : TimeSpan.FromHours(configuredHours));

    /// <summary>
    /// A full sweep is due once the recorded one is older than the configured interval, or whenever
    /// either timestamp is missing — which is true on a fresh container, so the very first sweep
    /// after boot is always full.
    /// </summary>
    public static AchievementSweepPlan Plan(
        DateTime nowUtc,
        DateTime? lastFullSweepUtc,
        DateTime? lastIncrementalSweepUtc,
        TimeSpan configuredInterval)
    {
        // Clamped here too, so a raw TimeSpan is bounded. A zero TimeSpan lands on the 1-hour
        // floor, while the int overload sends zero to the 8-hour ceiling.
        var interval = ClampInterval(configuredInterval);

        // A missing incremental stamp forces a full pass because there is no cursor to resume
        // from. With >= and a 4-hour interval, a 10:00 full sweep is due again at exactly 14:00.
        var fullSweepDue = !lastFullSweepUtc.HasValue
            || !lastIncrementalSweepUtc.HasValue
            || nowUtc - lastFullSweepUtc.Value >= interval;

        if (!fullSweepDue)
        {
            // Reaching this branch means both timestamps are present, so the null-forgiving access
            // cannot throw.
            var cursor = lastIncrementalSweepUtc!.Value;
            // Subtraction keeps the input's Kind, so the result is stamped UTC explicitly. A 12:00
            // cursor yields 11:50.
            return new AchievementSweepPlan(
                AchievementSweepMode.Incremental,
                DateTime.SpecifyKind(cursor - CursorOverlap, DateTimeKind.Utc));
        }

        return new AchievementSweepPlan(AchievementSweepMode.Full, null);
    }
}
