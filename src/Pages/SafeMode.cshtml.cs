/*
 * Receives the form post that turns safe mode on or off for the signed-in user, then sends the
 * browser back. OnPostAsync reads the current preference from SafeModeService and writes a copy
 * with only Enabled changed. It then redirects to returnUrl when that is a local URL, and
 * otherwise to the index page. A GET redirects to the content settings page.
 */
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace KavitaDiscordWeb.Pages
{
    [Authorize]
    public class SafeModeModel : PageModel
    {
        private readonly SafeModeService _safeModeService;
        private readonly UserManager<AppUser> _userManager;
        private readonly ILogger<SafeModeModel> _logger;

        public SafeModeModel(SafeModeService safeModeService, UserManager<AppUser> userManager, ILogger<SafeModeModel> logger)
        {
            _safeModeService = safeModeService;
            _userManager = userManager;
            _logger = logger;
        }

        public IActionResult OnGet()
        {
            return RedirectToPage("/Settings/Content");
        }

        public async Task<IActionResult> OnPostAsync(bool enabled, string? returnUrl)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user is null)
            {
                _logger.LogWarning("User not found while toggling Safe Mode.");
                return RedirectToPage("/Index");
            }

            var preference = await _safeModeService.GetPreferenceAsync(user.Id, HttpContext.RequestAborted);
            // The with expression copies every other preference field unchanged, so toggling keeps
            // the rest of the user's safe-mode settings.
            await _safeModeService.SetPreferenceAsync(
                user.Id,
                preference with { Enabled = enabled },
                HttpContext.RequestAborted);

            // Url.IsLocalUrl rejects null, empty and absolute URLs, so only same-site paths are
            // followed.
            if (!Url.IsLocalUrl(returnUrl))
            {
                return RedirectToPage("/Index");
            }

            return Redirect(returnUrl!);
        }
    }
}
