/*
 * Holds the current value of one server-wide achievement metric and when that value was last
 * updated.
 */
using System;

namespace KavitaDiscordWeb.Models;

public class ServerAchievementMetricState
{
    public int Id { get; set; }
    public string MetricType { get; set; } = string.Empty;
    public int CurrentValue { get; set; }
    public DateTime UpdatedAt { get; set; }
}
