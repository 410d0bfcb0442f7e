/*
 * Drives the reader-facing pages over HTTP against a Kavita database seeded with sample series,
 * libraries and bookmarks, where user 2 is the reader and user 1 the admin. The pages covered are
 * reading history and covers, bookmarks with shares and notes, the library browser, tags,
 * Discover, creator works, series detail and the recommendation cache job. Each test starts from
 * ReaderHelpers.ReadyAsync and then adds rows either to Kavita with KavitaSql or to the app
 * database with WithAppDbAsync. Tests that need MangaBaka metadata go through WithDumpAsync.
 * Discover and the cache job also start a MangaBaka API with Serve.Build and point
 * MangaBakaApiClient at it through the configure callback.
 */
using System.Net;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace KavitaDiscordWeb.Tests;

public class ReaderTests
{
    private const string Bookmarks = "/my/bookmarks";

    [Fact]
    public async Task Reading_history_shows_the_four_week_window_with_totals_pages_back_and_serves_covers()
    {
        using var factory = await ReaderHelpers.ReadyAsync();
        // One timestamp is bound to all four date columns, so the rows fall in the same week
        // whichever column the page reads.
        var now = DateTime.UtcNow;
        // The reader reads chapters 7 and 8 of series 5 now, 25 + 10 = 35 pages, which shows as
        // "35 pg". The series 3 row is 35 days old, outside the four-week window, so it only shows
        // on pageIndex=1.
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
        // Covers go through the Cover handler by file name. &amp; is the HTML-encoded ampersand in
        // the rendered link.
        Assert.Contains("/ReadingHistory?coverImage=series-5.png&amp;handler=Cover", current);

        var older = await client.GetStringAsync("/ReadingHistory?pageIndex=1");
        Assert.Contains("Steel Orchard", older);
        Assert.Contains("href=\"/ReadingHistory?pageIndex=0\"", older);
        Assert.DoesNotContain("Ember Road", older);

        var cover = await client.GetAsync("/ReadingHistory?handler=Cover&coverImage=series-5.png");
        Assert.Equal("image/png", cover.Content.Headers.ContentType?.MediaType);
        // A cover name containing ".." gets 404. series-4.png also gets 404 for this reader, just
        // as series 4's detail page does later in this class.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/ReadingHistory?handler=Cover&coverImage=../kavita.db")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/ReadingHistory?handler=Cover&coverImage=series-4.png")).StatusCode);
    }

    [Fact]
    public async Task Bookmarks_are_grouped_per_series_with_their_images_and_only_the_owner_gets_them()
    {
        using var factory = await ReaderHelpers.ReadyAsync();
        var client = await factory.ReaderAsync();

        // The seeded bookmarks give the reader three pages across two series.
        var html = await client.GetStringAsync(Bookmarks);
        Assert.Contains("<strong>3</strong> saved pages across", html);
        Assert.Contains("Glass Tide", html);
        Assert.Contains("Low Water", html);
        Assert.Contains("/ReadingHistory?coverImage=series-6.png&amp;handler=Cover", html);

        // Images are fetched by bookmark id. Another user's id answers 404, the same answer as a
        // missing one.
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
        // Asking again for the same bookmark returns the same URL and leaves shareCount at 1, so
        // an active share is reused rather than duplicated.
        var again = await client.PostJsonAsync(Bookmarks + "?handler=CreateShare", Bookmarks, new { bookmarkId = 2 });
        Assert.Equal(shareUrl, again.GetProperty("shareUrl").GetString());
        Assert.Equal(1, again.GetProperty("shareCount").GetInt32());
        Assert.Contains(new Uri(shareUrl).AbsolutePath, await client.GetStringAsync(Bookmarks));

        var path = new Uri(shareUrl).AbsolutePath;
        // factory.Client() has no session, so it stands for anyone holding the link.
        var visitor = factory.Client();
        var shared = await visitor.GetStringAsync(path);
        Assert.Contains("Glass Tide", shared);
        Assert.Contains("Page 12", shared);
        Assert.Equal("image/png", (await visitor.GetAsync(path + "?handler=Image")).Content.Headers.ContentType?.MediaType);

        var revoked = await client.PostJsonAsync(Bookmarks + "?handler=RevokeShare", Bookmarks, new { bookmarkId = 2 });
        Assert.False(revoked.GetProperty("hasActiveShare").GetBoolean());
        // GetStringAsync throws on a non-success status, so the "unavailable" page is served with
        // a success code, while its image answers 404. An unknown token gives the same page.
        Assert.Contains("Shared bookmark unavailable", await visitor.GetStringAsync(path));
        Assert.Equal(HttpStatusCode.NotFound, (await visitor.GetAsync(path + "?handler=Image")).StatusCode);
        Assert.Contains("Shared bookmark unavailable", await visitor.GetStringAsync("/bookmark-share/no-such-token"));
    }

