using Microsoft.AspNetCore.Authorization;

namespace KavitaDiscordWeb.Auth;

/// <summary>
/// Requires the "AdminOnly" policy: the signed-in user holds Kavita's admin role (role id 1).
/// </summary>
public sealed class AdminOnlyAttribute : AuthorizeAttribute
{
    public const string PolicyName = "AdminOnly";

    public AdminOnlyAttribute() : base(PolicyName)
    {
    }
}
