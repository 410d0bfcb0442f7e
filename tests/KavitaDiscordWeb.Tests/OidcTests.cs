/*
 * Tests the program's OpenID Connect sign-in end to end, using a Kavita database with an admin, a
 * reader and an account tied to a provider only by subject. Each test starts a provider built by
 * Serve.Build on a loopback port and saves its settings through the admin's Server →
 * Authentication form. SignInAtProviderAsync then plays the browser's round trip by hand: the
 * app's challenge redirect, the provider's authorize redirect, the app's callback and the final
 * login redirect. The provider is started first because the authority that EnableOidcAsync saves
 * is the provider's own bound URL. The last test calls OidcUserResolver directly to fix the order
 * of subject and email matching.
 */
using System.Net;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using StandIns;

namespace KavitaDiscordWeb.Tests;

/// <summary>
/// Each test owns its factory and provider and disposes both through using declarations, so no
/// state carries from one test to the next.
/// </summary>
public class OidcTests
{
    /// <summary>The program on a Kavita stand-in with an admin, a reader and "sso", a provider-managed account with subject "sub-sso".</summary>
    private static AppFactory FactoryWithProviderAccount()
    {
        // The default Kavita database is skipped so that it can be written here with the extra
        // account. The sso account has an empty password string and an OidcSubject, so only the
        // subject links it to a provider identity.
        var factory = new AppFactory(createKavitaDatabase: false);
        KavitaDb.Create(factory.KavitaDatabasePath,
        [
            new KavitaAccount("admin", AppFactory.AdminPassword, IsAdmin: true),
            new KavitaAccount("reader", AppFactory.ReaderPassword),
            new KavitaAccount("sso", "", OidcSubject: "sub-sso"),
        ]);
        return factory;
    }

    /// <summary>The stand-in provider on a free loopback port, signing in the given account.</summary>
    private static async Task<(WebApplication Provider, string Authority)> StartProviderAsync(params string[] account)
    {
        // Port 0 lets the OS pick a free port. The client secret passed here must equal the
        // OidcClientSecret that EnableOidcAsync saves. The spread appends the caller's flags,
        // which set the subject and email that the provider reports.
        var provider = Serve.Build(["--urls", "http://127.0.0.1:0", "--oidc-client-secret", "s3cret", .. account]);
        await provider.StartAsync();
        // Urls is read after StartAsync because port 0 only becomes a real port once the server
        // has bound. The authority is that base address plus OidcProvider.PathPrefix.
        return (provider, provider.Urls.Single() + OidcProvider.PathPrefix);
    }

    /// <summary>Saves the provider on Server → Authentication, as the admin does.</summary>
    private static async Task EnableOidcAsync(AppFactory factory, string authority)
    {
        var admin = await factory.AdminAsync();
        // The authority is saved with a trailing slash. A later test finds Current.Authority equal
        // to the bare authority, so saving drops the slash. Verified email is required, and no
        // email-match field is posted.
        var saved = await admin.PostFormAsync("/Server/Authentication", "/Server/Authentication", ("OidcEnabled", "true"),
            ("OidcProviderName", "Stand-in IdP"), ("OidcAuthority", authority + "/"), ("OidcClientId", "marginalia"),
            ("OidcClientSecret", "s3cret"), ("OidcRequireVerifiedEmail", "true"));
        // The response to the save already shows the button label built from the provider name,
        // which shows that the new settings are live.
        Assert.Contains("Sign in with Stand-in IdP", await saved.Content.ReadAsStringAsync());
    }

    /// <summary>Presses the provider button and follows the round trip through the provider back to the callback's answer.</summary>
    private static async Task<HttpResponseMessage> SignInAtProviderAsync(HttpClient client)
    {
        // Posting the Oidc handler must answer with a redirect to the provider's authorize
        // endpoint, not follow it.
        var challenge = await client.PostFormAsync("/Login?handler=Oidc", "/Login", ("returnUrl", "/"));
        Assert.Equal(HttpStatusCode.Redirect, challenge.StatusCode);
        // A separate client with redirects off plays the browser at the provider. It only reads
        // the Location that points back to the app, and the callback is then sent through the same
        // client that made the challenge.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var authorized = await browser.GetAsync(challenge.Headers.Location);
        var callback = await client.GetAsync(authorized.Headers.Location);
        // The callback redirects to /Login? both when a match is found and when it is not.
        // Following it gives either a redirect home (first test) or the login page with a message
        // (second test).
        Assert.StartsWith("/Login?", callback.Headers.Location?.OriginalString);
        return await client.GetAsync(callback.Headers.Location);
    }

