/*
 * Holds a reached achievement tier with its measured value and earning time, then builds an
 * AchievementAward from it; ToAward pulls tier, family and formatter data into the award.
 */
using KavitaDiscordWeb.Models;
namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Precision defaults to Exact when a caller leaves it out.
/// </summary>
public sealed record PendingAward(
    AchievementTier Tier,
    string AchievementKey,
    int CurrentValue,
    DateTime EarnedAt,
    string? PeriodLabel,
    EarnedAtPrecision Precision = EarnedAtPrecision.Exact)
{
    /// <summary>
    /// The title is the family name plus AchievementEngine.ToRoman of the tier number when
    /// PeriodLabel is null; otherwise it is the family name plus the label in parentheses, and the
    /// tier number is left out.
    /// </summary>
    public AchievementAward ToAward() => new(
        CategoryKey: Tier.CategoryKey,
        Title: PeriodLabel is null
            ? $"{Tier.Family.DisplayName} {AchievementEngine.ToRoman(Tier.Tier)}"
            : $"{Tier.Family.DisplayName} ({PeriodLabel})",
        Description: Tier.Formatter.DescribeGoal(Tier.TargetValue),
        MetricType: Tier.MetricType,
        Tier: Tier.Tier,
        TargetValue: Tier.TargetValue,
        CurrentValue: CurrentValue,
        Emoji: Tier.Family.Emoji,
        EarnedAt: EarnedAt,
        MetricDisplayName: Tier.Formatter.DisplayName,
        FormattedCurrent: Tier.Formatter.FormatValue(CurrentValue),
        FormattedTarget: Tier.Formatter.FormatValue(Tier.TargetValue),
        PeriodLabel: PeriodLabel,
        IsFeatOfStrength: Tier.Family.IsFeatOfStrength,
        Precision: Precision);
}
