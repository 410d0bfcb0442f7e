/*
 * Immutable record for one earned achievement tier: its category, metric, tier, target and current
 * values with display strings, earned time, and optional period and precision.
 */
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services.Achievements;

public sealed record AchievementAward(
    string CategoryKey,
    string Title,
    string Description,
    string MetricType,
    int Tier,
    int TargetValue,
    int CurrentValue,
    string Emoji,
    DateTime EarnedAt,
    string MetricDisplayName,
    string FormattedCurrent,
    string FormattedTarget,
    string? PeriodLabel = null,
    bool IsFeatOfStrength = false,
    EarnedAtPrecision Precision = EarnedAtPrecision.Exact);
