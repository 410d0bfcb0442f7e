/*
 * Redirects the old Discord settings page to the Notifications settings page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace KavitaDiscordWeb.Pages.Settings;

[Authorize]
public class DiscordModel : PageModel
{
    public IActionResult OnGet() => RedirectToPage("/Settings/Notifications");
}
