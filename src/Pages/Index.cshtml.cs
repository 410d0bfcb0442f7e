/*
 * Builds the signed-in home page from the current user. It first resolves the user, then asks the
 * admin service once whether they are an admin, and reuses that flag twice: to decide whether the
 * setup wizard may auto-show, and to pick the changelog audience for pending releases. Each
 * service call runs in turn on the request's abort token, and each result lands in a read-only
 * property the view reads.
 */
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.Changelog;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace KavitaDiscordWeb.Pages;

/// <summary>
/// The signed-in home: the walkthrough cards and changelog releases the user hasn't dismissed yet, and
/// for admins whether the app's links are set.
/// </summary>
[Authorize]
public class IndexModel : PageModel
{
    private readonly UserManager<AppUser> _userManager;
    private readonly UserOnboardingService _onboardingService;
    private readonly UserChangelogService _userChangelog;
    private readonly KavitaAdminService _kavitaAdminService;
    private readonly SetupWizardService _setupWizardService;

    public IndexModel(
        UserManager<AppUser> userManager,
        UserOnboardingService onboardingService,
        UserChangelogService userChangelog,
        KavitaAdminService kavitaAdminService,
        SetupWizardService setupWizardService)
    {
        _userManager = userManager;
        _onboardingService = onboardingService;
        _userChangelog = userChangelog;
        _kavitaAdminService = kavitaAdminService;
        _setupWizardService = setupWizardService;
    }

    public string? UserName { get; private set; }
    public bool IsAdmin { get; private set; }
    public bool IsAppReady { get; private set; }
    public bool ShowSetupWizard { get; private set; }
    public IReadOnlyList<string> PendingWalkthroughKeys { get; private set; } = [];
    public IReadOnlyList<ChangelogReleaseView> PendingReleases { get; private set; } = [];

    public async Task<IActionResult> OnGetAsync()
    {
        var user = await _userManager.GetUserAsync(User);
        // A cookie whose user no longer resolves gets a challenge, which the cookie setup in
        // Program sends to /Login, instead of an error page.
        if (user is null)
        {
            return Challenge();
        }

        // One token is used for every call, so an aborted request cancels the remaining queries.
        var cancellationToken = HttpContext.RequestAborted;
        UserName = user.UserName;
        IsAdmin = await _kavitaAdminService.IsAdminUserAsync(user.Id, cancellationToken);
        IsAppReady = await _setupWizardService.IsAppReadyAsync(cancellationToken);
        // The && short-circuits, so ShouldAutoShowAsync is queried only for admins and non-admins
        // always get false.
        ShowSetupWizard = IsAdmin && await _setupWizardService.ShouldAutoShowAsync(cancellationToken);
        PendingWalkthroughKeys = await _onboardingService.GetPendingKeysAsync(user.Id, cancellationToken);

        // The audience used to fetch releases is also handed to each view object, so every view
        // knows which audience it was built for.
        var audience = IsAdmin ? ChangelogAudience.AdminsOnly : ChangelogAudience.Everyone;
        // ToList materializes the releases once, so the view can enumerate them repeatedly without
        // re-running the projection.
        PendingReleases = (await _userChangelog.GetPendingAsync(user.Id, audience, cancellationToken))
            .Select(release => new ChangelogReleaseView(release, audience))
            .ToList();
        return Page();
    }
}
