using Microsoft.AspNetCore.Identity;

namespace KavitaDiscordWeb.Models;

/// <summary>
/// Web-side mirror of the bot's AppUserRole. Declares its own User / Role navigations
/// as nullable.
/// </summary>
public class AppUserRole : IdentityUserRole<int>
{
    /// <summary>Reverse nav to AppUser.</summary>
    public AppUser? User { get; set; }

    /// <summary>Reverse nav to AppRole.</summary>
    public AppRole? Role { get; set; }
}
