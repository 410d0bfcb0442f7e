/*
 * Exercises the MangaBaka metadata features against a small SQLite dump built from a bundled SQL
 * script: matching by id and title, the per-series metadata cache, manual overrides that follow
 * merges, managed downloads and manually supplied dump files. WriteSampleDump places the dump
 * under the factory's folder. StartDownloadSiteAsync serves that dump over local HTTP and points
 * the factory's download and checksum URL settings at it. WaitForSettingAsync polls the app
 * database for settings that the background worker writes. Tests that rely on the worker start the
 * app and then poll, because the worker downloads on its own schedule rather than inside a
 * request.
 */
using System.Net;
using System.Text.Json;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using StandIns;
using LookupItem = KavitaDiscordWeb.Services.MangaBakaMetadataService.SeriesMetadataLookupItem;

namespace KavitaDiscordWeb.Tests;

public class MangaBakaTests
{
    /// <summary>Writes the sample MangaBaka dump into the factory's folder and returns its path.</summary>
    internal static string WriteSampleDump(AppFactory factory, string name = "mangabaka.sqlite")
    {
        // The dump goes into a dumps subfolder, apart from the data/mangabaka folder the managed
        // download writes to, so tests can tell the two paths apart.
        var path = Path.Combine(factory.Folder, "dumps", name);
        // The SQL script sits next to the test assembly and is read on each call;
        // MangaBakaDb.Create runs it into a SQLite file at the given path.
        MangaBakaDb.Create(path, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-mangabaka.sql")));
        return path;
    }

    /// <summary>
    /// Starts the MangaBaka download stand-in on a free port serving <paramref name="dumpPath"/> and points
    /// the factory's download settings at it.
    /// </summary>
    internal static async Task<WebApplication> StartDownloadSiteAsync(AppFactory factory, string dumpPath, Action<WebApplication>? extra = null)
    {
        // Port 0 lets the operating system pick a free port. The real address is known only after
        // the site has started, which is why Urls is read after StartAsync. The --mangabaka-db
        // argument names the file the site serves.
        var site = Serve.Build(["--urls", "http://127.0.0.1:0", "--mangabaka-db", dumpPath]);
        // Extra routes are mapped here, before StartAsync, so they exist once the site begins
        // serving.
        extra?.Invoke(site);
        await site.StartAsync();
        var baseUrl = site.Urls.First();
        // Both URLs go into the factory's settings, so the app's downloader fetches the archive
        // and its checksum from this local site.
        factory.Settings[MangaBakaMetadataService.DownloadUrlConfigKey] = baseUrl + MangaBakaHost.ArchivePath;
        factory.Settings[MangaBakaMetadataService.ChecksumUrlConfigKey] = baseUrl + MangaBakaHost.ChecksumPath;
        return site;
    }

    internal static async Task<string?> WaitForSettingAsync(AppFactory factory, string key)
    {
        // Polls up to 150 times with 200 ms pauses, about 30 seconds in all, because the worker
        // writes these settings in the background; null means the key never appeared in that time.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            // Each attempt queries again, so a row the worker commits between polls is found on
            // the next attempt.
            var value = await factory.WithAppDbAsync(db => db.ApplicationSettings.Where(s => s.Key == key).Select(s => s.Value).FirstOrDefaultAsync());
            if (value is not null)
            {
                return value;
            }

            await Task.Delay(200);
        }

        return null;
    }

