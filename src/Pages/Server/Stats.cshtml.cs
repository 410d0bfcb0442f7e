using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace KavitaDiscordWeb.Pages.Server;

/// <summary>
/// Compatibility route for statistics after merging it into the About page.
/// </summary>
[Authorize]
public class StatsModel : PageModel
{
    /// <summary>
    /// Redirects the old statistics route to the tabbed About page.
    /// </summary>
    public IActionResult OnGet()
    {
        // The permanent redirect (301) lets browsers and bookmarks update to the About page. The
        // class still requires sign-in, so the redirect is only given to signed-in users.
        return RedirectToPagePermanent("/Server/About");
    }
}
