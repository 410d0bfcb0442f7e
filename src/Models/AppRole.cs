namespace KavitaDiscordWeb.Models;

/// <summary>
/// Web-side mirror of the bot's AppRole.
/// </summary>
public class AppRole : Microsoft.AspNetCore.Identity.IdentityRole<int>
{
}
