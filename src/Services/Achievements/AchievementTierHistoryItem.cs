namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>A single earned tier in an achievement's history.</summary>
public sealed record AchievementTierHistoryItem(
    int Tier,
    string RomanTier,
    int TargetValue,
    DateTime EarnedAt,
    string FormattedTarget,
    Models.EarnedAtPrecision Precision = Models.EarnedAtPrecision.Exact);
