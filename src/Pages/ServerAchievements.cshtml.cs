/*
 * Loads server-wide achievement progress once per GET and derives tier totals, a count of feat
 * entries, and three browser views (sections, recent unlocks, near misses) from that one list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.Achievements;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Pages;

[Authorize]
public class ServerAchievementsModel : PageModel
{
    private readonly KavitaDbContext _kavitaContext;
    private readonly ServerAchievementService _serverAchievementService;
    private readonly ILogger<ServerAchievementsModel> _logger;

    public ServerAchievementsModel(
        KavitaDbContext kavitaContext,
        ServerAchievementService serverAchievementService,
        ILogger<ServerAchievementsModel> logger)
    {
        _kavitaContext = kavitaContext;
        _serverAchievementService = serverAchievementService;
        _logger = logger;
    }

    /// <summary>
    /// Every list starts as an empty array so the page can enumerate it without null checks.
    /// </summary>
    public IReadOnlyList<AchievementProgressItem> ServerAchievements { get; private set; } = System.Array.Empty<AchievementProgressItem>();
    public IReadOnlyList<AchievementSectionView> Sections { get; private set; } = System.Array.Empty<AchievementSectionView>();
    public IReadOnlyList<RecentUnlock> RecentUnlocks { get; private set; } = System.Array.Empty<RecentUnlock>();
    public IReadOnlyList<NearMiss> NearMisses { get; private set; } = System.Array.Empty<NearMiss>();
    public int EarnedCount { get; private set; }
    public int TotalCount { get; private set; }
    public int FeatsEarned { get; private set; }

    public async Task OnGetAsync()
    {
        ServerAchievements = await _serverAchievementService.GetProgressAsync();
        // Feats of strength are kept out of the tier totals and only counted separately. For
        // example, two regular achievements with MaxTier 3 and 5 and CurrentTier 1 and 5 give
        // TotalCount 8 and EarnedCount 6.
        var mainAchievements = ServerAchievements.Where(a => !a.IsFeatOfStrength).ToList();
        TotalCount = mainAchievements.Sum(a => a.MaxTier);
        EarnedCount = mainAchievements.Sum(a => a.CurrentTier);
        // This counts every feat entry the service returned, whatever its CurrentTier.
        FeatsEarned = ServerAchievements.Count(a => a.IsFeatOfStrength);

        // The browser views are built from the full list, feats included, with at most six recent
        // unlocks and four near misses.
        Sections = AchievementBrowser.BuildSections(ServerAchievements, ServerAchievementSections.All);
        RecentUnlocks = AchievementBrowser.BuildRecentUnlocks(ServerAchievements, 6);
        NearMisses = AchievementBrowser.BuildNearMisses(ServerAchievements, 4);
    }
}
