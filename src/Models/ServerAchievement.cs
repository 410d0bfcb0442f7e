/*
 * Records one server-wide achievement: the metric it tracks, the target value, the value reached,
 * and when it was earned.
 */
using System;

namespace KavitaDiscordWeb.Models;

public class ServerAchievement
{
    public int Id { get; set; }
    public string AchievementKey { get; set; } = string.Empty;
    public string MetricType { get; set; } = string.Empty;
    public int TargetValue { get; set; }
    public int AchievedValue { get; set; }
    public DateTime EarnedAt { get; set; }
}
