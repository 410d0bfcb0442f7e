namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>One section as the page renders it.</summary>
public sealed record AchievementSectionView(
    AchievementSection Section,
    IReadOnlyList<AchievementGroupView> Groups,
    int EarnedTiers,
    int TotalTiers,
    int CardCount)
{
    /// <summary>Whole-number progress through the section's tiers.</summary>
    public int PercentComplete => TotalTiers == 0
        ? 0
        : (int)Math.Round(EarnedTiers * 100d / TotalTiers, MidpointRounding.AwayFromZero);
}

/// <summary>
/// A group may hold one tier or many — but <b>the renderer never branches on which</b>. If you find yourself
/// adding a "single tier" fast path that skips the tier loop, the abstraction has already failed.
/// </summary>
public sealed record AchievementGroupView(string Name, IReadOnlyList<AchievementProgressItem> Items);
