/*
 * Integration tests that drive the reader's profile and content settings pages over HTTP through
 * AppFactory. Each test checks both the rendered page and the rows stored in the application
 * database. Each test builds its own factory, so no state carries over between tests. In every
 * database query the reader is user id 2. The content test starts from ReaderHelpers.ReadyAsync
 * and a sample series dump, so that rated series and several libraries exist to filter.
 */
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Tests;

public class SettingsTests
{
    /// <summary>
    /// Both base URLs are stored before signing in, because without them a reader is redirected to
    /// /SetupPending instead of reaching the settings page.
    /// </summary>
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

        // A successful save answers with a redirect back to /Settings, and the confirmation
        // message appears on the following GET.
        Assert.Equal("/Settings", saved.Headers.Location?.OriginalString);
        var page = await reader.GetStringAsync("/Settings");
        Assert.Contains("Profile settings saved.", page);
        Assert.Contains("/user/ann-reader/achievements", page);
        // SingleAsync also proves the save created exactly one profile row for the reader.
        var profile = await factory.WithAppDbAsync(db => db.UserProfiles.SingleAsync(p => p.UserId == 2));
        Assert.Equal(("Ann Reader", "223456789012345678", "Europe/Paris"), (profile.PublicProfileName, profile.DiscordUserId, profile.TimeZoneId));
        // Public visibility is stored on the NotificationSettings row, not on the profile.
        Assert.True(await factory.WithAppDbAsync(db => db.NotificationSettings.Where(s => s.UserId == 2).Select(s => s.IsProfilePublic).SingleAsync()));
    }

    [Fact]
    public async Task An_unknown_time_zone_a_malformed_discord_id_and_a_public_profile_without_a_name_are_refused_and_a_taken_slug_is_not_given_out()
    {
        using var factory = new AppFactory();
        var reader = await ReaderPastSetupAsync(factory);

        // Each refused post re-renders the page with its error, HTML-encoded so the apostrophe
        // appears as &#x27;.
        var zone = await reader.PostFormAsync("/Settings", "/Settings", ("TimeZoneId", "Mars/Olympus"));
        Assert.Contains("That time zone isn&#x27;t recognized.", await zone.Content.ReadAsStringAsync());
        // Five digits are refused, while the accepted id in the previous test has 18.
        var discord = await reader.PostFormAsync("/Settings", "/Settings", ("DiscordUserId", "12345"));
        Assert.Contains("That doesn&#x27;t look like a Discord ID.", await discord.Content.ReadAsStringAsync());
        // A whitespace-only name counts as missing once the profile is public.
        var nameless = await reader.PostFormAsync("/Settings", "/Settings", ("IsProfilePublic", "true"), ("PublicProfileName", " "));
        Assert.Contains("Enter the public profile name", await nameless.Content.ReadAsStringAsync());
        // None of the three refused posts may leave a profile row behind.
        Assert.False(await factory.WithAppDbAsync(db => db.UserProfiles.AnyAsync(p => p.UserId == 2)));

        // The admin saves the same name first, so the reader's later save must get the "-2"
        // suffix.
        var admin = await factory.AdminAsync();
        await admin.PostFormAsync("/Settings", "/Settings", ("IsProfilePublic", "true"), ("PublicProfileName", "Ann Reader"));
        await reader.PostFormAsync("/Settings", "/Settings", ("IsProfilePublic", "true"), ("PublicProfileName", "Ann Reader"));
        // Ordering by user id puts the admin (1) before the reader (2), matching the expected slug
        // order.
        var slugs = await factory.WithAppDbAsync(db => db.UserProfiles.OrderBy(p => p.UserId).Select(p => p.PublicProfileSlug).ToListAsync());
        Assert.Equal(["ann-reader", "ann-reader-2"], slugs);
    }

    [Fact]
    public async Task Content_settings_are_stored_and_change_what_the_library_shows()
    {
        using var factory = await ReaderHelpers.ReadyAsync();
        await factory.SetSettingAsync(ApplicationSetting.MangaBakaSeriesDatabasePathKey, MangaBakaTests.WriteSampleDump(factory));
        var reader = await factory.ReaderAsync();
        // Of the reader's five series, Ember Road (safe) and Glass Tide (suggestive) carry a rating; Steel Orchard is in library 2.
        async Task<string> ShownAsync(params (string, string)[] form)
        {
            // Saves the content form, then reads the number in the "All series" badge on the
            // library page. 31 is the length of the marker text, so start lands on the first
            // digit, and the count ends at the next '<'.
            await reader.PostFormAsync("/Settings/Content", "/Settings/Content", form);
            var html = await reader.GetStringAsync("/Library?view=all");
            var start = html.IndexOf("All series <span class=\"badge\">", StringComparison.Ordinal) + 31;
            return html[start..html.IndexOf('<', start)];
        }

        // Max rating "safe" hides Glass Tide, and hiding library 2 hides Steel Orchard: 5 - 2 = 3
        // shown.
        Assert.Equal("3", await ShownAsync(("SafeMode", "true"), ("SafeModeMaxContentRating", "safe"), ("HiddenLibraryIds", "2"), ("HiddenLibraryIds", "3")));
        var profile = await factory.WithAppDbAsync(db => db.UserProfiles.SingleAsync(p => p.UserId == 2));
        // SafeModeHideUnrated was not posted, so it is stored as false.
        Assert.Equal((true, false, "safe"), (profile.SafeMode, profile.SafeModeHideUnrated, profile.SafeModeMaxContentRating));
        // Libraries 2 and 3 were both posted, but only library 2 is stored.
        Assert.Equal([2], await factory.WithAppDbAsync(db => db.SafeModeHiddenLibraries.Where(h => h.UserId == 2).Select(h => h.LibraryId).ToListAsync()));
        Assert.Contains("Content settings saved.", await reader.GetStringAsync("/Settings/Content"));

        // Max "suggestive" keeps the two rated series, and hiding unrated series drops the other
        // three, leaving 2.
        Assert.Equal("2", await ShownAsync(("SafeMode", "true"), ("SafeModeMaxContentRating", "suggestive"), ("SafeModeHideUnrated", "true")));
        // With safe mode off, neither the rating limit, the unrated switch nor hidden library 2
        // filters anything, so all 5 show.
        Assert.Equal("5", await ShownAsync(("SafeMode", "false"), ("SafeModeMaxContentRating", "safe"), ("SafeModeHideUnrated", "true"), ("HiddenLibraryIds", "2")));
    }
}
