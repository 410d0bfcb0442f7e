/*
 * Integration tests for the app shell: first start on a fresh app database, and the maintenance
 * state when the Kavita database cannot be opened. They also cover sign-in with the app's per-user
 * disable switch, the home page and sign-out, the About and Privacy pages, the safe mode toggle,
 * walkthrough keys, and the setup gate for readers. Each test builds its own AppFactory. Most use
 * the Http helpers, whose clients do not follow redirects, so status codes and Location headers
 * are checked directly.
 */
using System.Net;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Tests;

public class CoreTests
{
    [Fact]
    public async Task Starts_on_a_fresh_app_database_with_the_default_settings_and_health_answers()
    {
        using var factory = new AppFactory();
        // A plain client is enough here because /health answers without signing in.
        var response = await factory.CreateClient().GetAsync("/health");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("\"state\":\"Healthy\"", await response.Content.ReadAsStringAsync());
        // Starting the app seeds the default settings, so keys such as the ingest import cron and
        // the Kavita database path exist before anything is saved.
        var keys = await factory.WithAppDbAsync(db => db.ApplicationSettings.Select(s => s.Key).ToListAsync());
        Assert.Contains(ApplicationSetting.LibraryIngestImportCronKey, keys);
        Assert.Contains(ApplicationSetting.KavitaDatabasePathKey, keys);
    }

    [Fact]
    public async Task A_kavita_database_that_cannot_be_opened_puts_every_page_in_maintenance_but_health_answers()
    {
        // createKavitaDatabase: false leaves no Kavita database to open. Every page then answers
        // 503 with the maintenance page, while /health still answers and names the kavita-database
        // check.
        using var factory = new AppFactory(createKavitaDatabase: false);
        var client = factory.Client();

        var page = await client.GetAsync("/Login");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, page.StatusCode);
        Assert.Contains("Guru Meditation", await page.Content.ReadAsStringAsync());
        var health = await client.GetAsync("/health");
        Assert.Contains("kavita-database", await health.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Sign_in_takes_the_kavita_password_and_refuses_wrong_empty_and_disabled_logins()
    {
        using var factory = new AppFactory();
        var client = factory.Client();

        // A wrong password gets the login error, while an empty one gets the required-field
        // validation message instead.
        var wrong = await client.SignInAsync("reader", "not-it");
        Assert.Contains("Invalid login attempt", await wrong.Content.ReadAsStringAsync());
        var empty = await client.SignInAsync("reader", "");
        Assert.Contains("The Password field is required.", await empty.Content.ReadAsStringAsync());

        var ok = await client.SignInAsync("reader", AppFactory.ReaderPassword);
        Assert.Equal(HttpStatusCode.Redirect, ok.StatusCode);
        // The returnUrl "/" that SignInAsync posts is where a good sign-in redirects.
        Assert.Equal("/", ok.Headers.Location?.OriginalString);

        await factory.WithAppDbAsync(db =>
        {
            // Disabling UserId 2 blocks the reader's next sign-in, so that id is the reader
            // account here. A new client is used so the earlier session cookie plays no part.
            db.UserLoginAccesses.Add(new UserLoginAccess { UserId = 2, IsLoginEnabled = false, CreatedAt = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });
        var disabled = await factory.Client().SignInAsync("reader", AppFactory.ReaderPassword);
        Assert.Contains("This account has been disabled for this app.", await disabled.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Home_is_for_signed_in_users_and_sign_out_ends_the_session()
    {
        using var factory = new AppFactory();
        var anonymous = await factory.Client().GetAsync("/");
        // Only the start of the path is compared, so any query string after /Login does not
        // matter.
        Assert.StartsWith("/Login", anonymous.Headers.Location?.PathAndQuery);

        var client = await factory.AdminAsync();
        Assert.Contains("Welcome back, admin", await client.GetStringAsync("/"));

        // Sign-out takes the home page's token and answers with a redirect; afterwards the same
        // client is sent back to /Login.
        var signOut = await client.PostFormAsync("/Logout", "/");
        Assert.Equal(HttpStatusCode.Redirect, signOut.StatusCode);
        Assert.StartsWith("/Login", (await client.GetAsync("/")).Headers.Location?.PathAndQuery);
    }

    [Fact]
    public async Task About_and_privacy_pages_render()
    {
        using var factory = new AppFactory();
        var client = factory.Client();
        Assert.Contains("About Marginalia", await client.GetStringAsync("/About"));
        Assert.Contains("<h1>Privacy</h1>", await client.GetStringAsync("/Privacy"));
    }

    [Fact]
    public async Task Safe_mode_toggle_stores_the_choice_and_returns_to_the_page()
    {
        using var factory = new AppFactory();
        var client = await factory.AdminAsync();

        // returnUrl decides the redirect target, and the choice is stored on the profile of user
        // 1, the admin account here.
        var response = await client.PostFormAsync("/SafeMode", "/", ("enabled", "true"), ("returnUrl", "/About"));

        Assert.Equal("/About", response.Headers.Location?.OriginalString);
        Assert.True(await factory.WithAppDbAsync(db => db.UserProfiles.Where(p => p.UserId == 1).Select(p => p.SafeMode).SingleAsync()));
        Assert.Contains("Safe mode: on", await client.GetStringAsync("/"));
    }

    [Fact]
    public async Task Walkthrough_keys_marked_seen_are_no_longer_offered_on_home()
    {
        using var factory = new AppFactory();
        var client = await factory.AdminAsync();
        Assert.Contains("Find your next read on Discover.", await client.GetStringAsync("/"));

        // The keys come as one comma-separated field with a space. They are stored trimmed and
        // joined as "welcome,discover", and the Discover prompt leaves the home page.
        var response = await client.PostFormAsync("/Onboarding?handler=MarkSeen", "/", ("keys", "welcome, discover"));

        Assert.Contains("\"ok\":true", await response.Content.ReadAsStringAsync());
        Assert.Equal("welcome,discover", await factory.WithAppDbAsync(db => db.UserProfiles.Where(p => p.UserId == 1).Select(p => p.WalkthroughSeenKeys).SingleAsync()));
        Assert.DoesNotContain("Find your next read on Discover.", await client.GetStringAsync("/"));
    }

    [Fact]
    public async Task Setup_gate_holds_readers_until_the_links_are_set_but_not_admins()
    {
        using var factory = new AppFactory();
        var reader = await factory.ReaderAsync();
        var admin = await factory.AdminAsync();

        // Until both the app and Kavita base URLs are set, readers are redirected to /SetupPending
        // while admins get the page.
        Assert.Equal("/SetupPending", (await reader.GetAsync("/")).Headers.Location?.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/")).StatusCode);

        await factory.SetSettingAsync(ApplicationSetting.AppBaseUrlKey, "http://127.0.0.1:5000/");
        await factory.SetSettingAsync(ApplicationSetting.KavitaBaseUrlKey, "http://127.0.0.1:5001/");
        Assert.Equal(HttpStatusCode.OK, (await reader.GetAsync("/")).StatusCode);
    }
}
