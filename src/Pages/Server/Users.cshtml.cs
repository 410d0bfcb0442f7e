/*
 * Runs the admin Users page. It lists the Kavita users and lets an admin toggle each user's login
 * access to this app or link a Discord user id. Users come from the Kavita database, while
 * login-access rows and Discord links are stored locally and joined in memory by user id. A user
 * with no access row counts as enabled. Every handler repeats the same gate: an unauthenticated
 * caller is sent to /Login and a non-admin to /Index. POST handlers set TempData messages and
 * redirect back to this page, so the message survives into the next GET.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace KavitaDiscordWeb.Pages.Server;

/// <summary>
/// Page model for the admin-only Users page.
/// </summary>
[Authorize]
public class UsersModel : PageModel
{
    /// <summary>
    /// _appContext holds the local login-access rows, and _kavitaContext is the read-only source of
    /// the user records themselves.
    /// </summary>
    private readonly AppDbContext _appContext;
    private readonly KavitaDbContext _kavitaContext;
    private readonly KavitaAdminService _kavitaAdminService;
    private readonly UserLoginAccessService _userLoginAccessService;
    private readonly DiscordUserLinkService _discordUserLinkService;
    private readonly UserManager<AppUser> _userManager;
    private readonly ILogger<UsersModel> _logger;

    /// <summary>
    /// Flash message shown after a user-access administration action.
    /// </summary>
    [TempData]
    public string StatusMessage { get; set; }

    /// <summary>
    /// Whether the current flash message represents an error.
    /// </summary>
    [TempData]
    public bool IsError { get; set; }

    /// <summary>
    /// Registered Discord UI users and their local login-access state.
    /// </summary>
    public List<UserListItem> Users { get; set; } = new();

    /// <summary>
    /// Creates the Users page model.
    /// </summary>
    public UsersModel(
        AppDbContext appContext,
        KavitaDbContext kavitaContext,
        KavitaAdminService kavitaAdminService,
        UserLoginAccessService userLoginAccessService,
        DiscordUserLinkService discordUserLinkService,
        UserManager<AppUser> userManager,
        ILogger<UsersModel> logger)
    {
        _appContext = appContext;
        _kavitaContext = kavitaContext;
        _kavitaAdminService = kavitaAdminService;
        _userLoginAccessService = userLoginAccessService;
        _discordUserLinkService = discordUserLinkService;
        _userManager = userManager;
        _logger = logger;
    }

    /// <summary>
    /// Handles GET requests and loads registered users.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
    {
        var currentUser = await _userManager.GetUserAsync(User);
        if (currentUser == null)
        {
            return RedirectToPage("/Login");
        }

        var isAdmin = await _kavitaAdminService.IsAdminUserAsync(currentUser.Id);
        if (!isAdmin)
        {
            return RedirectToPage("/Index");
        }

        try
        {
            // No-tracking read of all Kavita users, with the most recently active user first.
            var users = await _kavitaContext.Users
                .AsNoTracking()
                .OrderByDescending(u => u.LastActive)
                .ToListAsync();

            var userIds = users.Select(user => user.Id).ToList();
            // Loads only the access rows for the listed users, keyed by user id. Two rows with the
            // same UserId would make ToDictionaryAsync throw, and the catch below would then show
            // an empty list.
            var loginAccessByUserId = await _appContext.UserLoginAccesses
                .AsNoTracking()
                .Where(access => userIds.Contains(access.UserId))
                .ToDictionaryAsync(access => access.UserId, access => access.IsLoginEnabled);
            // Converted to a HashSet so the Contains check for each row is a constant-time lookup.
            var adminUserIds = (await _kavitaAdminService.GetAdminUserIdsAsync()).ToHashSet();
            var discordUserIdsByUserId = await _discordUserLinkService.GetDiscordUserIdsAsync(userIds);

            // Missing entries fall back to defaults. A user with no Discord link gets a null
            // DiscordUserId, and a user with no access row gets IsLoginEnabled true.
            Users = users
                .Select(user => new UserListItem
                {
                    DiscordUserId = discordUserIdsByUserId.GetValueOrDefault(user.Id),
                    Id = user.Id,
                    UserName = user.UserName,
                    Email = user.Email,
                    Created = user.Created,
                    LastActive = user.LastActive,
                    IsLoginEnabled = loginAccessByUserId.GetValueOrDefault(user.Id, true),
                    IsAdmin = adminUserIds.Contains(user.Id),
                    IsCurrentUser = user.Id == currentUser.Id
                })
                .ToList();
        }
        catch (Exception ex)
        {
            // Any load failure is logged as a warning and renders an empty table instead of an
            // error page.
            _logger.LogWarning(ex, "Could not load users from database");
            Users = [];
        }

        return Page();
    }

    /// <summary>
    /// Enables or disables a user's ability to access the UI site.
    /// </summary>
    public async Task<IActionResult> OnPostToggleLoginAsync(int userId, bool isEnabled)
    {
        var currentUser = await _userManager.GetUserAsync(User);
        if (currentUser == null)
        {
            return RedirectToPage("/Login");
        }

        var isAdmin = await _kavitaAdminService.IsAdminUserAsync(currentUser.Id);
        if (!isAdmin)
        {
            return RedirectToPage("/Index");
        }

        // The target must exist in the Kavita database, otherwise the toggle stops with a "not
        // found" message.
        var targetUser = await _kavitaContext.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(user => user.Id == userId);

        if (targetUser == null)
        {
            StatusMessage = "User not found.";
            IsError = true;
            return RedirectToPage();
        }

        // An admin may re-enable but never disable their own account, which guards against locking
        // themselves out.
        if (!isEnabled && userId == currentUser.Id)
        {
            StatusMessage = "You cannot disable your own access to the app.";
            IsError = true;
            return RedirectToPage();
        }

        // The last-admin check applies only when disabling an admin. Example: admins {1,2,3} with
        // a disabled row only for 3 give a count of 2, so disabling 1 is allowed. After that the
        // count is 1, so disabling 2 is refused. The count includes the target itself when it is
        // enabled.
        if (!isEnabled && await _kavitaAdminService.IsAdminUserAsync(userId))
        {
            var adminUserIds = await _kavitaAdminService.GetAdminUserIdsAsync();
            var enabledAdminCount = await GetEnabledAdminCountAsync(adminUserIds);
            if (enabledAdminCount <= 1)
            {
                StatusMessage = "You cannot disable the last admin account that can still sign in to this app.";
                IsError = true;
                return RedirectToPage();
            }
        }

        try
        {
            // The current admin's id is passed along with the new flag as the actor of the change.
            await _userLoginAccessService.SetLoginEnabledAsync(userId, isEnabled, currentUser.Id);
            StatusMessage = isEnabled
                ? $"Enabled app login for {targetUser.UserName}."
                : $"Disabled app login for {targetUser.UserName}.";
            IsError = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not update login access for user {UserId}", userId);
            StatusMessage = "An error occurred while updating login access. Please try again.";
            IsError = true;
        }

        // Redirecting instead of rendering runs OnGetAsync again, so the list shows the updated
        // flag and TempData shows the message.
        return RedirectToPage();
    }

    /// <summary>
    /// Saves the local Discord user ID used for optional ping recommendations.
    /// </summary>
    public async Task<IActionResult> OnPostSetDiscordUserIdAsync(int userId, string discordUserId)
    {
        var currentUser = await _userManager.GetUserAsync(User);
        if (currentUser == null)
        {
            return RedirectToPage("/Login");
        }

        var isAdmin = await _kavitaAdminService.IsAdminUserAsync(currentUser.Id);
        if (!isAdmin)
        {
            return RedirectToPage("/Index");
        }

        var targetUser = await _kavitaContext.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(user => user.Id == userId);

        if (targetUser == null)
        {
            StatusMessage = "User not found.";
            IsError = true;
            return RedirectToPage();
        }

        try
        {
            // The link service checks and normalizes the supplied id. A result with Succeeded
            // false carries an Error that is shown next to the username.
            var result = await _discordUserLinkService.SetDiscordUserIdAsync(userId, discordUserId);
            if (!result.Succeeded)
            {
                StatusMessage = $"{targetUser.UserName}: {result.Error}";
                IsError = true;
                return RedirectToPage();
            }

            // A null NormalizedId on success means the link was cleared rather than set.
            StatusMessage = result.NormalizedId == null
                ? $"Cleared the Discord ID for {targetUser.UserName}."
                : $"Linked {targetUser.UserName} to Discord ID {result.NormalizedId}.";
            IsError = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not update Discord ID for user {UserId}", userId);
            StatusMessage = "An error occurred while saving the Discord ID. Please try again.";
            IsError = true;
        }

        return RedirectToPage();
    }

    /// <summary>
    /// Counts admins who can still sign in. The service returns the admin total minus admins with
    /// an explicit disabled row, because a missing row counts as enabled.
    /// </summary>
    private async Task<int> GetEnabledAdminCountAsync(IReadOnlyCollection<int> adminUserIds)
    {
        // An empty admin set returns 0 without a query, which the caller treats like the
        // last-admin case.
        if (adminUserIds.Count == 0)
        {
            return 0;
        }

        var disabledAdminCount = await _appContext.UserLoginAccesses
            .AsNoTracking()
            .CountAsync(access => adminUserIds.Contains(access.UserId) && !access.IsLoginEnabled);

        // Example: 3 admins with 1 disabled row returns 2.
        return adminUserIds.Count - disabledAdminCount;
    }

    /// <summary>
    /// View model for a registered Kavita user.
    /// </summary>
    public sealed class UserListItem
    {
        /// <summary>
        /// Kavita user ID.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Kavita username.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Kavita email address.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// User creation time.
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// Last time the user was active.
        /// </summary>
        public DateTime LastActive { get; set; }

        /// <summary>
        /// Local flag controlling access to this UI site.
        /// </summary>
        public bool IsLoginEnabled { get; set; }

        /// <summary>
        /// Locally stored Discord user ID used for ping recommendations.
        /// </summary>
        public string DiscordUserId { get; set; }

        /// <summary>
        /// Whether the user has admin access.
        /// </summary>
        public bool IsAdmin { get; set; }

        /// <summary>
        /// Whether this row is the currently signed-in user.
        /// </summary>
        public bool IsCurrentUser { get; set; }
    }
}
