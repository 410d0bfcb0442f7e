/*
 * Serves a reader's achievement page looked up by public slug. It finds the profile, decides
 * access (the owner always, others only when the stored settings mark the profile public), then
 * loads achievement progress once. Every total and browser section is derived from that same Items
 * list, so the counts and the sections always agree.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.Achievements;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Pages;

/// <summary>
/// One reader's achievements at user/{slug}/achievements. The owner always sees it; anyone else
/// only while the owner's profile is public.
/// </summary>
[AllowAnonymous]
public class UserAchievementProfileModel : PageModel
{
    private readonly AppDbContext _appContext;
    private readonly ReadingAchievementService _achievementService;
    private readonly UserManager<AppUser> _userManager;

    public UserAchievementProfileModel(
        AppDbContext appContext,
        ReadingAchievementService achievementService,
        UserManager<AppUser> userManager)
    {
        _appContext = appContext;
        _achievementService = achievementService;
        _userManager = userManager;
    }

    public string DisplayName { get; private set; } = string.Empty;
    public bool IsOwner { get; private set; }
    public DateTime? LastEvaluatedAtUtc { get; private set; }
    public IReadOnlyList<AchievementProgressItem> Items { get; private set; } = Array.Empty<AchievementProgressItem>();
    public IReadOnlyList<AchievementSectionView> Sections { get; private set; } = Array.Empty<AchievementSectionView>();
    public IReadOnlyList<RecentUnlock> RecentUnlocks { get; private set; } = Array.Empty<RecentUnlock>();
    public IReadOnlyList<NearMiss> NearMisses { get; private set; } = Array.Empty<NearMiss>();
    public int EarnedTiers { get; private set; }
    public int TotalTiers { get; private set; }
    public int FeatsEarned { get; private set; }

    public async Task<IActionResult> OnGetAsync(string slug, CancellationToken cancellationToken)
    {
        var profile = await _appContext.UserProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicProfileSlug == slug, cancellationToken);
        if (profile == null)
        {
            return NotFound();
        }

        // The signed-in user's id string is compared with the profile's UserId; an anonymous
        // visitor gives null and never matches.
        IsOwner = _userManager.GetUserId(User) == profile.UserId.ToString();
        if (!IsOwner)
        {
            // FirstOrDefaultAsync on a bool gives false when the owner has no settings row, so a
            // missing row counts as private.
            var isPublic = await _appContext.NotificationSettings
                .AsNoTracking()
                .Where(settings => settings.UserId == profile.UserId)
                .Select(settings => settings.IsProfilePublic)
                .FirstOrDefaultAsync(cancellationToken);
            if (!isPublic)
            {
                // A signed-in non-owner gets 403; an anonymous visitor is challenged and sent to
                // sign in, since signing in could make them the owner.
                return User.Identity?.IsAuthenticated == true ? Forbid() : Challenge();
            }
        }

        // Falls back to the slug when no public name is set.
        DisplayName = profile.PublicProfileName ?? slug;
        Items = await _achievementService.GetProgressAsync(profile.UserId, cancellationToken);
        LastEvaluatedAtUtc = await _achievementService.GetLastEvaluatedAtUtcAsync(profile.UserId, cancellationToken);

        // Feats are left out of the tier totals: items at tier 2 of 5 and tier 1 of 3 give
        // EarnedTiers 3 and TotalTiers 8.
        var tiered = Items.Where(item => !item.IsFeatOfStrength).ToList();
        EarnedTiers = tiered.Sum(item => item.CurrentTier);
        TotalTiers = tiered.Sum(item => item.MaxTier);
        FeatsEarned = Items.Count(item => item.IsFeatOfStrength);

        // Sections, recent unlocks and near misses are all built from the same Items list loaded
        // above.
        Sections = AchievementBrowser.BuildSections(Items, UserAchievementSections.All);
        RecentUnlocks = AchievementBrowser.BuildRecentUnlocks(Items);
        NearMisses = AchievementBrowser.BuildNearMisses(Items);
        return Page();
    }
}
