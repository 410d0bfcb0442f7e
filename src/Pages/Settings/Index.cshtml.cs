/*
 * Loads and saves a signed-in user's settings page. GET reads the public-profile flag from the
 * notification settings row, the profile name, time zone and slug from the user profile row, and
 * the linked Discord id from the link service. POST checks the time zone and profile name, passes
 * the Discord id to the link service, upserts both rows, and commits them with one save. A failed
 * check sets a TempData status and re-renders the page. Success redirects back to GET, so the page
 * shows the stored values.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Pages.Settings;

/// <summary>
/// Handlers still check for a null user, because the signed-in principal may not match any account.
/// </summary>
[Authorize]
public class IndexModel : PageModel
{
    private readonly AppDbContext _appContext;
    private readonly DiscordUserLinkService _discordUserLinkService;
    private readonly PublicProfileService _publicProfileService;
    private readonly UserManager<AppUser> _userManager;
    private readonly ILogger<IndexModel> _logger;

    [BindProperty]
    public bool IsProfilePublic { get; set; }

    [BindProperty]
    public string? PublicProfileName { get; set; }

    [BindProperty]
    public string? DiscordUserId { get; set; }

    [BindProperty]
    public string? TimeZoneId { get; set; }

    /// <summary>
    /// Not bound from the form; it is set on GET when a slug exists, or after a failed save.
    /// </summary>
    public string? ProfileShareUrl { get; set; }

    /// Every zone id the time-zone picker offers.
    public IReadOnlyList<string> AvailableTimeZoneIds { get; } = UserTimeZone.AllZoneIds;

    /// A zone id formatted for display.
    public string DescribeZone(string zoneId) => UserTimeZone.DescribeZone(zoneId);

    /// <summary>
    /// TempData keeps the message across the redirect after a successful POST, so the following GET
    /// can show it.
    /// </summary>
    [TempData]
    public string? StatusMessage { get; set; }

    [TempData]
    public bool IsError { get; set; }

    public IndexModel(
        AppDbContext appContext,
        DiscordUserLinkService discordUserLinkService,
        PublicProfileService publicProfileService,
        UserManager<AppUser> userManager,
        ILogger<IndexModel> logger)
    {
        _appContext = appContext;
        _discordUserLinkService = discordUserLinkService;
        _publicProfileService = publicProfileService;
        _userManager = userManager;
        _logger = logger;
    }

    public async Task OnGetAsync()
    {
        var user = await _userManager.GetUserAsync(User);
        // With no account, the page renders with empty fields and no status message.
        if (user == null)
        {
            _logger.LogWarning("User not found");
            return;
        }

        var settings = await _appContext.NotificationSettings
            .FirstOrDefaultAsync(s => s.UserId == user.Id);

        if (settings != null)
        {
            IsProfilePublic = settings.IsProfilePublic;
        }

        var userProfile = await _appContext.UserProfiles
            .FirstOrDefaultAsync(p => p.UserId == user.Id);
        // Falls back to the account user name when there is no profile row or no stored name.
        PublicProfileName = userProfile?.PublicProfileName ?? user.UserName;
        TimeZoneId = userProfile?.TimeZoneId;

        DiscordUserId = await _discordUserLinkService.GetDiscordUserIdAsync(user.Id);

        if (!string.IsNullOrWhiteSpace(userProfile?.PublicProfileSlug))
        {
            ProfileShareUrl = BuildProfileShareUrl(userProfile.PublicProfileSlug);
        }
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            StatusMessage = "User not found";
            IsError = true;
            return Page();
        }

        // Blank input means "no zone" and is stored as null; otherwise trimmed, e.g. "
        // Europe/Paris " becomes "Europe/Paris", which must then be in the UserTimeZone list.
        var normalizedTimeZoneId = string.IsNullOrWhiteSpace(TimeZoneId) ? null : TimeZoneId.Trim();
        if (normalizedTimeZoneId != null && !UserTimeZone.IsKnown(normalizedTimeZoneId))
        {
            StatusMessage = "That time zone isn't recognized. Please pick one from the list.";
            IsError = true;
            return Page();
        }

        var normalizedPublicProfileName = _publicProfileService.NormalizePublicProfileName(PublicProfileName);
        // A name is required only when the profile is being made public; a private profile may
        // have an empty name.
        if (IsProfilePublic && string.IsNullOrWhiteSpace(normalizedPublicProfileName))
        {
            StatusMessage = "Enter the public profile name you want to use before enabling your public profile.";
            IsError = true;
            return Page();
        }

        // Time-zone and name checks return before this call, so those failures change no rows.
        var linkResult = await _discordUserLinkService.SetDiscordUserIdAsync(user.Id, DiscordUserId);
        if (!linkResult.Succeeded)
        {
            StatusMessage = linkResult.Error;
            IsError = true;
            return Page();
        }
        // Replaced with the service's normalized form, so any re-render shows the id as the
        // service accepted it.
        DiscordUserId = linkResult.NormalizedId;

        var settings = await _appContext.NotificationSettings
            .FirstOrDefaultAsync(s => s.UserId == user.Id);

        // New rows get only CreatedAt; existing rows get UpdatedAt.
        if (settings == null)
        {
            settings = new NotificationSettings
            {
                UserId = user.Id,
                IsProfilePublic = IsProfilePublic,
                CreatedAt = DateTime.UtcNow
            };
            _appContext.NotificationSettings.Add(settings);
        }
        else
        {
            settings.IsProfilePublic = IsProfilePublic;
            settings.UpdatedAt = DateTime.UtcNow;
        }

        var userProfile = await _appContext.UserProfiles
            .FirstOrDefaultAsync(p => p.UserId == user.Id);
        if (userProfile == null)
        {
            userProfile = new UserProfile
            {
                UserId = user.Id,
                CreatedAt = DateTime.UtcNow
            };
            _appContext.UserProfiles.Add(userProfile);
        }

        // Each field bumps UpdatedAt only when its value actually changes, so saving unchanged
        // settings leaves timestamps alone.
        if (userProfile.PublicProfileName != normalizedPublicProfileName)
        {
            userProfile.PublicProfileName = normalizedPublicProfileName;
            userProfile.UpdatedAt = DateTime.UtcNow;
        }

        if (userProfile.TimeZoneId != normalizedTimeZoneId)
        {
            userProfile.TimeZoneId = normalizedTimeZoneId;
            userProfile.UpdatedAt = DateTime.UtcNow;
        }

        if (IsProfilePublic)
        {
            // A slug is generated from the normalized name and user id on every public save; the
            // stored one is replaced only if they differ by ordinal comparison.
            var profileSlug = await _publicProfileService.GenerateUniqueSlugAsync(normalizedPublicProfileName, user.Id);
            if (!string.Equals(userProfile.PublicProfileSlug, profileSlug, StringComparison.Ordinal))
            {
                userProfile.PublicProfileSlug = profileSlug;
                userProfile.UpdatedAt = DateTime.UtcNow;
            }
        }

        // Going private clears the slug, so GET no longer builds a share URL.
        if (!IsProfilePublic && !string.IsNullOrWhiteSpace(userProfile.PublicProfileSlug))
        {
            userProfile.PublicProfileSlug = null;
            userProfile.UpdatedAt = DateTime.UtcNow;
        }

        try
        {
            // Both rows and all field changes are committed together by this single call.
            await _appContext.SaveChangesAsync();
            StatusMessage = "Profile settings saved.";
            IsError = false;
            _logger.LogInformation("Profile settings updated for user {UserId}", user.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving profile settings for user {UserId}", user.Id);
            StatusMessage = "An error occurred while saving settings. Please try again.";
            IsError = true;
            // Built from the in-memory slug, which may hold an edit that failed to save.
            ProfileShareUrl = BuildProfileShareUrl(userProfile.PublicProfileSlug);
            return Page();
        }

        // Post-redirect-get: a refresh reloads the page instead of resubmitting the form.
        return RedirectToPage();
    }

    private string? BuildProfileShareUrl(string? publicProfileSlug)
    {
        if (string.IsNullOrWhiteSpace(publicProfileSlug))
        {
            return null;
        }

        var request = HttpContext.Request;
        var origin = $"{request.Scheme}://{request.Host}";
        // The origin comes from the current request, e.g. scheme "https" and slug "abc" give the
        // origin followed by "/user/abc/achievements".
        return $"{origin}/user/{publicProfileSlug}/achievements";
    }
}
