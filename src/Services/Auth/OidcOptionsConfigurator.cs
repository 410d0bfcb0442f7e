using System.Net.Http;
using KavitaDiscordWeb.Data;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace KavitaDiscordWeb.Services.Auth;

/// <summary>
/// Applies the current <see cref="OidcSettings"/> to the OpenID Connect handler whenever its options are built.
///
/// <para>Doing this in a configurator rather than at registration lets the settings service be taken as a
/// constructor dependency, so settings changed at runtime reach the handler.</para>
/// </summary>
public sealed class OidcOptionsConfigurator : IConfigureNamedOptions<OpenIdConnectOptions>
{
    /// <summary>
    /// Placeholder client id used while single sign-on is not configured, so the handler's options
    /// still validate.
    /// </summary>
    private const string UnconfiguredClientId = "marginalia-sso-not-configured";

    private readonly OidcSettingsService _settingsService;
    private readonly ILogger<OidcOptionsConfigurator> _logger;

    public OidcOptionsConfigurator(OidcSettingsService settingsService, ILogger<OidcOptionsConfigurator> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// Routes the unnamed overload to the "oidc" instance, so both entry points apply the same
    /// settings.
    /// </summary>
    public void Configure(OpenIdConnectOptions options)
        => Configure("oidc", options);

    public void Configure(string? name, OpenIdConnectOptions options)
    {
        // Named options: only the "oidc" scheme is configured here.
        if (!string.Equals(name, "oidc", StringComparison.Ordinal))
        {
            return;
        }

        // Read once per options build. An edit reaches the handler only when the options are
        // rebuilt, which OidcOptionsChangeTokenSource triggers.
        var settings = _settingsService.Current;

        if (settings.IsUsable)
        {
            options.Authority = settings.Authority;
            options.ClientId = settings.ClientId;
            options.ClientSecret = settings.ClientSecret;
        }
        else
        {
            // Authority is left unset on this path. The empty Configuration below stands in for
            // the discovery document.
            options.ClientId = UnconfiguredClientId;

            // An empty configuration supplied up front means the handler never fetches discovery
            // metadata while single sign-on is not configured.
            options.Configuration = new OpenIdConnectConfiguration();
        }

        // The provider's result lands in Identity's external cookie, not in the application
        // sign-in cookie.
        options.SignInScheme = IdentityConstants.ExternalScheme;

        // Fixed protocol invariants rather than operator settings.
        options.ResponseType = OpenIdConnectResponseType.Code;
        options.ResponseMode = OpenIdConnectResponseMode.Query;
        options.UsePkce = true;

        // Root paths. The redirect URI sent to the provider is set in OnRedirectToIdentityProvider.
        options.CallbackPath = "/signin-oidc";
        options.SignedOutCallbackPath = "/signout-callback-oidc";

        // Lax: returning from the IdP is a top-level cross-site GET, which Lax cookies survive.
        options.CorrelationCookie.SameSite = SameSiteMode.Lax;
        options.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
        options.NonceCookie.SameSite = SameSiteMode.Lax;
        options.NonceCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;

        // The provider's tokens are not kept.
        options.SaveTokens = false;

        options.GetClaimsFromUserInfoEndpoint = true;
        options.MapInboundClaims = false;
        // With inbound mapping off, claims keep their issued names, so the name claim is the raw
        // "preferred_username".
        options.TokenValidationParameters.NameClaimType = "preferred_username";

        // Plain-HTTP metadata is accepted only when the authority itself is an http:// address.
        options.RequireHttpsMetadata = !(settings.Authority?.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ?? false);

        // Replaces the handler's default scopes.
        options.Scope.Clear();
        foreach (var scope in OidcSettingsService.DefaultScopes.Concat(settings.AdditionalScopes))
        {
            options.Scope.Add(scope);
        }

        // Replaces the events object on every build, so any handlers set on it before this
        // configurator runs are lost.
        options.Events = new OpenIdConnectEvents
        {
            // Assigned here, where AppUrlService is resolvable.
            OnRedirectToIdentityProvider = async context =>
            {
                var appUrlService = context.HttpContext.RequestServices.GetRequiredService<AppUrlService>();
                var appBaseUri = await appUrlService.GetAppBaseUriAsync(context.HttpContext.RequestAborted);
                var redirectUri = AppUrlService.BuildOidcRedirectUri(appBaseUri);

                // On null, the handler keeps its default redirect URI, built from the request and
                // CallbackPath.
                if (redirectUri is not null)
                {
                    context.ProtocolMessage.RedirectUri = redirectUri;
                }
            },

            OnRemoteFailure = context =>
            {
                _logger.LogWarning(
                    context.Failure,
                    "OIDC sign-in failed before we could identify the user: {Message}",
                    context.Failure?.Message);

                RedirectToLoginWithError(context, "remote");
                return Task.CompletedTask;
            },

            OnAccessDenied = context =>
            {
                _logger.LogInformation("OIDC sign-in was declined at the provider.");
                RedirectToLoginWithError(context, "denied");
                return Task.CompletedTask;
            },
        };
    }

    /// <summary>
    /// Sends the user to the login page with a stable reason code. The reason is a literal rather than
    /// the provider's free text.
    /// </summary>
    private static void RedirectToLoginWithError(HandleRequestContext<RemoteAuthenticationOptions> context, string error)
    {
        // Keeps the app's sub-path, e.g. PathBase "/marginalia" gives
        // "/marginalia/Login?oidcError=denied".
        var pathBase = context.Request.PathBase.HasValue ? context.Request.PathBase.Value : string.Empty;
        context.Response.Redirect(pathBase + "/Login?oidcError=" + error);
        // Marks the response as handled so the handler does not go on to raise its own failure
        // after the redirect.
        context.HandleResponse();
    }
}
