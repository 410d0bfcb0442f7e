using System;
using System.Collections.Generic;
using System.Linq;
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>A raw increment on a metric's event curve; only positive increments count.</summary>
public readonly record struct MetricEvent(DateTime AtUtc, int Delta);

/// <summary>A point on the integrated curve: the running total and when it was reached.</summary>
public readonly record struct MetricMilestone(DateTime AtUtc, int ReachedValue);

/// <summary>
/// The shared chronology behind every timeline-backed achievement:
/// increments integrated into a running curve, queryable by the instant
/// any target was reached.
/// </summary>
public sealed class MetricTimeline
{
    private readonly List<MetricMilestone> _ascending;

    /// <summary>Builds the curve from raw increments, in any order.</summary>
    public MetricTimeline(IEnumerable<MetricEvent> events, EarnedAtPrecision precision = EarnedAtPrecision.Exact)
    {
        long running = 0;
        // Running is updated inside Select, so it must follow OrderBy and be enumerated once by
        // ToList. Otherwise the totals would follow the wrong order. Dropping non-positive deltas
        // keeps values strictly rising: deltas +2, 0, +3 give 2 then 5.
        _ascending = events
            .Where(item => item.Delta > 0)
            .OrderBy(item => item.AtUtc)
            .Select(item => new MetricMilestone(item.AtUtc, (int)(running += item.Delta)))
            .ToList();
        Precision = precision;
    }

    private MetricTimeline(List<MetricMilestone> milestones, EarnedAtPrecision precision)
    {
        _ascending = milestones;
        Precision = precision;
    }

    /// <summary>An already-integrated curve; points that don't raise the value are dropped.</summary>
    public static MetricTimeline FromMilestones(IEnumerable<MetricMilestone> milestones, EarnedAtPrecision precision = EarnedAtPrecision.Exact)
    {
        var ordered = milestones.OrderBy(item => item.AtUtc).ToList();
        int highWater = 0;
        var kept = new List<MetricMilestone>();
        foreach (var item in ordered)
        {
            // Points not above the high-water mark, including any at zero or below, are dropped so
            // values strictly rise. Values 5, 3, 8 keep 5 and 8.
            if (item.ReachedValue <= highWater)
                continue;
            highWater = item.ReachedValue;
            kept.Add(item);
        }
        return new MetricTimeline(kept, precision);
    }

    /// <summary>How fine the instants are when recorded as earned dates.</summary>
    public EarnedAtPrecision Precision { get; }

    /// <summary>The lifetime value (the last reached value).</summary>
    public long Total => _ascending.Count == 0 ? 0 : _ascending[^1].ReachedValue;

    /// <summary>True when the curve has no points.</summary>
    public bool IsEmpty => _ascending.Count == 0;

    /// <summary>The instant the curve first reached the target, or null when it never did.</summary>
    public DateTime? CrossingAt(int target)
    {
        // Targets of zero or less read as never reached, even on a non-empty curve.
        if (target <= 0)
            return null;
        foreach (var item in _ascending)
        {
            // Values rise strictly, so the first point at or above the target is the crossing. A
            // curve of 3 then 7 crosses 5 at the second point.
            if (item.ReachedValue >= target)
                return item.AtUtc;
        }
        return null;
    }

    /// <summary>No events at all — every crossing reads null.</summary>
    public static readonly MetricTimeline Empty = new(Array.Empty<MetricEvent>());

    /// <summary>
    /// The integration rule for one-time facts (firsts, completions,
    /// simultaneity): one event at the instant the required-th qualifying
    /// moment landed, or nothing when the count never reached it.
    /// </summary>
    public static IReadOnlyList<MetricEvent> Once(IEnumerable<MetricEvent> qualifying, int required = 1)
    {
        var ordered = qualifying.OrderBy(item => item.AtUtc).ToList();
        // Fewer qualifying moments than required yields nothing. Otherwise, with required 3, the
        // event sits at the third-earliest instant.
        if (ordered.Count < required)
            return Array.Empty<MetricEvent>();
        return new[] { new MetricEvent(ordered[required - 1].AtUtc, 1) };
    }

    /// <summary>
    /// One event at the instant the required-th DISTINCT key first
    /// appeared, or nothing when fewer distinct keys qualified.
    /// </summary>
    public static IReadOnlyList<MetricEvent> OnceDistinct<TKey>(IEnumerable<(DateTime AtUtc, TKey Key)> qualifying, int required)
    {
        var seen = new HashSet<TKey>();
        foreach (var item in qualifying.OrderBy(item => item.AtUtc))
        {
            // Repeats of a key already seen don't advance the count.
            if (!seen.Add(item.Key))
                continue;
            if (seen.Count >= required)
                return new[] { new MetricEvent(item.AtUtc, 1) };
        }
        return Array.Empty<MetricEvent>();
    }
}