    [Fact]
    public async Task Signing_in_at_the_provider_lands_the_matched_user_on_home_and_a_password_for_that_account_is_refused()
    {
        var (provider, authority) = await StartProviderAsync("--oidc-subject", "sub-sso", "--oidc-email", "sso@example.org");
        await using var _ = provider;
        using var factory = FactoryWithProviderAccount();
        await factory.SetSettingAsync(ApplicationSetting.AppBaseUrlKey, "http://localhost/");
        await factory.SetSettingAsync(ApplicationSetting.KavitaBaseUrlKey, "http://127.0.0.1:5001/");
        var client = factory.Client();
        Assert.DoesNotContain("Sign in with", await client.GetStringAsync("/Login"));

        await EnableOidcAsync(factory, authority);
        Assert.Contains("Sign in with Stand-in IdP", await client.GetStringAsync("/Login"));
        var landed = await SignInAtProviderAsync(client);

        // "/" is the returnUrl posted with the challenge, carried through the whole round trip.
        Assert.Equal("/", landed.Headers.Location?.OriginalString);
        Assert.Contains("Welcome back, sso", await client.GetStringAsync("/"));

        // A fresh client, with no session from the round trip, tries a password for sso. The
        // refusal names the provider.
        var password = await factory.Client().SignInAsync("sso", "anything");
        Assert.Contains("This account signs in with Stand-in IdP. Use the button above instead of a password.", await password.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_subject_that_matches_no_kavita_user_comes_back_to_login_with_the_message()
    {
        // The email belongs to the reader, but EnableOidcAsync turns on no email matching, so only
        // the unmatched subject counts.
        var (provider, authority) = await StartProviderAsync("--oidc-subject", "someone-else", "--oidc-email", "reader@example.org");
        await using var _ = provider;
        using var factory = FactoryWithProviderAccount();
        await EnableOidcAsync(factory, authority);
        var client = factory.Client();

        var page = await SignInAtProviderAsync(client);

        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("no Kavita account is linked to that identity", await page.Content.ReadAsStringAsync());
        // The failed round trip leaves the client signed out, so home still redirects to /Login.
        Assert.StartsWith("/Login", (await client.GetAsync("/")).Headers.Location?.PathAndQuery);
    }

    [Fact]
    public async Task Saving_keeps_the_client_secret_protected_and_test_discovery_reports_the_issuer_or_a_bad_authority()
    {
        var (provider, authority) = await StartProviderAsync("--oidc-subject", "sub-sso");
        await using var _ = provider;
        using var factory = FactoryWithProviderAccount();
        await EnableOidcAsync(factory, authority);
        // The stored row holds a protected form of the secret, while OidcSettingsService.Current
        // hands back the plain value.
        var stored = await factory.WithAppDbAsync(db => db.ApplicationSettings.Where(s => s.Key == "oidc_client_secret").Select(s => s.Value).SingleAsync());
        Assert.DoesNotContain("s3cret", stored);
        Assert.Equal("s3cret", factory.Services.GetRequiredService<OidcSettingsService>().Current.ClientSecret);

        var admin = await factory.AdminAsync();
        // The issuer reported equals the authority without its trailing slash.
        var found = await admin.PostFormAsync("/Server/Authentication?handler=TestDiscovery", "/Server/Authentication", ("OidcAuthority", authority));
        Assert.Contains("Reached the provider. Issuer: " + authority, await found.Content.ReadAsStringAsync());
        var missing = await admin.PostFormAsync("/Server/Authentication?handler=TestDiscovery", "/Server/Authentication", ("OidcAuthority", authority + "/nothing"));
        Assert.Contains("openid-configuration responded with HTTP 404.", await missing.Content.ReadAsStringAsync());
        // An authority with no scheme is refused. The next assertion shows that the refused save
        // left the earlier authority in place.
        var invalid = await admin.PostFormAsync("/Server/Authentication", "/Server/Authentication", ("OidcEnabled", "true"), ("OidcAuthority", "auth.example.org"), ("OidcClientId", "x"));
        Assert.Contains("The authority must be an absolute http:// or https:// URL.", await invalid.Content.ReadAsStringAsync());
        Assert.Equal(authority, factory.Services.GetRequiredService<OidcSettingsService>().Current.Authority);
    }

    [Fact]
    public async Task Matching_goes_by_subject_first_and_by_email_only_when_allowed_and_verified()
    {
        using var factory = FactoryWithProviderAccount();
        // The resolver is taken from a fresh scope, and the settings are built in memory rather
        // than read from storage.
        var resolver = factory.Services.CreateScope().ServiceProvider.GetRequiredService<OidcUserResolver>();
        var emailAllowed = new OidcSettings { Enabled = true, AllowEmailMatch = true };

        // The subject matches sso even though the email is the reader's, so the subject wins and
        // MatchedBy is "oidc-id".
        var bySubject = await resolver.ResolveAsync(new OidcIdentity("sub-sso", "reader@example.org", true, null), emailAllowed);
        Assert.Equal(("sso", "oidc-id"), (bySubject.Account?.UserName, bySubject.MatchedBy));

        // An unknown subject falls back to email. The mixed-case address still finds the reader,
        // so the email comparison ignores case.
        var byEmail = await resolver.ResolveAsync(new OidcIdentity("unknown", "Reader@Example.org", true, null), emailAllowed);
        Assert.Equal(("reader", "email"), (byEmail.Account?.UserName, byEmail.MatchedBy));

        // With email matching allowed, an unverified email is refused with its own failure code
        // instead of matching.
        var unverified = await resolver.ResolveAsync(new OidcIdentity("unknown", "reader@example.org", false, null), emailAllowed);
        Assert.Equal(OidcMatchFailure.EmailNotVerified, unverified.Failure);

        // The with expression copies the settings with email matching off, so the same verified
        // email gives NoLinkedAccount.
        var notAllowed = await resolver.ResolveAsync(new OidcIdentity("unknown", "reader@example.org", true, null), emailAllowed with { AllowEmailMatch = false });
        Assert.Equal(OidcMatchFailure.NoLinkedAccount, notAllowed.Failure);
    }
}
