using System.Net;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Tests;

public class ReaderTests
{
    private const string Bookmarks = "/my/bookmarks";

    [Fact]
    public async Task Reading_history_shows_the_four_week_window_with_totals_pages_back_and_serves_covers()
    {
        using var factory = await ReaderHelpers.ReadyAsync();
        var now = DateTime.UtcNow;
        factory.KavitaSql("""
            INSERT INTO AppUserProgresses (AppUserId, SeriesId, VolumeId, ChapterId, PagesRead, Created, LastModified, CreatedUtc, LastModifiedUtc)
            VALUES (2, 5, 5, 7, 25, $now, $now, $now, $now), (2, 5, 5, 8, 10, $now, $now, $now, $now), (2, 3, 3, 5, 24, $old, $old, $old, $old);
            """, ("$now", now), ("$old", now.AddDays(-35)));
        var client = await factory.ReaderAsync();

        var current = await client.GetStringAsync("/ReadingHistory");
        Assert.Contains("This Week", current);
        Assert.Contains("Ember Road", current);
        Assert.Contains("35 pg", current);
        Assert.Contains("href=\"/ReadingHistory?pageIndex=1\"", current);
        Assert.Contains("/ReadingHistory?coverImage=series-5.png&amp;handler=Cover", current);

        var older = await client.GetStringAsync("/ReadingHistory?pageIndex=1");
        Assert.Contains("Steel Orchard", older);
        Assert.Contains("href=\"/ReadingHistory?pageIndex=0\"", older);
        Assert.DoesNotContain("Ember Road", older);

        var cover = await client.GetAsync("/ReadingHistory?handler=Cover&coverImage=series-5.png");
        Assert.Equal("image/png", cover.Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/ReadingHistory?handler=Cover&coverImage=../kavita.db")).StatusCode);
    }

    [Fact]
    public async Task Bookmarks_are_grouped_per_series_with_their_images_and_only_the_owner_gets_them()
    {
        using var factory = await ReaderHelpers.ReadyAsync();
        var client = await factory.ReaderAsync();

        var html = await client.GetStringAsync(Bookmarks);
        Assert.Contains("<strong>3</strong> saved pages across", html);
        Assert.Contains("Glass Tide", html);
        Assert.Contains("Low Water", html);
        Assert.Contains("/ReadingHistory?coverImage=series-6.png&amp;handler=Cover", html);

        var image = await client.GetAsync(Bookmarks + "?handler=Image&id=2");
        Assert.Equal("image/png", image.Content.Headers.ContentType?.MediaType);
        // Bookmark 4 is the admin's.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(Bookmarks + "?handler=Image&id=4")).StatusCode);
    }

    [Fact]
    public async Task A_share_link_is_reused_while_active_shown_to_anyone_and_unavailable_once_revoked()
    {
        using var factory = await ReaderHelpers.ReadyAsync();
        var client = await factory.ReaderAsync();

        var created = await client.PostJsonAsync(Bookmarks + "?handler=CreateShare", Bookmarks, new { bookmarkId = 2 });
        var shareUrl = created.GetProperty("shareUrl").GetString()!;
        var again = await client.PostJsonAsync(Bookmarks + "?handler=CreateShare", Bookmarks, new { bookmarkId = 2 });
        Assert.Equal(shareUrl, again.GetProperty("shareUrl").GetString());
        Assert.Equal(1, again.GetProperty("shareCount").GetInt32());
        Assert.Contains(new Uri(shareUrl).AbsolutePath, await client.GetStringAsync(Bookmarks));

        var path = new Uri(shareUrl).AbsolutePath;
        var visitor = factory.Client();
        var shared = await visitor.GetStringAsync(path);
        Assert.Contains("Glass Tide", shared);
        Assert.Contains("Page 12", shared);
        Assert.Equal("image/png", (await visitor.GetAsync(path + "?handler=Image")).Content.Headers.ContentType?.MediaType);

        var revoked = await client.PostJsonAsync(Bookmarks + "?handler=RevokeShare", Bookmarks, new { bookmarkId = 2 });
        Assert.False(revoked.GetProperty("hasActiveShare").GetBoolean());
        Assert.Contains("Shared bookmark unavailable", await visitor.GetStringAsync(path));
        Assert.Equal(HttpStatusCode.NotFound, (await visitor.GetAsync(path + "?handler=Image")).StatusCode);
        Assert.Contains("Shared bookmark unavailable", await visitor.GetStringAsync("/bookmark-share/no-such-token"));
    }

    [Fact]
    public async Task New_shares_are_refused_past_the_cap_where_the_library_blocks_sharing_and_for_others_bookmarks()
    {
        using var factory = await ReaderHelpers.ReadyAsync();
        await factory.SetSettingAsync("bookmark_share_cap", "1");
        var client = await factory.ReaderAsync();

        Assert.True((await client.PostJsonAsync(Bookmarks + "?handler=CreateShare", Bookmarks, new { bookmarkId = 2 })).GetProperty("success").GetBoolean());
        var overCap = await client.PostJsonAsync(Bookmarks + "?handler=CreateShare", Bookmarks, new { bookmarkId = 3 });
        Assert.False(overCap.GetProperty("success").GetBoolean());
        Assert.Contains("up to 1 bookmark shares", overCap.GetProperty("message").GetString());

        // A per-user override lifts the server cap; a library that blocks sharing still refuses.
        await factory.WithAppDbAsync(db =>
        {
            db.UserBookmarkShareSettings.Add(new UserBookmarkShareSetting { UserId = 2, ShareCapOverride = 5, CreatedAt = DateTime.UtcNow });
            db.LibraryPathMappings.Add(new LibraryPathMapping { LibraryId = 1, BlockOutsideSharing = true, CreatedAtUtc = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });
        Assert.True((await client.PostJsonAsync(Bookmarks + "?handler=CreateShare", Bookmarks, new { bookmarkId = 3 })).GetProperty("success").GetBoolean());
        var blocked = await client.PostJsonAsync(Bookmarks + "?handler=CreateShare", Bookmarks, new { bookmarkId = 1 });
        Assert.Contains("blocked outside sharing", blocked.GetProperty("error").GetString());
        var shareUrl = await factory.WithAppDbAsync(db => db.BookmarkShares.Where(s => s.BookmarkId == 2).Select(s => s.ShareToken).SingleAsync());
        Assert.Contains("Shared bookmark unavailable", await factory.Client().GetStringAsync("/bookmark-share/" + shareUrl));

        var foreign = await client.PostJsonAsync(Bookmarks + "?handler=CreateShare", Bookmarks, new { bookmarkId = 4 });
        Assert.Equal("Bookmark not found", foreign.GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_note_is_saved_as_sanitised_markdown_refused_over_1000_characters_and_cleared_when_blank()
    {
        using var factory = await ReaderHelpers.ReadyAsync();
        var client = await factory.ReaderAsync();

        var saved = await client.PostJsonAsync(Bookmarks + "?handler=SaveNote", Bookmarks,
            new { bookmarkId = 2, note = "  **Tide** <script>alert(1)</script>  " });
        Assert.Equal("**Tide** <script>alert(1)</script>", saved.GetProperty("noteMarkdown").GetString());
        var noteHtml = saved.GetProperty("noteHtml").GetString();
        Assert.Contains("<strong>Tide</strong>", noteHtml);
        Assert.DoesNotContain("<script>", noteHtml);
        Assert.Contains("<strong>Tide</strong>", await client.GetStringAsync(Bookmarks));

        var tooLong = await client.PostJsonAsync(Bookmarks + "?handler=SaveNote", Bookmarks, new { bookmarkId = 2, note = new string('a', 1001) });
        Assert.Contains("limited to 1000 characters", tooLong.GetProperty("message").GetString());

        var cleared = await client.PostJsonAsync(Bookmarks + "?handler=SaveNote", Bookmarks, new { bookmarkId = 2, note = " " });
        Assert.False(cleared.GetProperty("hasNote").GetBoolean());
        Assert.Equal(0, await factory.WithAppDbAsync(db => db.BookmarkNotes.CountAsync()));
    }
}
