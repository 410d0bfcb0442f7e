using KavitaDiscordWeb.Services.Achievements;

namespace KavitaDiscordWeb.Pages.Shared;

/// <summary>
/// Template model for the shared achievement-browser partial. The caller decides which hero
/// collections to fill; an empty list simply leaves that block out.
/// </summary>
/// <param name="Sections">Section cards to lay out.</param>
/// <param name="RecentUnlocks">Rail of just-earned achievements.</param>
/// <param name="NearMisses">Rail of "almost there" goals.</param>
/// <param name="EarnedTiers">Earned tier count across everything shown (hero progress bar).</param>
/// <param name="TotalTiers">Total tier count across everything shown (hero progress bar).</param>
/// <param name="SummaryBlurb">
/// Prebuilt sentence shown under the progress bar, so the host owns the wording.
/// </param>
public sealed record AchievementBrowserViewModel(
    IReadOnlyList<AchievementSectionView> Sections,
    IReadOnlyList<RecentUnlock> RecentUnlocks,
    IReadOnlyList<NearMiss> NearMisses,
    int EarnedTiers,
    int TotalTiers,
    string SummaryBlurb)
{
    /// <summary>Rounded completion percentage, for the bar's width + weight cascade.</summary>
    public int PercentComplete => TotalTiers == 0
        ? 0
        : (int)Math.Round(EarnedTiers * 100.0 / TotalTiers, MidpointRounding.AwayFromZero);
}
