/*
 * Razor page for the changelog that only signed-in users reach: a GET just redirects to the
 * landing page, while the MarkSeen POST handler records through UserChangelogService that the
 * current user has caught up.
 */
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.Changelog;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace KavitaDiscordWeb.Pages;

[Authorize]
public class ChangelogModel : PageModel
{
    private readonly UserManager<AppUser> _userManager;
    private readonly UserChangelogService _userChangelog;

    public ChangelogModel(
        UserManager<AppUser> userManager,
        UserChangelogService userChangelog)
    {
        _userManager = userManager;
        _userChangelog = userChangelog;
    }

    public IActionResult OnGet()
    {
        // Redirect `/Changelog` requests to the landing page.
        return RedirectToPage("/Index");
    }

    /// <summary>
    /// Marks every currently-shipped release as seen for the signed-in user.
    /// </summary>
    public async Task<IActionResult> OnPostMarkSeenAsync()
    {
        var user = await _userManager.GetUserAsync(User);
        // Returns 401 when the signed-in principal does not resolve to a stored user.
        if (user is null) return Unauthorized();

        // Passes the request's abort token along with the user id.
        await _userChangelog.MarkCaughtUpAsync(user.Id, HttpContext.RequestAborted);
        return new JsonResult(new { ok = true });
    }
}
