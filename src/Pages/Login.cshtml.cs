using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.Auth;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Pages;

/// <summary>
/// Sign-in by password or through the OpenID Connect provider. Both paths apply the app's own login
/// flag and store the browser's time zone only when the profile has none.
/// </summary>
public class LoginModel : PageModel
{
    private readonly SignInManager<AppUser> _signInManager;
    private readonly UserManager<AppUser> _userManager;
    private readonly UserLoginAccessService _userLoginAccessService;
    private readonly OidcSettingsService _oidcSettingsService;
    private readonly OidcUserResolver _oidcUserResolver;
    private readonly IKavitaOidcUserLookup _kavitaOidcUserLookup;
    private readonly AppDbContext _appContext;
    private readonly ILogger<LoginModel> _logger;

    /// <summary>
    /// The browser's reported time zone rides through the OIDC redirect inside the
    /// external cookie's authentication properties and is committed on success.
    /// </summary>
    private const string TimeZonePropertyKey = "mg:tz";

    public string? ErrorMessage { get; set; }
    public bool ErrorIsAdvisory { get; set; }
    public string? ReturnUrl { get; set; }
    [BindProperty] public InputModel Input { get; set; } = new();

    /// <summary>
    /// The current single sign-on settings, which decide whether the provider's
    /// sign-in option is offered on this page.
    /// </summary>
    public OidcSettings Oidc { get; private set; } = OidcSettings.Disabled;

    public LoginModel(
        SignInManager<AppUser> signInManager,
        UserManager<AppUser> userManager,
        UserLoginAccessService userLoginAccessService,
        OidcSettingsService oidcSettingsService,
        OidcUserResolver oidcUserResolver,
        IKavitaOidcUserLookup kavitaOidcUserLookup,
        AppDbContext appContext,
        ILogger<LoginModel> logger)
    {
        _signInManager = signInManager;
        _userManager = userManager;
        _userLoginAccessService = userLoginAccessService;
        _oidcSettingsService = oidcSettingsService;
        _oidcUserResolver = oidcUserResolver;
        _kavitaOidcUserLookup = kavitaOidcUserLookup;
        _appContext = appContext;
        _logger = logger;
    }

    /// <summary>
    /// Renders the page, turning a short error code from a failed single sign-on
    /// attempt into a readable message.
    /// </summary>
    public async Task OnGetAsync(string? returnUrl = null, string? oidcError = null)
    {
        ReturnUrl = returnUrl ?? Url.Content("~/");
        Oidc = _oidcSettingsService.Current;

        // A prior external-cookie attempt may still be sitting around; never leave one
        // behind to be replayed by a later callback.
        await HttpContext.SignOutAsync(IdentityConstants.ExternalScheme);

        // Only the codes "remote" and "denied" produce a message. A missing or unrecognised code
        // shows no error.
        ErrorMessage = oidcError switch
        {
            "remote" => Oidc.ProviderName + " couldn't complete the sign-in. Try again — if it keeps happening, ask your administrator to check the provider settings.",
            "denied" => Oidc.ProviderName + " declined the sign-in request.",
            _ => null
        };
    }

