namespace KavitaDiscordWeb.Services;

/// <summary>
/// Holds the background job intervals, bound from the configuration section named below.
/// </summary>
public class AchievementProcessingOptions
{
    /// <summary>
    /// Name of the configuration section these options are read from.
    /// </summary>
    public const string SectionName = "AchievementProcessing";

    /// <summary>
    /// Interval in minutes for processing individual user achievements.
    /// </summary>
    public int UserUpdateIntervalMinutes { get; set; } = 2;

    /// <summary>
    /// Interval in hours for full system achievement recalculation.
    /// </summary>
    public int FullSweepIntervalHours { get; set; } = 6;

    /// <summary>
    /// Interval in minutes for system-wide achievement updates.
    /// </summary>
    public int ServerUpdateIntervalMinutes { get; set; } = 15;
}
