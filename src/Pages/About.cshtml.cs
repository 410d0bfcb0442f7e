/*
 * Backs the About Razor page, which loads no data on GET.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace KavitaDiscordWeb.Pages;

public class AboutModel : PageModel
{
    public void OnGet()
    {
    }
}
