/*
 * Holds one user's backfill flag and optional timestamps; each timestamp stays null until set,
 * while IsBackfilled starts false.
 */
namespace KavitaDiscordWeb.Models;

public class UserAchievementBackfillState
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public bool IsBackfilled { get; set; }
    public DateTime? BackfilledAt { get; set; }
    public DateTime? LastAttemptedAt { get; set; }
    public DateTime? LastSourceActivityAt { get; set; }
}
