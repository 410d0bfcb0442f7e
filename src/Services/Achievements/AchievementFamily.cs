/*
 * Two records describe tiered achievements: AchievementFamily holds what its tiers share, and
 * AchievementTier is one step of a family, reading its category, metric type and formatter through
 * its Family reference.
 */
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services.Achievements;

public sealed record AchievementFamily
{
    public required string CategoryKey { get; init; }
    public required AchievementSection Section { get; init; }
    public string? GroupName { get; init; }
    public required string DisplayName { get; init; }
    public required string Emoji { get; init; }
    public required MetricFormatter Formatter { get; init; }
    public required string MetricType { get; init; }
    public required IReadOnlyList<int> Thresholds { get; init; }
    public required string KeyPrefix { get; init; }
    public required int DisplayOrderBase { get; init; }
    public required Func<MetricContext, CancellationToken, Task<int>> ComputeMetric { get; init; }
    public Func<MetricContext, CancellationToken, Task<IReadOnlyList<MetricEvent>>>? ComputeTimeline { get; init; }
    public Func<MetricContext, CancellationToken, Task<IReadOnlyList<MetricMilestone>>>? ComputeMilestones { get; init; }

    /// <summary>
    /// Resolution of the EarnedAt values produced by this family's timeline (or
    /// milestone) computers.
    /// </summary>
    public EarnedAtPrecision DatingPrecision { get; init; }

    /// <summary>
    /// A family counts as datable when it has either a timeline or a milestone computer.
    /// ComputeMetric alone, which is always required, does not make it datable.
    /// </summary>
    public bool IsDatable => ComputeTimeline is not null || ComputeMilestones is not null;
    public bool IsForwardOnly { get; init; }
    public bool IsHidden { get; init; }
    public bool IsFeatOfStrength { get; init; }
    public bool IsRepeatableMonthly { get; init; }

    /// <summary>
    /// Goal text comes entirely from the family's Formatter.
    /// </summary>
    public string DescribeGoal(int target) => Formatter.DescribeGoal(target);
}

/// <summary>
/// Record equality compares Family by value, but Thresholds and the delegates inside it are
/// compared by reference.
/// </summary>
public sealed record AchievementTier(
    AchievementFamily Family,
    int Tier,
    int TargetValue,
    string Key,
    int DisplayOrder)
{
    /// <summary>
    /// These forward to Family, so a tier cannot hold a category, metric type or formatter that
    /// differs from its family's.
    /// </summary>
    public string CategoryKey => Family.CategoryKey;
    public string MetricType => Family.MetricType;
    public MetricFormatter Formatter => Family.Formatter;
}
