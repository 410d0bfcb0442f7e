namespace KavitaDiscordWeb.Models;

/// <summary>
/// Web-side mirror of the bot's AppUser. Carries only the Identity columns plus our
/// app-specific additions (Created / LastActive / AgeRestriction).
///
/// Property names mirror the bot's exactly so AdminUserService reads off the same
/// table - the underlying `AspNetUsers` table column names come from Identity's convention
/// (NormalizedUserName, etc.) which is identical on both sides.
/// </summary>
public class AppUser : Microsoft.AspNetCore.Identity.IdentityUser<int>
{
    /// <summary>When this user was created (DB column is `Created`).</summary>
    public DateTime Created { get; set; }

    /// <summary>When this user was last active (DB column is `LastActive`).</summary>
    public DateTime LastActive { get; set; }

    /// <summary>"None" / "Teen" / "Mature" / etc. - per-user content gate.</summary>
    public string? AgeRestriction { get; set; }
}