    public async Task<IActionResult> OnPostAsync(string? returnUrl = null)
    {
        // The return URL is sanitised here because LocalRedirect throws on a non-local URL. After
        // this line every redirect from this handler goes to a local path.
        ReturnUrl = SafeReturnUrl(returnUrl);
        Oidc = _oidcSettingsService.Current;

        // Username and Password are required. A blank field returns the page before any account is
        // looked up.
        if (!ModelState.IsValid)
        {
            return Page();
        }

        // An unknown username leaves user null, so the checks below are skipped.
        // PasswordSignInAsync then gives the same generic failure as a wrong password.
        var user = await _userManager.FindByNameAsync(Input.Username);
        // This check runs before the password is verified, so a disabled account gets this message
        // whatever password was typed.
        if (user != null && !await _userLoginAccessService.IsLoginEnabledAsync(user.Id))
        {
            ErrorMessage = "This account has been disabled for this app. Contact an administrator.";
            ErrorIsAdvisory = true;
            _logger.LogWarning("Blocked login attempt for disabled app account {Username} ({UserId}).", user.UserName, user.Id);
            return Page();
        }

        // This check comes after the disabled check, so an account that is both disabled and
        // provider-managed gets the disabled message.
        if (user != null &&
            await _kavitaOidcUserLookup.GetIdentityProviderAsync(user.Id, HttpContext.RequestAborted)
                == KavitaIdentityProvider.OpenIdConnect)
        {
            // These accounts have no usable password, so say so instead of reporting a
            // generic failure.
            ErrorMessage = Oidc.IsUsable
                ? "This account signs in with " + Oidc.ProviderName + ". Use the button above instead of a password."
                : "This account is managed by your Kavita server's identity provider, so it has no password here. Single sign-on hasn't been set up in Marginalia yet — ask your administrator to configure it on Server → Authentication.";
            ErrorIsAdvisory = true;
            _logger.LogInformation("Password login refused for IdP-managed Kavita account {Username} ({UserId}); SSO configured: {Configured}.", user.UserName, user.Id, Oidc.IsUsable);
            return Page();
        }

        // Failed attempts here never count toward Identity lockout.
        var result = await _signInManager.PasswordSignInAsync(Input.Username, Input.Password, Input.RememberMe, lockoutOnFailure: false);
        if (result.Succeeded)
        {
            _logger.LogInformation("User {Username} logged in.", Input.Username);
            // The time zone is keyed by the id from the earlier lookup, so it is only captured
            // when that lookup found the user.
            if (user != null)
            {
                await CaptureTimeZoneOnFirstLoginAsync(user.Id, Input.TimeZoneId);
            }

            return LocalRedirect(ReturnUrl);
        }

        ErrorMessage = "Invalid login attempt. Please check your username and password.";
        _logger.LogWarning("Invalid login attempt for user {Username}.", Input.Username);
        return Page();
    }

    /// <summary>
    /// Starts the OIDC handshake by issuing a challenge to the OIDC scheme, carrying the
    /// return URL and the browser's time zone along. The middleware owns discovery and
    /// the state/nonce/correlation cookies that <see cref="OnGetOidcCallbackAsync"/>
    /// depends on.
    /// </summary>
    public IActionResult OnPostOidc(string? returnUrl = null)
    {
        Oidc = _oidcSettingsService.Current;
        ReturnUrl = SafeReturnUrl(returnUrl);
        ModelState.Clear(); // the submitted username/password are not needed here

        if (!Oidc.IsUsable)
        {
            ErrorMessage = "Single sign-on isn't configured on this server.";
            return Page();
        }

        // The callback URL carries the already-sanitised return URL. The callback sanitises it
        // again because the browser sends it back as a query value.
        var properties = new AuthenticationProperties
        {
            // Once the middleware has completed the handshake, the browser comes back
            // to the callback handler on this page.
            RedirectUri = Url.Page("/Login", pageHandler: "OidcCallback", values: new { returnUrl = ReturnUrl }) ?? Url.Content("~/")
        };

        // Only known time zone identifiers are carried along; anything else is
        // ignored rather than validated into a form complaint.
        if (UserTimeZone.IsKnown(Input.TimeZoneId))
        {
            // The zone travels in the external cookie's properties and is read back under the same
            // key in the callback.
            properties.Items[TimeZonePropertyKey] = Input.TimeZoneId!;
        }

        // This must match the name the OpenID Connect handler is registered under. A name with no
        // registered handler throws when the challenge is issued.
        return Challenge(properties, "oidc");
    }