    [Fact]
    public async Task Matches_series_by_merged_id_source_id_and_title_and_skips_deleted_rows()
    {
        using var factory = new AppFactory();
        await factory.SetSettingAsync(ApplicationSetting.MangaBakaSeriesDatabasePathKey, WriteSampleDump(factory));

        // Each lookup item carries one kind of key: a MangaBaka id, a MAL id or a series name. The
        // result is keyed by SeriesId and leaves out items that have no match.
        var matches = await factory.WithScopeAsync(provider => provider.GetRequiredService<MangaBakaMetadataService>().FindMatchesAsync(
        [
            new LookupItem { SeriesId = 1, MangaBakaId = 104 },
            new LookupItem { SeriesId = 2, MalId = 6102 },
            new LookupItem { SeriesId = 3, SeriesName = "steel-orchard!" },
            new LookupItem { SeriesId = 4, SeriesName = "Nothing Like It" },
            new LookupItem { SeriesId = 5, SeriesName = "Minato no Hikari" },
        ]));

        // Series 1 asked for id 104 but gets 101, so the lookup follows 104's merge to the
        // surviving series and still reports the match as by MangaBaka ID.
        Assert.Equal(101, matches[1].Id);
        Assert.Equal("MangaBaka ID", matches[1].MatchMethod);
        Assert.Equal(102, matches[2].Id);
        // The lower-case, hyphenated name with a trailing "!" still finds 103, and the match is
        // reported as a normalized-title match.
        Assert.Equal(103, matches[3].Id);
        Assert.Equal("Normalized Title", matches[3].MatchMethod);
        // Series 4's name matches nothing, so it has no entry at all rather than a null one.
        Assert.False(matches.ContainsKey(4));
        // Series 5 is found through the name "Minato no Hikari", yet the returned Title is "Harbor
        // Lights": with no preferred languages saved, the title shown is not the name that
        // matched.
        Assert.Equal(101, matches[5].Id);
        Assert.Equal("Harbor Lights", matches[5].Title);
    }

    [Fact]
    public async Task The_cache_refresh_stores_a_row_per_read_series_and_only_redoes_changed_ones()
    {
        using var factory = new AppFactory();
        // Start-up jobs are allowed to finish first, so their own cache work does not overlap the
        // refreshes counted here.
        await factory.WaitForStartupJobsAsync();
        await factory.SetSettingAsync(ApplicationSetting.MangaBakaSeriesDatabasePathKey, WriteSampleDump(factory));

        Task<SeriesMetadataCacheService.RefreshSeriesMetadataCacheResult> RefreshAsync() =>
            factory.WithScopeAsync(provider => provider.GetRequiredService<SeriesMetadataCacheService>().RefreshCacheAsync());

        // The first lookup builds the dump's indexes and lookup tables, which changes a manual
        // dump's size and so its version once.
        var first = await RefreshAsync();
        // This middle refresh absorbs the one-time version change; only the third refresh is
        // expected to find nothing to redo.
        await RefreshAsync();
        var second = await RefreshAsync();
        var cached = await factory.WithScopeAsync(provider => provider.GetRequiredService<SeriesMetadataCacheService>().GetCachedMatchesAsync([1, 2, 3]));

        // The first run sees three candidate series and refreshes all three. The third run
        // refreshes none, because neither the series nor the dump's version changed after the
        // second run.
        Assert.Equal((3, 3), (first.CandidateSeriesCount, first.RefreshedSeriesCount));
        Assert.Equal(0, second.RefreshedSeriesCount);
        Assert.Equal((101, "releasing"), (cached[1].MangaBakaSeriesId, cached[1].Status));
        Assert.Equal(102, cached[2].MangaBakaSeriesId);
        Assert.Equal(103, cached[3].MangaBakaSeriesId);
        // The stored rows agree with the lookups: all three are saved with HasMatch set.
        Assert.Equal(3, await factory.WithAppDbAsync(db => db.SeriesMetadataCache.CountAsync(row => row.HasMatch)));
    }

    [Fact]
    public async Task An_override_is_checked_against_the_dump_and_merged_matches_resolve_to_the_surviving_series()
    {
        using var factory = new AppFactory();
        await factory.SetSettingAsync(ApplicationSetting.MangaBakaSeriesDatabasePathKey, WriteSampleDump(factory));

        var resolved = await factory.WithScopeAsync(async provider =>
        {
            var resolver = provider.GetRequiredService<SeriesMangaBakaResolver>();
            // 105 is refused with InvalidOperationException; the download test shows the dump
            // returns no series for 105, so an override has to name an id the dump knows.
            await Assert.ThrowsAsync<InvalidOperationException>(() => resolver.SetOverrideAsync(1, 105, userId: 1));
            // 104 is accepted. With followMerges the resolution reports 101, the series 104 was
            // merged into, and it is still marked as a manual override.
            await resolver.SetOverrideAsync(1, 104, userId: 1);
            return await resolver.ResolveAsync([1], followMerges: true);
        });

        Assert.Equal(new MangaBakaResolution(1, 101, MangaBakaMatchSource.ManualOverride), resolved[1]);
    }

