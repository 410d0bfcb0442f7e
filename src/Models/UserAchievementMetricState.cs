/*
 * Per-user version of ServerAchievementMetricState, adding nullable times for the last source
 * activity and for when the value was backfilled.
 */
using System;

namespace KavitaDiscordWeb.Models;

public class UserAchievementMetricState
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string MetricType { get; set; } = string.Empty;
    public int CurrentValue { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? LastSourceActivityAt { get; set; }
    public DateTime? BackfilledAt { get; set; }
}