    /// <summary>
    /// Completes the OIDC handshake. By the time this runs the middleware has validated
    /// the provider's response and parked the resulting identity in the external
    /// cookie; everything from here down is Marginalia's own matching and session logic.
    /// </summary>
    public async Task<IActionResult> OnGetOidcCallbackAsync(string? returnUrl = null)
    {
        Oidc = _oidcSettingsService.Current;
        ReturnUrl = SafeReturnUrl(returnUrl);

        // The provider's identity sits in the external scheme. The application sign-in cookie is
        // only issued further down, after matching succeeds.
        var externalResult = await HttpContext.AuthenticateAsync(IdentityConstants.ExternalScheme);
        if (!externalResult.Succeeded || externalResult.Principal == null)
        {
            // No identity to act on — a replayed URL, an expired cookie, or the bounce
            // through the provider failing silently. Never a partially signed-in user.
            _logger.LogWarning("OIDC callback reached without a valid external sign-in cookie.");
            ErrorMessage = "That sign-in couldn't be completed. Please try again.";
            return Page();
        }

        var identity = OidcUserResolver.ReadIdentity(externalResult.Principal);
        var match = await _oidcUserResolver.ResolveAsync(identity, Oidc, HttpContext.RequestAborted);

        // The external cookie has done its job either way.
        await HttpContext.SignOutAsync(IdentityConstants.ExternalScheme);

        if (!match.Succeeded)
        {
            _logger.LogWarning("OIDC sign-in could not be matched to a Kavita account ({Failure}).", match.Failure);
            ErrorMessage = OidcUserResolver.DescribeFailure(match.Failure, Oidc);
            // Only a missing linked account is shown as advisory. Every other match failure is
            // shown as an error.
            ErrorIsAdvisory = match.Failure == OidcMatchFailure.NoLinkedAccount;
            return Page();
        }

        var account = match.Account!;
        var user = await _userManager.FindByIdAsync(account.UserId.ToString());
        if (user is null)
        {
            _logger.LogError("Matched Kavita user {UserId} could not be loaded after an OIDC sign-in.", account.UserId);
            ErrorMessage = "That sign-in couldn't be completed. Please try again.";
            return Page();
        }

        // Marginalia's own login flag is independent of Kavita and enforced for
        // password users too; an OIDC sign-in must not be a way around it.
        if (!await _userLoginAccessService.IsLoginEnabledAsync(user.Id, HttpContext.RequestAborted))
        {
            _logger.LogWarning("Blocked OIDC sign-in for disabled app account {Username} ({UserId}).", user.UserName, user.Id);
            ErrorMessage = "This account has been disabled for this app. Contact an administrator.";
            ErrorIsAdvisory = true;
            return Page();
        }

        // Provider sign-ins always get a persistent cookie. The password path follows the Remember
        // me box instead.
        await _signInManager.SignInAsync(user, isPersistent: true);

        _logger.LogInformation(
            "User {Username} ({UserId}) signed in through {Provider}, matched by {MatchedBy}.",
            user.UserName, user.Id, Oidc.ProviderName, match.MatchedBy);

        // These properties were captured before the external sign-out, so the zone is still
        // readable. A missing key means the browser sent no known zone.
        if (externalResult.Properties?.Items.TryGetValue(TimeZonePropertyKey, out var timeZoneId) == true)
        {
            await CaptureTimeZoneOnFirstLoginAsync(user.Id, timeZoneId);
        }

        // ReturnUrl came from SafeReturnUrl, so it is always local and this redirect cannot throw.
        return LocalRedirect(ReturnUrl);
    }

    /// <summary>
    /// The return URL travels through an external redirect, so it is untrusted input:
    /// anything that is not a path on this site collapses to the home page.
    /// </summary>
    private string? SafeReturnUrl(string? returnUrl)
        => string.IsNullOrWhiteSpace(returnUrl) || !Url.IsLocalUrl(returnUrl) ? Url.Content("~/") : returnUrl;

    /// <summary>
    /// Stores the zone the browser reported, only while the profile has none. Never
    /// overwrites and never fails the login, which also makes this safe to call on
    /// repeat logins.
    /// </summary>
    private async Task CaptureTimeZoneOnFirstLoginAsync(int userId, string? timeZoneId)
    {
        // An unknown or null zone writes nothing, not even a new profile.
        if (!UserTimeZone.IsKnown(timeZoneId))
        {
            return;
        }

        var profile = await _appContext.UserProfiles.FirstOrDefaultAsync(p => p.UserId == userId);
        if (profile == null)
        {
            // A missing profile is created just to hold the zone. The other profile fields stay at
            // their defaults.
            profile = new UserProfile { UserId = userId, TimeZoneId = timeZoneId, CreatedAt = DateTime.UtcNow };
            _appContext.UserProfiles.Add(profile);
        }
        else if (string.IsNullOrWhiteSpace(profile.TimeZoneId))
        {
            profile.TimeZoneId = timeZoneId;
            profile.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            // An existing zone is kept and nothing is saved.
            return;
        }

        // Both callers reach this point only after sign-in has succeeded. A failed save is
        // therefore logged and the login still completes.
        try
        {
            await _appContext.SaveChangesAsync();
        }
        catch (DbUpdateException ex)
        {
            _logger.LogWarning(ex, "Could not persist time zone for user {UserId} on login.", userId);
        }
    }

    /// <summary>
    /// Form fields bound on the password post. TimeZoneId is also read by the provider post.
    /// </summary>
    public class InputModel
    {
        [Required]
        [Display(Name = "Username")]
        public string Username { get; set; } = string.Empty;

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; } = string.Empty;

        [Display(Name = "Remember me?")]
        public bool RememberMe { get; set; }

        /// <summary>
        /// Time zone reported by the browser. Optional, and always checked against known
        /// zones before use, so arbitrary client input is never persisted.
        /// </summary>
        public string? TimeZoneId { get; set; }
    }
}