    [Fact]
    public async Task With_no_dump_yet_the_worker_downloads_and_verifies_it_without_a_click()
    {
        using var factory = new AppFactory();
        await using var site = await StartDownloadSiteAsync(factory, WriteSampleDump(factory));
        // Creating the client starts the host and its worker; nothing in this test asks for a
        // download.
        factory.CreateClient();

        // The checksum is awaited first and the path is read only once the checksum exists;
        // otherwise path stays null and the assertion below fails.
        var path = await WaitForSettingAsync(factory, ApplicationSetting.MangaBakaSeriesDatabaseChecksumKey) is not null
            ? await WaitForSettingAsync(factory, ApplicationSetting.MangaBakaSeriesDatabasePathKey)
            : null;

        Assert.Equal(Path.Combine(factory.Folder, "data", "mangabaka", MangaBakaMetadataService.ManagedDatabaseFileName), path);
        var published = await new HttpClient().GetStringAsync(factory.Settings[MangaBakaMetadataService.ChecksumUrlConfigKey]);
        // The published checksum file holds the digest, a space and then the file name, so the
        // stored checksum plus a space must be its prefix.
        Assert.StartsWith(await WaitForSettingAsync(factory, ApplicationSetting.MangaBakaSeriesDatabaseChecksumKey) + " ", published);
        // The counter reads "1", for the one download the worker made without a request.
        Assert.Equal("1", await WaitForSettingAsync(factory, ApplicationSetting.MangaBakaAutomaticDownloadCountKey));
        var matches = await factory.WithScopeAsync(provider => provider.GetRequiredService<MangaBakaMetadataService>().GetSeriesByIdsAsync([101, 105]));
        // Of 101 and 105, only 101 comes back from the downloaded dump.
        Assert.Equal([101], matches.Keys);
    }

    [Fact]
    public async Task A_download_whose_archive_does_not_match_the_published_checksum_is_refused()
    {
        using var factory = new AppFactory();
        await using var site = await StartDownloadSiteAsync(factory, WriteSampleDump(factory),
            app => app.MapGet("/bad.sha1", () => new string('a', 40) + "  series.sqlite.zst\n"));
        // The checksum URL is pointed at the bad route only after the site starts, because the
        // port is not known before then.
        factory.Settings[MangaBakaMetadataService.ChecksumUrlConfigKey] = site.Urls.First() + "/bad.sha1";

        // The download is called directly and has to throw, with a message naming checksum
        // verification.
        var error = await factory.WithScopeAsync(provider => Assert.ThrowsAsync<InvalidOperationException>(() =>
            provider.GetRequiredService<MangaBakaMetadataService>().DownloadManagedDatabaseAsync(null!, null)));

        Assert.Contains("checksum verification", error.Message);
        // A refused archive leaves no managed database file behind.
        Assert.False(File.Exists(Path.Combine(factory.Folder, "data", "mangabaka", MangaBakaMetadataService.ManagedDatabaseFileName)));
    }

    [Fact]
    public async Task Manual_mode_uses_an_existing_dump_and_refuses_a_missing_file()
    {
        using var factory = new AppFactory();
        var dump = WriteSampleDump(factory);
        var admin = await factory.AdminAsync();

        // A manual path to a file that does not exist is rejected, and the page is shown again
        // with the error.
        var missing = await admin.PostFormAsync("/Server/MangaBaka", "/Server/MangaBaka",
            ("MangaBakaManagementMode", "manual"), ("MangaBakaSeriesDatabasePath", dump + ".missing"));
        Assert.Contains("No MangaBaka database file exists", await missing.Content.ReadAsStringAsync());

        var saved = await admin.PostFormAsync("/Server/MangaBaka", "/Server/MangaBaka",
            ("MangaBakaManagementMode", "manual"), ("MangaBakaSeriesDatabasePath", dump), ("MangaBakaPreferredTitleLanguages", "ja-Latn,  en"));
        Assert.Contains("Server settings saved successfully!", await saved.Content.ReadAsStringAsync());
        var page = await admin.GetStringAsync("/Server/MangaBaka");
        Assert.Contains($"<code id=\"mangabaka-database-path\">{dump}</code>", page);
        Assert.Contains("manual file", page);
        Assert.Contains("value=\"ja-Latn, en\"", page);
        var match = await factory.WithScopeAsync(provider => provider.GetRequiredService<MangaBakaMetadataService>().GetSeriesByIdAsync(101));
        // With ja-Latn preferred first, series 101 is titled "Minato no Hikari", where the first
        // test, without this setting, got "Harbor Lights".
        Assert.Equal("Minato no Hikari", match?.Title);
    }