    [Fact]
    public async Task New_shares_are_refused_past_the_cap_where_the_library_blocks_sharing_and_for_others_bookmarks()
    {
        using var factory = await ReaderHelpers.ReadyAsync();
        // With a server cap of 1, the second distinct bookmark is refused. That refusal reports in
        // "message", while the block and the foreign bookmark below report in "error".
        await factory.SetSettingAsync("bookmark_share_cap", "1");
        var client = await factory.ReaderAsync();

        Assert.True((await client.PostJsonAsync(Bookmarks + "?handler=CreateShare", Bookmarks, new { bookmarkId = 2 })).GetProperty("success").GetBoolean());
        var overCap = await client.PostJsonAsync(Bookmarks + "?handler=CreateShare", Bookmarks, new { bookmarkId = 3 });
        Assert.False(overCap.GetProperty("success").GetBoolean());
        Assert.Contains("up to 1 bookmark shares", overCap.GetProperty("message").GetString());

        // A per-user override lifts the server cap; a library that blocks sharing still refuses.
        await factory.WithAppDbAsync(db =>
        {
            // The override for user 2 and the block on library 1 are saved in one
            // SaveChangesAsync. The lambda returns that task for WithAppDbAsync to await.
            db.UserBookmarkShareSettings.Add(new UserBookmarkShareSetting { UserId = 2, ShareCapOverride = 5, CreatedAt = DateTime.UtcNow });
            db.LibraryPathMappings.Add(new LibraryPathMapping { LibraryId = 1, BlockOutsideSharing = true, CreatedAtUtc = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });
        // Bookmark 3 still succeeds after the block is added, so it lies outside library 1.
        // Bookmarks 1 and 2 do not, and the block also makes the share for bookmark 2 that already
        // exists unavailable.
        Assert.True((await client.PostJsonAsync(Bookmarks + "?handler=CreateShare", Bookmarks, new { bookmarkId = 3 })).GetProperty("success").GetBoolean());
        var blocked = await client.PostJsonAsync(Bookmarks + "?handler=CreateShare", Bookmarks, new { bookmarkId = 1 });
        Assert.Contains("blocked outside sharing", blocked.GetProperty("error").GetString());
        var shareUrl = await factory.WithAppDbAsync(db => db.BookmarkShares.Where(s => s.BookmarkId == 2).Select(s => s.ShareToken).SingleAsync());
        Assert.Contains("Shared bookmark unavailable", await factory.Client().GetStringAsync("/bookmark-share/" + shareUrl));

        // Bookmark 4 is the admin's, and creating a share for it reads as "Bookmark not found".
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
        // The markdown is stored trimmed but otherwise as typed, script text included. Only the
        // rendered noteHtml drops the script, and the bookmarks page shows the same rendered HTML.
        Assert.Equal("**Tide** <script>alert(1)</script>", saved.GetProperty("noteMarkdown").GetString());
        var noteHtml = saved.GetProperty("noteHtml").GetString();
        Assert.Contains("<strong>Tide</strong>", noteHtml);
        Assert.DoesNotContain("<script>", noteHtml);
        Assert.Contains("<strong>Tide</strong>", await client.GetStringAsync(Bookmarks));

        // 1001 characters is one over the limit.
        var tooLong = await client.PostJsonAsync(Bookmarks + "?handler=SaveNote", Bookmarks, new { bookmarkId = 2, note = new string('a', 1001) });
        Assert.Contains("limited to 1000 characters", tooLong.GetProperty("message").GetString());

        // A note of only whitespace deletes the row rather than storing an empty note, so
        // BookmarkNotes ends at 0.
        var cleared = await client.PostJsonAsync(Bookmarks + "?handler=SaveNote", Bookmarks, new { bookmarkId = 2, note = " " });
        Assert.False(cleared.GetProperty("hasNote").GetBoolean());
        Assert.Equal(0, await factory.WithAppDbAsync(db => db.BookmarkNotes.CountAsync()));
    }

    /// <summary>
    /// Collapses every run of whitespace to one space, so "a\n   b" becomes "a b". Assertions
    /// spanning attributes or text split across lines can then match.
    /// </summary>
    private static string Flat(string html) => System.Text.RegularExpressions.Regex.Replace(html, @"\s+", " ");

    /// <summary>
    /// User 2 reads 40 pages of series 6 chapter 9 and user 1 reads 40 pages of series 1 chapter 1.
    /// The caller binds $now.
    /// </summary>
    private const string ReaderProgressSql = """
        INSERT INTO AppUserProgresses (AppUserId, SeriesId, VolumeId, ChapterId, PagesRead, Created, LastModified, CreatedUtc, LastModifiedUtc)
        VALUES (2, 6, 6, 9, 40, $now, $now, $now, $now), (1, 1, 1, 1, 40, $now, $now, $now, $now);
        """;

    /// <summary>The program on the sample MangaBaka dump, the reader having read Glass Tide and the admin Harbor Lights.</summary>
    private static async Task<AppFactory> WithDumpAsync(Action<AppFactory>? configure = null)
    {
        // configure is passed through to ReadyAsync, so callers can set configuration such as the
        // MangaBaka API URL.
        var factory = await ReaderHelpers.ReadyAsync(configure);
        factory.KavitaSql(ReaderProgressSql, ("$now", DateTime.UtcNow));
        // WriteSampleDump writes the dump and returns its path, which becomes the dump setting.
        await factory.SetSettingAsync(ApplicationSetting.MangaBakaSeriesDatabasePathKey, MangaBakaTests.WriteSampleDump(factory));
        return factory;
    }

    [Fact]
    public async Task Library_shows_shelves_and_a_paged_browser_of_the_readers_libraries_only_and_safe_mode_hides_rated_series()
    {
        using var factory = await WithDumpAsync();
        // Sixty more series in the comics library, so the browser has a second page.
        factory.KavitaSql("""
            WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 60)
            INSERT INTO Series (Id, Name, NormalizedName, SortName, CreatedUtc, Created, LastChapterAddedUtc, LastFolderScannedUtc,
              LastModifiedUtc, LastModified, LibraryId, Format, AvgHoursToRead, MinHoursToRead, MaxHoursToRead, Pages, WordCount,
              AniListId, HardcoverId, MalId, MangaBakaId, MetronId)
            SELECT 100 + i, printf('Zine %02d', i), printf('zine%02d', i), printf('Zine %02d', i), '2026-01-01', '2026-01-01', '2026-01-01',
              '2026-01-01', '2026-01-01', '2026-01-01', 2, 1, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 FROM n;
            """);
        var client = await factory.ReaderAsync();

        var shelves = await client.GetStringAsync("/Library");
        Assert.Contains("Continue reading", shelves);
        Assert.Contains("Ember Road", shelves);
        Assert.DoesNotContain("Quiet Lantern", shelves);
        // Each library on the shelves links into the browser filtered to that library.
        Assert.Contains("/Library?view=all&amp;library=1", shelves);

        var firstPage = await client.GetStringAsync("/Library?view=all");
        Assert.Contains("Showing 1–60 of 65", firstPage);
        Assert.Contains("browsePage=2", firstPage);
        Assert.Contains("Showing 61–65 of 65", await client.GetStringAsync("/Library?view=all&browsePage=2"));
        // q filters by name, and only Glass Tide matches "glass".
        Assert.Contains("Showing 1–1 of 1", await client.GetStringAsync("/Library?view=all&q=glass"));
        // A library outside the reader's scope falls back to all of theirs.
        Assert.Contains("of 65", await client.GetStringAsync("/Library?view=all&library=3"));
        var started = await client.GetStringAsync("/Library?view=all&status=started&sort=rating");
        Assert.Contains("Showing 1–3 of 3", started);
        Assert.DoesNotContain("Ember Road", started);

        await factory.WithScopeAsync(async provider =>
        {
            // Sets user 2's safe-mode preference. WithScopeAsync expects a result, hence the 0.
            await provider.GetRequiredService<SafeModeService>().SetPreferenceAsync(2, new SafeModePreference(true, false, "safe"));
            return 0;
        });
        // With safe mode on, Glass Tide drops out of library 1 while Ember Road stays.
        var safe = await client.GetStringAsync("/Library?view=all&library=1");
        Assert.Contains("Ember Road", safe);
        Assert.DoesNotContain("Glass Tide", safe);
    }

    [Fact]
    public async Task Tags_list_genres_and_themes_with_counts_and_a_tag_page_intersects_refines_and_drops_tags()
    {
        using var factory = await WithDumpAsync();
        var client = await factory.ReaderAsync();

        var index = await client.GetStringAsync("/Tags");
        // The index lists each tag with its series count, three for Adventure, as a link to the
        // query form of the tag page.
        Assert.Contains("<a class=\"tag-link\" href=\"/Tag?with=adventure\">Adventure <span class=\"badge\">3</span>", index);
        Assert.Contains("<h2>Setting</h2>", index);
        Assert.Contains("Road Trip", index);

        // The path form /Tag/{slug} selects one tag. Refining links move it into the with list and
        // append the other tag.
        var single = Flat(await client.GetStringAsync("/Tag/slice-of-life"));
        Assert.Contains("Showing 1–2 of 2", single);
        Assert.Contains("href=\"/Tag?with=slice-of-life,adventure\"", single);

        // A tag in the path and one in with are intersected, leaving only Ember Road.
        var both = Flat(await client.GetStringAsync("/Tag/slice-of-life?with=adventure"));
        Assert.Contains("Showing 1–1 of 1", both);
        Assert.Contains("Ember Road", both);
        // The × of the tag that came in the path leaves it out of the link.
        Assert.Contains("href=\"/Tag?with=adventure\" title=\"Remove Slice of Life\"", both);
        // Removing either tag gives a link holding only the other, whichever form it came in.
        Assert.Contains("href=\"/Tag?with=slice-of-life\" title=\"Remove Adventure\"", both);

        // An unknown slug answers 404 rather than an empty list.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Tag/no-such-tag")).StatusCode);
    }

    [Fact]
    public async Task Discover_groups_readers_also_like_answers_bands_the_highest_rated_and_shows_popularity_unless_turned_off()
    {
        var dump = Path.Combine(Directory.CreateTempSubdirectory("kdw-mangabaka-").FullName, "mangabaka.sqlite");
        StandIns.MangaBakaDb.Create(dump, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-mangabaka.sql")));
        // The API server binds a free loopback port. The factory's MangaBaka base URL is its first
        // URL plus /mangabaka/api/.
        await using var site = StandIns.Serve.Build(["--urls", "http://127.0.0.1:0", "--mangabaka-db", dump]);
        await site.StartAsync();
        using var factory = await WithDumpAsync(app => app.Settings[MangaBakaApiClient.BaseUrlConfigKey] = site.Urls.First() + "/mangabaka/api/");
        var client = await factory.ReaderAsync();

        var page = await client.GetStringAsync("/Discover");
        // Recommendations are grouped under the series the reader has read, here Glass Tide from
        // ReaderProgressSql.
        Assert.Contains("Because you read <a href=\"/SeriesDetail?id=6\">Glass Tide</a>", page);
        Assert.Contains("href=\"/SeriesDetail?id=5\"", page);
        // &#x2013; is the encoded en dash of the 85–89 rating band, whose badge counts one series.
        Assert.Contains("85&#x2013;89 <span class=\"badge\">1</span>", page);
        Assert.Contains("Salt Letters", page);
        // One page visit leaves exactly one cache row, recording five recommendations.
        Assert.Equal(5, await factory.WithAppDbAsync(db => db.MangaBakaReadersAlsoLikeCaches.Select(row => row.RecommendationCount).SingleAsync()));

        // rating=85 narrows to the 85–89 band, where one series rated 88 remains.
        var band = await client.GetStringAsync("/Discover?rating=85&sort=newest");
        Assert.Contains("Rated 88", band);
        Assert.Contains("Showing 1–1 of 1", band);
        Assert.Contains("Most popular manhwa over the past week", await client.GetStringAsync("/Discover?popularity=1w&type=manhwa"));
        // Keeps only the markup after the popular section opens, so the orderings below compare
        // positions inside that shelf.
        async Task<string> ShelfAsync(string query) => (await client.GetStringAsync("/Discover?" + query)).Split("<section id=\"popular\"")[1];
        var day = await ShelfAsync("popularity=1d");
        var year = await ShelfAsync("popularity=1y");
        // The day and year windows rank Quiet Lantern and Harbor Lights differently, so the window
        // changes the order.
        Assert.True(day.IndexOf("Quiet Lantern") < day.IndexOf("Harbor Lights") && day.IndexOf("Harbor Lights") < day.IndexOf("Ember Road"), day);
        Assert.True(year.IndexOf("Harbor Lights") < year.IndexOf("Quiet Lantern") && year.IndexOf("Quiet Lantern") < year.IndexOf("Ember Road"), year);
        // Index 1 after splitting on the card-name class is the first card, so Ember Road leads
        // the six-month shelf.
        Assert.StartsWith(">Ember Road<", (await ShelfAsync("popularity=6mo")).Split("class=\"lib-card-name\"")[1]);
        // The type filter applies to the popularity shelf too.
        var manhwa = await ShelfAsync("popularity=1y&type=manhwa");
        Assert.Contains("Steel Orchard", manhwa);
        Assert.DoesNotContain("Harbor Lights", manhwa);

        // Turning Discover off removes the page, which then answers 404.
        await factory.SetSettingAsync("discover_enabled", "false");
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Discover")).StatusCode);
    }

    [Fact]
    public async Task Creator_works_lists_the_dumps_works_linked_to_series_in_the_readers_scope()
    {
        using var factory = await WithDumpAsync();
        var client = await factory.ReaderAsync();

        await client.GetStringAsync("/CreatorWorks?name=aoi%20minato");
        var page = await client.GetStringAsync("/CreatorWorks?name=aoi%20minato");
        Assert.Contains("<h1 b-i9tf27xpir>Aoi Minato</h1>", page);
        // Of the creator's three works in the dump, only one is counted as available in Kavita.
        Assert.Contains("1 of 3 works available in Kavita", page);
        Assert.Contains("<a b-i9tf27xpir href=\"/SeriesDetail?id=5\">Ember Road</a>", page);
        Assert.Contains("/ReadingHistory?coverImage=series-5.png&amp;handler=Cover", page);
        // The list order is Salt Letters, then Ember Road, then Harbor Lights.
        Assert.True(page.IndexOf("Salt Letters") < page.IndexOf("Ember Road") && page.IndexOf("Ember Road") < page.IndexOf("Harbor Lights"));
    }

    [Fact]
    public async Task Series_detail_shows_progress_readers_who_share_and_the_metadata_match_but_not_series_outside_the_readers_libraries()
    {
        using var factory = await WithDumpAsync();
        var client = await factory.ReaderAsync();

        var page = await client.GetStringAsync("/SeriesDetail?id=1");
        Assert.Contains("<h1>Harbor Lights</h1>", page);
        // The reader's progress counts chapters, two of three for Harbor Lights.
        Assert.Contains("Your progress: 2 of 3 chapters", page);
        // The admin's progress row on series 1 from ReaderProgressSql puts the admin on this page.
        Assert.Contains("admin", page);
        // The Kavita link is built from the KavitaBaseUrlKey set in ReadyAsync, plus the library
        // and series ids.
        Assert.Contains("http://kavita.example.org/library/1/series/1", page);
        var matched = await client.GetStringAsync("/SeriesDetail?id=5");
        Assert.Contains("Rated 88", matched);
        // The creator's name is URL-encoded in the link, with the space as %20.
        Assert.Contains("href=\"/CreatorWorks?name=Aoi%20Minato\"", matched);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/SeriesDetail?id=4")).StatusCode);
        // The same series answers 404 to the reader but 200 to the admin, so access follows the
        // user's libraries.
        Assert.Equal(HttpStatusCode.OK, (await (await factory.AdminAsync()).GetAsync("/SeriesDetail?id=4")).StatusCode);
    }

    [Fact]
    public async Task The_recommendation_cache_refresh_job_fills_the_readers_also_like_cache_and_leaves_fresh_seeds_alone()
    {
        var dump = Path.Combine(Directory.CreateTempSubdirectory("kdw-mangabaka-").FullName, "mangabaka.sqlite");
        StandIns.MangaBakaDb.Create(dump, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-mangabaka.sql")));
        await using var site = StandIns.Serve.Build(["--urls", "http://127.0.0.1:0", "--mangabaka-db", dump]);
        await site.StartAsync();
        using var factory = await WithDumpAsync(app => app.Settings[MangaBakaApiClient.BaseUrlConfigKey] = site.Urls.First() + "/mangabaka/api/");
        // The Replace turns the reader row into an admin row for series 4, added on top of the
        // rows WithDumpAsync inserted.
        factory.KavitaSql(ReaderProgressSql.Replace("(2, 6, 6, 9", "(1, 4, 4, 6"), ("$now", DateTime.UtcNow));

        var admin = await factory.AdminAsync();
        // Posts RunJob, then polls JobStatus every 200 ms for this job's entry. It returns the
        // message on "succeeded" or after attempt 100, about 100 × 200 ms = 20 s of waiting, so a
        // stalled job shows up as a wrong message in the assertion.
        async Task<string> RunFromCronAsync()
        {
            await admin.PostFormAsync("/Server/Cron?handler=RunJob", "/Server/Cron", ("jobKey", ApplicationSetting.DiscoverCacheRefreshCronKey));
            for (var attempt = 0; ; attempt++)
            {
                var status = System.Text.Json.JsonDocument.Parse(await admin.GetStringAsync("/Server/Cron?handler=JobStatus")).RootElement
                    .GetProperty("jobs").EnumerateArray().Single(job => job.GetProperty("key").GetString() == ApplicationSetting.DiscoverCacheRefreshCronKey);
                if (status.GetProperty("state").GetString() == "succeeded" || attempt == 100)
                {
                    return status.GetProperty("message").GetString()!;
                }
                await Task.Delay(200);
            }
        }

        Assert.Equal("Fetched 2 recommendation set(s); 0 failed.", await RunFromCronAsync());
        var rows = await factory.WithAppDbAsync(db => db.MangaBakaReadersAlsoLikeCaches.OrderBy(row => row.SeedMangaBakaSeriesId).ToListAsync());
        // Two seeds are cached, with MangaBaka ids 110 and 112. The second row's results include
        // series 111.
        Assert.Equal([110, 112], rows.Select(row => row.SeedMangaBakaSeriesId));
        Assert.Contains("\"mangaBakaSeriesId\":111", rows[1].ResultsJson);

        // A second run finds both seeds already cached and fetches none.
        Assert.Equal("Fetched 0 recommendation set(s); 0 failed.", await RunFromCronAsync());
    }
}
