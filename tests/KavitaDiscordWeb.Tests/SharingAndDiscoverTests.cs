/*
 * Tests of the admin pages for bookmark sharing limits and for the Discover switch. Each action
 * posts a form, then reads the flash alert from the response or the stored value from
 * ApplicationSettings. The bookmark test has the reader create two shares first, so the admin's
 * usage table has a count to show.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Tests;

public class SharingAndDiscoverTests
{
    /// <summary>
    /// Returns the alert text: 13 is the length of the role="alert"&gt; marker, and the text ends
    /// at the next &lt;/div&gt;. Returns an empty string when there is no alert.
    /// </summary>
    private static string Flash(string html)
    {
        var start = html.IndexOf("role=\"alert\">", StringComparison.Ordinal);
        return start < 0 ? "" : html[(start + 13)..html.IndexOf("</div>", start, StringComparison.Ordinal)];
    }

    /// <summary>
    /// SingleOrDefault yields null for a key never written, which is how the tests show that a
    /// refused save stored nothing.
    /// </summary>
    private static Task<string?> SettingAsync(AppFactory factory, string key) =>
        factory.WithAppDbAsync(db => db.ApplicationSettings.Where(s => s.Key == key).Select(s => s.Value).SingleOrDefaultAsync());

    [Fact]
    public async Task Bookmarks_sets_the_share_cap_and_notes_switch_and_one_users_override_and_counts_each_users_shares()
    {
        using var factory = await ReaderHelpers.ReadyAsync();
        var reader = await factory.ReaderAsync();
        // Two shares by the reader make the usage table show a count of 2.
        foreach (var bookmarkId in new[] { 2, 3 })
        {
            await reader.PostJsonAsync("/my/bookmarks?handler=CreateShare", "/my/bookmarks", new { bookmarkId });
        }
        var admin = await factory.AdminAsync();

        // A cap of 0 refuses the whole form, so the notes switch is not stored either.
        var refused = await admin.PostFormAsync("/Server/Bookmarks", "/Server/Bookmarks", ("BookmarkShareCap", "0"), ("BookmarkNotesEnabled", "false"));
        Assert.Equal("Bookmark share cap must be at least 1.", Flash(await refused.Content.ReadAsStringAsync()));
        Assert.Null(await SettingAsync(factory, "bookmark_share_cap"));
        var saved = await admin.PostFormAsync("/Server/Bookmarks", "/Server/Bookmarks", ("BookmarkShareCap", "4"), ("BookmarkNotesEnabled", "false"));
        Assert.Equal("Server settings saved successfully!", Flash(await saved.Content.ReadAsStringAsync()));
        // Booleans are stored as the text "False" or "True".
        Assert.Equal(("4", "False"), (await SettingAsync(factory, "bookmark_share_cap"), await SettingAsync(factory, "bookmark_notes_enabled")));

        var capped = await admin.PostFormAsync("/Server/Bookmarks?handler=SetUserCap", "/Server/Bookmarks", ("targetUserId", "2"), ("cap", "7"));
        // Collapsing runs of whitespace to single spaces lets the table checks ignore the markup's
        // line breaks and indentation.
        var usage = Regex.Replace(await capped.Content.ReadAsStringAsync(), @"\s+", " ");
        // This is the reader's row, with 2 shares and the start of the next cell.
        Assert.Contains("reader@example.org</div></td> <td>2</td> <td>", usage);
        Assert.Contains("<td>7</td>", usage);
        Assert.Equal(7, await factory.WithAppDbAsync(db => db.UserBookmarkShareSettings.Where(s => s.UserId == 2).Select(s => s.ShareCapOverride).SingleAsync()));

        var cleared = await admin.PostFormAsync("/Server/Bookmarks?handler=SetUserCap", "/Server/Bookmarks", ("targetUserId", "2"), ("cap", ""));
        Assert.Equal("Per-user limit cleared. This user now uses the server default.", Flash(await cleared.Content.ReadAsStringAsync()));
        Assert.False(await factory.WithAppDbAsync(db => db.UserBookmarkShareSettings.AnyAsync()));
    }

    [Fact]
    public async Task Discover_settings_turn_discover_off_and_on_and_the_discover_page_follows()
    {
        using var factory = await ReaderHelpers.ReadyAsync();
        var reader = await factory.ReaderAsync();
        var admin = await factory.AdminAsync();
        Assert.Equal(HttpStatusCode.OK, (await reader.GetAsync("/Discover")).StatusCode);

        // Turning Discover off stores "False", and readers then get 404 from /Discover.
        var off = await admin.PostFormAsync("/Server/DiscoverSettings?handler=ToggleDiscover", "/Server/DiscoverSettings", ("DiscoverEnabled", "false"));
        Assert.Equal("Discover is now hidden.", Flash(await off.Content.ReadAsStringAsync()));
        Assert.Equal("False", await SettingAsync(factory, "discover_enabled"));
        Assert.Equal(HttpStatusCode.NotFound, (await reader.GetAsync("/Discover")).StatusCode);

        // Turning it back on restores the page without a restart.
        await admin.PostFormAsync("/Server/DiscoverSettings?handler=ToggleDiscover", "/Server/DiscoverSettings", ("DiscoverEnabled", "true"));
        Assert.Equal(HttpStatusCode.OK, (await reader.GetAsync("/Discover")).StatusCode);
    }
}