    [Fact]
    public async Task Managed_mode_downloads_new_dumps_by_form_and_by_json_and_answers_409_while_one_runs()
    {
        using var factory = new AppFactory();
        var dump = WriteSampleDump(factory);
        await using var site = await StartDownloadSiteAsync(factory, dump);
        var admin = await factory.AdminAsync();
        // The worker downloads a dump on start; the checksum it stores is the baseline for the
        // comparisons below.
        var first = await WaitForSettingAsync(factory, ApplicationSetting.MangaBakaSeriesDatabaseChecksumKey);
        // The worker's own download ends with a cache refresh; wait until it has let go.
        var store = factory.Services.GetRequiredService<MangaBakaDownloadProgressStore>();
        // Waits up to about 30 seconds for the shared progress store to report the worker's run as
        // complete, so the page's own download does not meet a running one.
        for (var attempt = 0; attempt < 150 && !store.Current.IsCompleted; attempt++)
        {
            await Task.Delay(200);
        }

        // MangaBaka publishes a new dump: the form post fetches it and the page shows its checksum.
        MangaBakaDb.Create(dump, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-mangabaka.sql"))
            + "INSERT INTO series (id, state, titles) VALUES (106, 'active', '[{\"title\":\"New Arrival\"}]');");
        Assert.Contains("A newer MangaBaka database is available", await admin.GetStringAsync("/Server/MangaBaka"));
        var downloaded = await (await admin.PostFormAsync("/Server/MangaBaka?handler=DownloadMangaBaka", "/Server/MangaBaka")).Content.ReadAsStringAsync();
        // The first space-separated token of the checksum file is the digest.
        var second = (await new HttpClient().GetStringAsync(factory.Settings[MangaBakaMetadataService.ChecksumUrlConfigKey])).Split(' ')[0];
        Assert.NotEqual(first, second);
        Assert.Contains($"<code id=\"mangabaka-downloaded-checksum\">{second}</code>", downloaded);
        Assert.Contains("already current", downloaded);

        // And again through the JSON start and the status poll.
        MangaBakaDb.Create(dump, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-mangabaka.sql")));
        var started = await admin.PostFormAsync("/Server/MangaBaka?handler=StartMangaBakaDownload", "/Server/MangaBaka");
        Assert.Equal(HttpStatusCode.OK, started.StatusCode);
        // The status is polled once; isCompleted being true means the download finished before the
        // poll returned.
        using var status = JsonDocument.Parse(await admin.GetStringAsync("/Server/MangaBaka?handler=MangaBakaDownloadStatus"));
        Assert.True(status.RootElement.GetProperty("isCompleted").GetBoolean());
        Assert.True(status.RootElement.GetProperty("isTriggeredByCurrentUser").GetBoolean());
        Assert.Equal(first, await WaitForSettingAsync(factory, ApplicationSetting.MangaBakaSeriesDatabaseChecksumKey));

        // Marks a download as in progress in the shared store, so the next start request is
        // answered with 409 and a message naming the automatic download.
        store.Start("Running elsewhere", true, null);
        var busy = await admin.PostFormAsync("/Server/MangaBaka?handler=StartMangaBakaDownload", "/Server/MangaBaka");
        Assert.Equal(HttpStatusCode.Conflict, busy.StatusCode);
        Assert.Contains("An automatic MangaBaka download is already running", await busy.Content.ReadAsStringAsync());
    }
}
