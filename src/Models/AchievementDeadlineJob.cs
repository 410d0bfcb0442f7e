/*
 * Plain data shape for one deadline tied to a user and a metric type, holding its due time,
 * status, optional evaluation window, and creation and update times.
 */
namespace KavitaDiscordWeb.Models;

public class AchievementDeadlineJob
{
    public int Id { get; set; }
    public int UserId { get; set; }

    public string MetricType { get; set; } = string.Empty;

    public string CorrelationKey { get; set; } = string.Empty;

    public DateTime DueUtc { get; set; }
    public DeadlineJobStatus Status { get; set; }
    public DateTime? EvaluationPeriodStartUtc { get; set; }
    public DateTime? EvaluationPeriodEndUtc { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
