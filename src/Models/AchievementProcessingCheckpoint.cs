/*
 * Entity row holding the last incremental and full sweep times, both nullable, plus a non-nullable
 * UpdatedAt.
 */
namespace KavitaDiscordWeb.Models
{
    public class AchievementProcessingCheckpoint
    {
        public int Id { get; set; }
        public DateTime? LastIncrementalSweepUtc { get; set; }
        public DateTime? LastFullSweepUtc { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
