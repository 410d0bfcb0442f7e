namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// A single card's worth of progress information for the achievements page:
/// where the user currently is on one achievement, plus which tiers they've
/// already earned.
/// </summary>
public sealed record AchievementProgressItem(
    string CategoryKey,
    AchievementSection Section,
    string GroupName,
    string DisplayName,
    string Title,
    string Description,
    string MetricType,
    string Emoji,
    int CurrentTier,
    int MaxTier,
    int CurrentValue,
    int? NextTierTarget,
    bool IsEarned,
    DateTime? LastEarnedAt,
    Models.EarnedAtPrecision LastEarnedPrecision,
    IReadOnlyList<AchievementTierHistoryItem> EarnedTierHistory,
    string FormattedCurrent,
    string? FormattedNextMilestone,
    string FormattedProgress,
    bool IsHidden = false,
    bool IsRepeatableMonthly = false,
    int EarnedCount = 0,
    bool IsFeatOfStrength = false,
    bool IsConcealed = false);
