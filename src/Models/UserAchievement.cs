/*
 * Records an achievement earned by one user. It mirrors ServerAchievement but is tied to a UserId
 * and adds an EarnedAtPrecision value for EarnedAt.
 */
using System;

namespace KavitaDiscordWeb.Models;

public class UserAchievement
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string AchievementKey { get; set; } = string.Empty;
    public string MetricType { get; set; } = string.Empty;
    public int TargetValue { get; set; }
    public int AchievedValue { get; set; }
    public DateTime EarnedAt { get; set; }
    public EarnedAtPrecision EarnedAtPrecision { get; set; }
}
