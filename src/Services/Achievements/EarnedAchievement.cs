namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// An achievement earned by a user, identified by its key, with the time it was earned
/// and how precise that time is.
/// </summary>
public sealed record EarnedAchievement(string AchievementKey, DateTime EarnedAt,
    Models.EarnedAtPrecision Precision = Models.EarnedAtPrecision.Exact);
