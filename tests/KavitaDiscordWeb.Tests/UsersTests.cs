/*
 * Tests of the admin Users page: turning a user's app login off and on, the refusals to disable
 * oneself or the last enabled admin, and linking Discord ids. Each action posts a handler to
 * /Server/Users. The outcome is then read from the alert on a fresh GET of the page, so the
 * message must still be shown on the next load. User 1 is the admin and user 2 the other account.
 */
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;
using StandIns;

namespace KavitaDiscordWeb.Tests;

public class UsersTests
{
    /// <summary>
    /// Loads the page and cuts out the alert text: 13 is the length of the role="alert"&gt; marker.
    /// Returns an empty string when no alert is shown.
    /// </summary>
    private static async Task<string> FlashAsync(HttpClient client)
    {
        var html = await client.GetStringAsync("/Server/Users");
        var start = html.IndexOf("role=\"alert\">", StringComparison.Ordinal);
        return start < 0 ? "" : html[(start + 13)..html.IndexOf("</div>", start, StringComparison.Ordinal)];
    }

    [Fact]
    public async Task Disabling_a_users_app_login_stops_their_sign_in_and_enabling_lets_them_back()
    {
        using var factory = new AppFactory();
        var admin = await factory.AdminAsync();
        var page = await admin.GetStringAsync("/Server/Users");
        Assert.Contains("reader@example.org", page);
        await factory.SetSettingAsync(ApplicationSetting.AppBaseUrlKey, "http://127.0.0.1:5000/");
        await factory.SetSettingAsync(ApplicationSetting.KavitaBaseUrlKey, "http://127.0.0.1:5001/");
        // With setup done, a non-admin opening the Users page is redirected to "/".
        Assert.Equal("/", (await (await factory.ReaderAsync()).GetAsync("/Server/Users")).Headers.Location?.OriginalString);

        await admin.PostFormAsync("/Server/Users?handler=ToggleLogin", "/Server/Users", ("userId", "2"), ("isEnabled", "false"));
        Assert.Equal("Disabled app login for reader.", await FlashAsync(admin));
        // A fresh client is used so the sign-in is new rather than an existing session.
        var refused = await factory.Client().SignInAsync("reader", AppFactory.ReaderPassword);
        Assert.Contains("This account has been disabled for this app.", await refused.Content.ReadAsStringAsync());

        await admin.PostFormAsync("/Server/Users?handler=ToggleLogin", "/Server/Users", ("userId", "2"), ("isEnabled", "true"));
        Assert.Equal("Enabled app login for reader.", await FlashAsync(admin));
        // ReaderAsync signs in again, which succeeds once login is re-enabled.
        await factory.ReaderAsync();
    }

    [Fact]
    public async Task The_admin_cannot_disable_themselves_nor_the_last_enabled_admin()
    {
        // The default Kavita database is skipped so one with two admin accounts can be created
        // instead.
        using var factory = new AppFactory(createKavitaDatabase: false);
        KavitaDb.Create(factory.KavitaDatabasePath,
            [new KavitaAccount("admin", AppFactory.AdminPassword, IsAdmin: true), new KavitaAccount("second", AppFactory.AdminPassword, IsAdmin: true)]);
        var admin = await factory.AdminAsync();
        var second = await factory.SignedInAsync("second", AppFactory.AdminPassword);

        // The admin is user 1, so this is an attempt to disable their own login.
        await admin.PostFormAsync("/Server/Users?handler=ToggleLogin", "/Server/Users", ("userId", "1"), ("isEnabled", "false"));
        Assert.Equal("You cannot disable your own access to the app.", await FlashAsync(admin));

        await admin.PostFormAsync("/Server/Users?handler=ToggleLogin", "/Server/Users", ("userId", "2"), ("isEnabled", "false"));
        Assert.Equal("Disabled app login for second.", await FlashAsync(admin));
        // With second disabled, user 1 is the last enabled admin, so second's request through its
        // existing session is refused.
        await second.PostFormAsync("/Server/Users?handler=ToggleLogin", "/Server/Users", ("userId", "1"), ("isEnabled", "false"));
        Assert.Equal("You cannot disable the last admin account that can still sign in to this app.", await FlashAsync(second));
        // No login-access row exists for user 1, which shows that neither refusal disabled the
        // admin.
        Assert.True(await factory.WithAppDbAsync(db => db.UserLoginAccesses.AllAsync(a => a.UserId != 1)));
    }

    [Fact]
    public async Task Linking_a_discord_user_id_stores_it_and_a_malformed_id_is_refused()
    {
        using var factory = new AppFactory();
        var admin = await factory.AdminAsync();

        // The mention form <@!id> is accepted and stored as the bare digits.
        await admin.PostFormAsync("/Server/Users?handler=SetDiscordUserId", "/Server/Users", ("userId", "2"), ("discordUserId", "<@!123456789012345678>"));
        Assert.Equal("Linked reader to Discord ID 123456789012345678.", await FlashAsync(admin));
        Assert.Equal("123456789012345678", await factory.WithAppDbAsync(db => db.UserProfiles.Where(p => p.UserId == 2).Select(p => p.DiscordUserId).SingleAsync()));

        // A leading zero gets the id refused, and the message is prefixed with the user's name.
        await admin.PostFormAsync("/Server/Users?handler=SetDiscordUserId", "/Server/Users", ("userId", "1"), ("discordUserId", "0123456789012345678"));
        Assert.StartsWith("admin: That doesn&#x27;t look like a Discord ID.", await FlashAsync(admin));
        // The reader already holds this id, so the admin's link is refused and the admin's value
        // stays null.
        await admin.PostFormAsync("/Server/Users?handler=SetDiscordUserId", "/Server/Users", ("userId", "1"), ("discordUserId", "123456789012345678"));
        Assert.Equal("admin: That Discord ID is already linked to another user on this server.", await FlashAsync(admin));
        Assert.Null(await factory.WithAppDbAsync(db => db.UserProfiles.Where(p => p.UserId == 1).Select(p => p.DiscordUserId).SingleOrDefaultAsync()));
    }
}
