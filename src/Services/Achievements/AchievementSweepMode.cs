namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>Whether a sweep re-evaluates every reader or only those whose reading changed.</summary>
public enum AchievementSweepMode
{
    Incremental,
    Full
}
