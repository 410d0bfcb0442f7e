/*
 * Backs the privacy page, whose GET handler does nothing beyond rendering the view.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace KavitaDiscordWeb.Pages;

public class PrivacyModel : PageModel
{
    private readonly ILogger<PrivacyModel> _logger;

    public PrivacyModel(ILogger<PrivacyModel> logger)
    {
        _logger = logger;
    }

    public void OnGet()
    {
    }
}
