/*
 * Admin page for single sign-on (OpenID Connect) settings. A GET fills the form from the settings
 * service's current snapshot. A POST validates the input, writes each value as an application
 * setting, commits once, then reloads the service so the status message describes the settings now
 * in effect. A third handler fetches the provider's discovery document to test an authority
 * without saving anything. Every handler first passes the base class's admin check. The client
 * secret is never rendered back to the form; the page only exposes whether one is stored.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.Auth;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace KavitaDiscordWeb.Pages.Server;

public class AuthenticationModel : AdminServerSettingsPageModel
{
    private readonly OidcSettingsService _oidcSettingsService;
    private readonly IKavitaOidcUserLookup _kavitaOidcUserLookup;
    private readonly AppUrlService _appUrlService;
    private readonly IHttpClientFactory _httpClientFactory;

    public AuthenticationModel(
        AppDbContext appContext,
        KavitaAdminService kavitaAdminService,
        MangaBakaMetadataService mangaBakaMetadataService,
        LibraryInventoryScanService libraryInventoryScanService,
        SeriesMetadataCacheService seriesMetadataCacheService,
        MangaBakaDownloadProgressStore mangaBakaDownloadProgressStore,
        UserManager<AppUser> userManager,
        DiscordWebhookService webhookService,
        OidcSettingsService oidcSettingsService,
        IKavitaOidcUserLookup kavitaOidcUserLookup,
        AppUrlService appUrlService,
        IHttpClientFactory httpClientFactory,
        ILogger<AuthenticationModel> logger)
        : base(
            appContext,
            kavitaAdminService,
            mangaBakaMetadataService,
            libraryInventoryScanService,
            seriesMetadataCacheService,
            mangaBakaDownloadProgressStore,
            userManager,
            webhookService,
            logger)
    {
        _oidcSettingsService = oidcSettingsService;
        _kavitaOidcUserLookup = kavitaOidcUserLookup;
        _appUrlService = appUrlService;
        _httpClientFactory = httpClientFactory;
    }

    [BindProperty]
    public bool OidcEnabled { get; set; }

    [BindProperty]
    public string? OidcProviderName { get; set; }

    [BindProperty]
    public string? OidcAuthority { get; set; }

    [BindProperty]
    public string? OidcClientId { get; set; }

    [BindProperty]
    public string? OidcClientSecret { get; set; }

    [BindProperty]
    public bool OidcClearClientSecret { get; set; }

    [BindProperty]
    public string? OidcAdditionalScopes { get; set; }

    [BindProperty]
    public bool OidcAllowEmailMatch { get; set; }

    /// <summary>
    /// The initializer only matters when a posted form omits this field, because GET overwrites it
    /// from the stored settings.
    /// </summary>
    [BindProperty]
    public bool OidcRequireVerifiedEmail { get; set; } = true;

    /// <summary>
    /// Lets the view say a secret exists without holding its value.
    /// </summary>
    public bool HasStoredClientSecret { get; private set; }
    public string? RedirectUri { get; private set; }
    public bool KavitaSupportsOidc { get; private set; }
    public int OidcManagedUserCount { get; private set; }
    public string? DiscoveryTestMessage { get; private set; }
    public bool DiscoveryTestFailed { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        // A non-null result from the admin check is returned as-is, which ends the handler before
        // anything is loaded.
        var (_, actionResult) = await RequireAdminPageUserAsync();
        if (actionResult is not null) return actionResult;

        await LoadAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var (user, actionResult) = await RequireAdminPageUserAsync();
        if (actionResult is not null) return actionResult;

        var cancellationToken = HttpContext.RequestAborted;
        // Context is loaded before validation so that a page rejected by validation still shows
        // the redirect URI and the managed-user count.
        await LoadContextAsync(cancellationToken);

        var validationError = Validate();
        if (validationError is not null)
        {
            StatusMessage = validationError;
            IsError = true;
            return Page();
        }

        try
        {
            // Surrounding spaces and trailing slashes are dropped, so the same authority entered
            // with or without a final slash is stored the same way. Blank input becomes null.
            var authority = NormalizeAuthority(OidcAuthority);
            // The user is taken as non-null here because the admin check returned no action
            // result.
            await UpsertOrRemoveApplicationSettingAsync("oidc_authority", authority, user!.Id, cancellationToken);
            await UpsertOrRemoveApplicationSettingAsync("oidc_client_id", OidcClientId?.Trim(), user.Id, cancellationToken);
            await UpsertOrRemoveApplicationSettingAsync("oidc_provider_name", OidcProviderName?.Trim(), user.Id, cancellationToken);
            await UpsertOrRemoveApplicationSettingAsync("oidc_additional_scopes", OidcAdditionalScopes?.Trim(), user.Id, cancellationToken);

            // An empty secret input means "keep what is stored" — the form never echoes
            // the secret back, so an empty field has to be read as no change rather than
            // as a request to wipe it.
            if (OidcClearClientSecret)
            {
                await UpsertOrRemoveApplicationSettingAsync("oidc_client_secret", null, user.Id, cancellationToken);
            }
            else if (!string.IsNullOrWhiteSpace(OidcClientSecret))
            {
                await UpsertOrRemoveApplicationSettingAsync(
                    "oidc_client_secret",
                    _oidcSettingsService.ProtectClientSecret(OidcClientSecret.Trim()),
                    user.Id,
                    cancellationToken);
            }

            // Booleans go through the plain upsert, so turning an option off is stored as "False"
            // rather than left as whatever was there before.
            await UpsertApplicationSettingAsync("oidc_enabled", OidcEnabled.ToString(), user.Id, cancellationToken);
            await UpsertApplicationSettingAsync("oidc_allow_email_match", OidcAllowEmailMatch.ToString(), user.Id, cancellationToken);
            await UpsertApplicationSettingAsync("oidc_require_verified_email", OidcRequireVerifiedEmail.ToString(), user.Id, cancellationToken);
            // All the upserts above are only tracked until this single call commits them together.
            await AppContext.SaveChangesAsync(cancellationToken);

            // Re-read before answering so the message and the page below agree.
            var current = await _oidcSettingsService.ReloadAsync(cancellationToken);
            // Three outcomes are possible. Usable settings name the provider on the button.
            // Enabled but unusable settings ask for an authority and a client id. Disabled
            // settings confirm that sign-on is off.
            StatusMessage = current.IsUsable
                ? $"Saved. Readers will see a “Sign in with {current.ProviderName}” button on the login page."
                : OidcEnabled
                    ? "Saved, but single sign-on still needs an authority and a client id before it can be offered."
                    : "Saved. Single sign-on is turned off.";
            IsError = false;

            Logger.LogInformation(
                "Single sign-on settings updated by admin user {UserId} (enabled: {Enabled}).",
                user.Id,
                OidcEnabled);
        }
        catch (Exception exception)
        {
            // The catch covers the writes, the commit and the reload, so the page re-renders with
            // the posted values and a generic message.
            Logger.LogError(exception, "Error saving single sign-on settings for admin user {UserId}.", user!.Id);
            StatusMessage = "An error occurred while saving these settings. Please try again.";
            IsError = true;
        }

        // This runs after both success and failure, so the posted secret is cleared and the
        // stored-secret flag reflects the database.
        await LoadStoredSecretStateAsync();
        return Page();
    }

    // Fetches the provider's discovery document without saving anything.
    public async Task<IActionResult> OnPostTestDiscoveryAsync()
    {
        var (_, actionResult) = await RequireAdminPageUserAsync();
        if (actionResult is not null) return actionResult;

        // The test uses the authority from the form, not the stored one, so an unsaved value can
        // be checked before saving.
        await LoadContextAsync(HttpContext.RequestAborted);
        await LoadStoredSecretStateAsync();

        var authority = NormalizeAuthority(OidcAuthority);
        if (string.IsNullOrWhiteSpace(authority))
        {
            DiscoveryTestMessage = "Enter an authority URL first.";
            DiscoveryTestFailed = true;
            return Page();
        }

        // An authority ending in "/" still yields exactly one slash before
        // ".well-known/openid-configuration", because NormalizeAuthority and TrimEnd both strip
        // it.
        var discoveryUrl = $"{authority.TrimEnd('/')}/.well-known/openid-configuration";
        try
        {
            using var httpClient = _httpClientFactory.CreateClient();
            // The 10-second cap and the request-abort token each end the call on their own.
            httpClient.Timeout = TimeSpan.FromSeconds(10);

            using var response = await httpClient.GetAsync(discoveryUrl, HttpContext.RequestAborted);
            if (!response.IsSuccessStatusCode)
            {
                DiscoveryTestMessage = $"{discoveryUrl} responded with HTTP {(int)response.StatusCode}.";
                DiscoveryTestFailed = true;
                return Page();
            }

            var content = await response.Content.ReadAsStringAsync(HttpContext.RequestAborted);
            using var document = JsonDocument.Parse(content);
            // The document passes only if "issuer" is a non-empty string and
            // "authorization_endpoint" exists. Invalid JSON, or an issuer that is not a string,
            // throws and is reported by the catch below.
            var issuer = document.RootElement.TryGetProperty("issuer", out var issuerElement)
                ? issuerElement.GetString()
                : null;
            var hasAuthorizationEndpoint = document.RootElement.TryGetProperty("authorization_endpoint", out _);

            if (string.IsNullOrWhiteSpace(issuer) || !hasAuthorizationEndpoint)
            {
                DiscoveryTestMessage = $"{discoveryUrl} answered, but it isn't a valid OpenID Connect discovery document.";
                DiscoveryTestFailed = true;
                return Page();
            }

            DiscoveryTestMessage = $"Reached the provider. Issuer: {issuer}";
            DiscoveryTestFailed = false;
        }
        catch (Exception exception)
        {
            // Every failure, whether network, timeout or parse, ends up here and shows the
            // exception message beside the URL.
            Logger.LogWarning(exception, "OIDC discovery test failed for {DiscoveryUrl}.", discoveryUrl);
            DiscoveryTestMessage = $"Could not reach {discoveryUrl} — {exception.Message}";
            DiscoveryTestFailed = true;
        }

        return Page();
    }

    /// <summary>
    /// Returns the first error message, or null. When sign-on is off, no checks run, so partial
    /// settings can be saved while it stays disabled.
    /// </summary>
    private string? Validate()
    {
        if (!OidcEnabled)
        {
            return null;
        }

        var authority = NormalizeAuthority(OidcAuthority);
        if (string.IsNullOrWhiteSpace(authority))
        {
            return "An authority URL is required to turn single sign-on on.";
        }

        // A relative value, or a scheme other than http or https, is rejected.
        if (!Uri.TryCreate(authority, UriKind.Absolute, out var authorityUri)
            || (authorityUri.Scheme != Uri.UriSchemeHttps && authorityUri.Scheme != Uri.UriSchemeHttp))
        {
            return "The authority must be an absolute http:// or https:// URL.";
        }

        if (string.IsNullOrWhiteSpace(OidcClientId))
        {
            return "A client id is required to turn single sign-on on.";
        }

        // No secret check: a public client is a legitimate configuration.
        return null;
    }

    /// <summary>
    /// Shared by validation, saving and the discovery test, so all three see the same form of the
    /// authority.
    /// </summary>
    private static string? NormalizeAuthority(string? authority)
    {
        if (string.IsNullOrWhiteSpace(authority))
        {
            return null;
        }

        return authority.Trim().TrimEnd('/');
    }

    private async Task LoadAsync()
    {
        var current = _oidcSettingsService.Current;
        OidcEnabled = current.Enabled;
        OidcAuthority = current.Authority;
        OidcClientId = current.ClientId;
        // A stored provider name of exactly "single sign-on" is shown as an empty field, so
        // re-saving the form unchanged stores no provider name rather than that text.
        OidcProviderName = current.ProviderName == "single sign-on"
            ? null
            : current.ProviderName;
        // Scopes are shown space-separated, and a save stores the trimmed text of this field.
        OidcAdditionalScopes = string.Join(' ', current.AdditionalScopes);
        OidcAllowEmailMatch = current.AllowEmailMatch;
        OidcRequireVerifiedEmail = current.RequireVerifiedEmail;

        // The secret state is read before the context load, which awaits the request-abort token.
        await LoadStoredSecretStateAsync();
        await LoadContextAsync(HttpContext.RequestAborted);
    }

    private async Task LoadStoredSecretStateAsync()
    {
        var storedSecret = await GetApplicationSettingValueAsync("oidc_client_secret");
        // A whitespace-only stored value counts as no secret.
        HasStoredClientSecret = !string.IsNullOrWhiteSpace(storedSecret);

        // Never echo a stored secret back to the form, even protected — no field on
        // this page is ever pre-filled with one.
        OidcClientSecret = null;
    }

    /// <summary>
    /// These values are display-only and are refreshed on every handler, including the discovery
    /// test.
    /// </summary>
    private async Task LoadContextAsync(CancellationToken cancellationToken)
    {
        var appBaseUri = await _appUrlService.GetAppBaseUriAsync(cancellationToken);
        RedirectUri = AppUrlService.BuildOidcRedirectUri(appBaseUri);

        // The managed-user count is only queried when the lookup reports the OIDC columns;
        // otherwise it is shown as 0.
        KavitaSupportsOidc = await _kavitaOidcUserLookup.SupportsOidcColumnsAsync(cancellationToken);
        OidcManagedUserCount = KavitaSupportsOidc
            ? await _kavitaOidcUserLookup.CountOidcManagedUsersAsync(cancellationToken)
            : 0;
    }
}
