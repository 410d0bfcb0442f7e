/*
 * Entity row recording when counting began for one metric type within a scope, stored as a UTC
 * start time.
 */
namespace KavitaDiscordWeb.Models
{
    public class AchievementMetricEpoch
    {
        // Scope values. Mirrors MetricConstants.Scope* in the core project.
        public const string UserScope = "user";
        public const string ServerScope = "server";

        public int Id { get; set; }
        /// <summary>
        /// Defaults to empty, which matches neither scope constant.
        /// </summary>
        public string Scope { get; set; } = string.Empty;
        public string MetricType { get; set; } = string.Empty;
        public DateTime StartedAtUtc { get; set; }
    }
}
