using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Tests;

public class SettingsTests
{
    private static async Task<HttpClient> ReaderPastSetupAsync(AppFactory factory)
    {
        await factory.SetSettingAsync(ApplicationSetting.AppBaseUrlKey, "http://127.0.0.1:5000/");
        await factory.SetSettingAsync(ApplicationSetting.KavitaBaseUrlKey, "http://127.0.0.1:5001/");
        return await factory.ReaderAsync();
    }

    [Fact]
    public async Task A_user_sets_a_public_profile_name_a_discord_id_and_a_time_zone()
    {
        using var factory = new AppFactory();
        var reader = await ReaderPastSetupAsync(factory);

        var saved = await reader.PostFormAsync("/Settings", "/Settings", ("IsProfilePublic", "true"), ("PublicProfileName", "  Ann   Reader "),
            ("DiscordUserId", "223456789012345678"), ("TimeZoneId", "Europe/Paris"));

        Assert.Equal("/Settings", saved.Headers.Location?.OriginalString);
        var page = await reader.GetStringAsync("/Settings");
        Assert.Contains("Profile settings saved.", page);
        Assert.Contains("/user/ann-reader/achievements", page);
        var profile = await factory.WithAppDbAsync(db => db.UserProfiles.SingleAsync(p => p.UserId == 2));
        Assert.Equal(("Ann Reader", "223456789012345678", "Europe/Paris"), (profile.PublicProfileName, profile.DiscordUserId, profile.TimeZoneId));
        Assert.True(await factory.WithAppDbAsync(db => db.NotificationSettings.Where(s => s.UserId == 2).Select(s => s.IsProfilePublic).SingleAsync()));
    }

    [Fact]
    public async Task An_unknown_time_zone_a_malformed_discord_id_and_a_public_profile_without_a_name_are_refused_and_a_taken_slug_is_not_given_out()
    {
        using var factory = new AppFactory();
        var reader = await ReaderPastSetupAsync(factory);

        var zone = await reader.PostFormAsync("/Settings", "/Settings", ("TimeZoneId", "Mars/Olympus"));
        Assert.Contains("That time zone isn&#x27;t recognized.", await zone.Content.ReadAsStringAsync());
        var discord = await reader.PostFormAsync("/Settings", "/Settings", ("DiscordUserId", "12345"));
        Assert.Contains("That doesn&#x27;t look like a Discord ID.", await discord.Content.ReadAsStringAsync());
        var nameless = await reader.PostFormAsync("/Settings", "/Settings", ("IsProfilePublic", "true"), ("PublicProfileName", " "));
        Assert.Contains("Enter the public profile name", await nameless.Content.ReadAsStringAsync());
        Assert.False(await factory.WithAppDbAsync(db => db.UserProfiles.AnyAsync(p => p.UserId == 2)));

        var admin = await factory.AdminAsync();
        await admin.PostFormAsync("/Settings", "/Settings", ("IsProfilePublic", "true"), ("PublicProfileName", "Ann Reader"));
        await reader.PostFormAsync("/Settings", "/Settings", ("IsProfilePublic", "true"), ("PublicProfileName", "Ann Reader"));
        var slugs = await factory.WithAppDbAsync(db => db.UserProfiles.OrderBy(p => p.UserId).Select(p => p.PublicProfileSlug).ToListAsync());
        Assert.Equal(["ann-reader", "ann-reader-2"], slugs);
    }
}
