using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace KavitaDiscordWeb.Services.Auth;

/// <summary>
/// Tells the options monitor to rebuild the OpenID Connect options when the stored OIDC settings change.
/// </summary>
public sealed class OidcOptionsChangeTokenSource : IOptionsChangeTokenSource<OpenIdConnectOptions>
{
    private readonly OidcSettingsService _settingsService;

    public OidcOptionsChangeTokenSource(OidcSettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>
    /// Must equal the scheme name that the configurator accepts, or rebuilds would target a
    /// different named options instance.
    /// </summary>
    public string Name => "oidc";

    /// <summary>
    /// A fresh token is fetched on every call, so a token that has fired is replaced rather than
    /// reused.
    /// </summary>
    public IChangeToken GetChangeToken() => _settingsService.GetChangeToken();
}
