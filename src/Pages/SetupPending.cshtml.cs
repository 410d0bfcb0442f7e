/*
 * Decides whether a signed-in user sees the setup-pending page or is sent to the index.
 */
using System.Threading.Tasks;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace KavitaDiscordWeb.Pages;

[Authorize]
public class SetupPendingModel : PageModel
{
    private readonly KavitaAdminService _kavitaAdminService;
    private readonly SetupWizardService _setupWizardService;
    private readonly UserManager<AppUser> _userManager;

    public SetupPendingModel(
        KavitaAdminService kavitaAdminService,
        SetupWizardService setupWizardService,
        UserManager<AppUser> userManager)
    {
        _kavitaAdminService = kavitaAdminService;
        _setupWizardService = setupWizardService;
        _userManager = userManager;
    }

    public async Task<IActionResult> OnGetAsync()
    {
        // Once the app reports ready, every user goes to the index.
        if (await _setupWizardService.IsAppReadyAsync(HttpContext.RequestAborted))
        {
            return RedirectToPage("/Index");
        }

        // Admins are redirected too; the page is shown only while setup is unfinished, to a
        // non-admin or when GetUserAsync finds no user record for the principal.
        var user = await _userManager.GetUserAsync(User);
        if (user is not null && await _kavitaAdminService.IsAdminUserAsync(user.Id))
        {
            return RedirectToPage("/Index");
        }

        return Page();
    }
}
