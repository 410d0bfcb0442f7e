/*
 * Values stored in the identity provider column of Kavita's users.
 */
namespace KavitaDiscordWeb.Services.Auth;

/// <summary>Kavita's AspNetUsers.IdentityProvider column.</summary>
public enum KavitaIdentityProvider
{
    Kavita = 0,
    OpenIdConnect = 1
}
