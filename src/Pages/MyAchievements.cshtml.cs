/*
 * Redirects the signed-in user to their public achievements profile, which is addressed by a slug.
 * Before the redirect it makes sure the profile row exists and has a slug. A missing profile is
 * created, named after the normalised username or after user-{id}. A profile without a slug gets a
 * normalised name and a generated slug. Either change is saved before redirecting.
 */
using System;
using System.Threading.Tasks;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Pages;

[Authorize]
public class MyAchievementsModel : PageModel
{
    private readonly AppDbContext _appContext;
    private readonly PublicProfileService _publicProfileService;
    private readonly UserManager<AppUser> _userManager;
    private readonly ILogger<MyAchievementsModel> _logger;

    public MyAchievementsModel(
        AppDbContext appContext,
        PublicProfileService publicProfileService,
        UserManager<AppUser> userManager,
        ILogger<MyAchievementsModel> logger)
    {
        _appContext = appContext;
        _publicProfileService = publicProfileService;
        _userManager = userManager;
        _logger = logger;
    }

    public async Task<IActionResult> OnGetAsync()
    {
        // A null user here means the account behind the principal could not be loaded. Challenge
        // sends the browser back through sign-in.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            _logger.LogWarning("User not found while routing to personal achievements page");
            return Challenge();
        }

        var userProfile = await _appContext.UserProfiles.FirstOrDefaultAsync(profile => profile.UserId == user.Id);
        if (userProfile == null)
        {
            // Example: if user 42's username normalises to null, the profile is named user-42, and
            // its slug is generated from that name with id 42 passed along.
            var fallbackName = _publicProfileService.NormalizePublicProfileName(user.UserName) ?? $"user-{user.Id}";
            userProfile = new UserProfile
            {
                UserId = user.Id,
                PublicProfileName = fallbackName,
                PublicProfileSlug = await _publicProfileService.GenerateUniqueSlugAsync(fallbackName, user.Id),
                CreatedAt = DateTime.UtcNow
            };

            _appContext.UserProfiles.Add(userProfile);
            // The new profile is saved right away, so the slug used in the redirect below is
            // already stored.
            await _appContext.SaveChangesAsync();
        }
        else if (string.IsNullOrWhiteSpace(userProfile.PublicProfileSlug))
        {
            // Legacy profile that predates the slug — backfill so the redirect has a target.
            var publicName = _publicProfileService.NormalizePublicProfileName(userProfile.PublicProfileName)
                             ?? _publicProfileService.NormalizePublicProfileName(user.UserName)
                             ?? $"user-{user.Id}";

            // The stored name is tried first, then the username, then user-{id}. The normalised
            // result is written back even when the stored name was already usable.
            userProfile.PublicProfileName = publicName;
            userProfile.PublicProfileSlug = await _publicProfileService.GenerateUniqueSlugAsync(publicName, user.Id);
            userProfile.UpdatedAt = DateTime.UtcNow;
            await _appContext.SaveChangesAsync();
        }

        return RedirectToPage("/UserAchievementProfile", new { slug = userProfile.PublicProfileSlug });
    }
}
