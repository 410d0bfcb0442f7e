/*
 * Integration tests for the comic metadata sources. A ComicVine dump and a Comics.org series
 * database are written from bundled SQL scripts, and comic series are added to the Kavita
 * database. The tests then drive the admin pages, the background job queue and the provider
 * services, which are resolved inside service scopes. Jobs are started the way an admin would, by
 * posting to a page, and the tests poll BackgroundJobQueue snapshots until the job reports
 * completion. The series metadata cache refresh is queued at start, so tests wait for that batch
 * before running their own. The last test walks the series edit page's pin, no-match and reset
 * handlers for three providers and checks that readers are refused.
 */
using System.Net;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.BackgroundJobs;
using KavitaDiscordWeb.Services.MetadataProviders;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using StandIns;

namespace KavitaDiscordWeb.Tests;

/// <summary>The ComicVine dump and comics.org sources, provider selection and series edit.</summary>
public class ComicMetadataTests
{
    /// <summary>
    /// Adds the comic sample series to the Kavita stand-in, writes both comic stand-in files with their
    /// sample rows and (unless a page test saves them itself) points the settings at them.
    /// </summary>
    private static async Task<(string CvDump, string ComicsOrg)> WithComicDumpsAsync(AppFactory factory, bool configure = true)
    {
        // Pooling=False makes disposing the connection close the file at once, instead of leaving
        // it open in the Microsoft.Data.Sqlite pool, so the app can open the Kavita database
        // afterwards.
        using (var kavita = new SqliteConnection($"Data Source={factory.KavitaDatabasePath};Pooling=False"))
        {
            kavita.Open();
            using var command = kavita.CreateCommand();
            // The whole script goes in as one command, and ExecuteNonQuery runs each statement in
            // the text in turn.
            command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-kavita-comics.sql"));
            command.ExecuteNonQuery();
        }

        // Both files sit in the factory's own folder, so every test factory gets its own copies
        // and tests never share dump files.
        var cvDump = Path.Combine(factory.Folder, "cvdump.db");
        var comicsOrg = Path.Combine(factory.Folder, "gcd.db");
        ComicDumps.CreateCvDump(cvDump, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-cvdump.sql")));
        ComicDumps.CreateComicsOrg(comicsOrg, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-comicsorg.sql")));
        // The page tests pass configure: false because saving the path through the page, including
        // its refusal of wrong files, is what they check.
        if (configure)
        {
            await factory.SetSettingAsync(ApplicationSetting.CvDumpDatabasePathKey, cvDump);
            await factory.SetSettingAsync(ApplicationSetting.ComicsOrgSeriesDatabasePathKey, comicsOrg);
        }

        return (cvDump, comicsOrg);
    }

    /// <summary>"Run now" on /Server/Cron, then waits for the queue runner to finish the job.</summary>
    private static async Task<BackgroundJobStatus> RunFromCronAsync(AppFactory factory, HttpClient admin, string jobKey)
    {
        // Waiting first keeps the posted run from landing while the batch queued at start is still
        // active.
        await factory.WaitForStartupJobsAsync();
        var response = await admin.PostFormAsync("/Server/Cron?handler=RunJob", "/Server/Cron", ("jobKey", jobKey));
        // A redirect is the page's success answer; the job itself runs later on the queue runner,
        // which is why the wait follows.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return await WaitForJobAsync(factory, jobKey);
    }

    private static async Task<BackgroundJobStatus> WaitForJobAsync(AppFactory factory, string jobKey)
    {
        var queue = factory.Services.GetRequiredService<BackgroundJobQueue>();
        // Polls every 100 ms for up to 300 tries, about 30 seconds. A job counts as done only once
        // CompletedAtUtc is set, whatever its State.
        for (var i = 0; i < 300; i++)
        {
            if (queue.GetSnapshot().Jobs.TryGetValue(jobKey, out var status) && status.CompletedAtUtc is not null)
            {
                return status;
            }

            await Task.Delay(100);
        }

        // The job key is the exception message, so a failing test names the job that never
        // finished.
        throw new TimeoutException(jobKey);
    }

    [Fact]
    public async Task MetadataCacheJobCachesReadSeriesAndSkipsFreshRows()
    {
        using var factory = new AppFactory();
        await WithComicDumpsAsync(factory);
        // The MangaBaka path is set only after the startup batch ends, so the refresh this test
        // checks is the one it runs itself.
        await factory.WaitForStartupJobsAsync();
        await factory.SetSettingAsync(ApplicationSetting.MangaBakaSeriesDatabasePathKey, MangaBakaTests.WriteSampleDump(factory));
        var admin = await factory.AdminAsync();

        var first = await RunFromCronAsync(factory, admin, ApplicationSetting.SeriesMetadataCacheRefreshCronKey);
        // The first run finds no cached rows, so all 4 candidates are refreshed. Series 1 is
        // cached with MangaBaka series 101, while series 102 is cached as having no match.
        Assert.Equal((BackgroundJobRunState.Succeeded, "Refreshed 4 of 4 candidate series."), (first.State, first.Message));
        var cached = await factory.WithAppDbAsync(db => db.SeriesMetadataCache.ToDictionaryAsync(row => row.SeriesId));
        Assert.Equal((true, 101), (cached[1].HasMatch, cached[1].MangaBakaSeriesId));
        Assert.False(cached[102].HasMatch);

        // A second run straight after finds every row still fresh, so it refreshes 0 of the same 4
        // candidates.
        var second = await RunFromCronAsync(factory, admin, ApplicationSetting.SeriesMetadataCacheRefreshCronKey);
        Assert.Equal("Refreshed 0 of 4 candidate series.", second.Message);
    }

    [Fact]
    public async Task ComicVinePageSavesTheDumpMatchesComicSeriesAndChoosesTheProvider()
    {
        using var factory = new AppFactory();
        var (cvDump, comicsOrg) = await WithComicDumpsAsync(factory, configure: false);
        var admin = await factory.AdminAsync();

        // Posts to the ComicVine page with an optional handler, taking the token from the plain
        // page. It returns the body because these answers carry messages rather than a redirect.
        async Task<string> PostAsync(string handler, params (string, string)[] fields) => await (await admin.PostFormAsync(
            "/Server/ComicVine" + (handler.Length > 0 ? "?handler=" + handler : ""), "/Server/ComicVine", fields)).Content.ReadAsStringAsync();

        // The Comics.org file is a valid SQLite database but has no volumes table, so it is
        // refused as a ComicVine dump before the real dump is saved.
        Assert.Contains("is not a ComicVine dump: it has no volumes table.", await PostAsync("", ("CvDumpDatabasePath", comicsOrg)));
        Assert.Contains("6 volumes available.", await PostAsync("", ("CvDumpDatabasePath", cvDump)));

        // Starts a match job from the page, waits on the queue for CvDumpMatchCronKey, then reads
        // the progress JSON. rematchAll decides whether series that already have a stored match
        // are matched again.
        async Task<string> MatchAsync(bool rematchAll)
        {
            Assert.Contains("Progress is shown below.", await PostAsync("Match", ("rematchAll", rematchAll.ToString())));
            await WaitForJobAsync(factory, ApplicationSetting.CvDumpMatchCronKey);
            return await admin.GetStringAsync("/Server/ComicVine?handler=MatchProgress");
        }

        // Three comic series are handled. Series 101 matches volume 7001 by issue id and 102
        // matches 7002 by fuzzy title. Series 3 is stored with a null VolumeId, so a row exists
        // even without a volume.
        Assert.Contains("\"completed\":3,\"total\":3", await MatchAsync(false));
        var matches = await factory.WithAppDbAsync(db => db.CvDumpSeriesMatches.ToDictionaryAsync(m => m.KavitaSeriesId));
        Assert.Equal((7001, (int)CvDumpMatchTier.IssueId), (matches[101].VolumeId, matches[101].MatchTier));
        Assert.Equal((7002, (int)CvDumpMatchTier.Fuzzy), (matches[102].VolumeId, matches[102].MatchTier));
        Assert.Null(matches[3].VolumeId);
        // Without rematchAll every series already has a row, so nothing is matched; with it, all
        // three are matched again.
        Assert.Contains("Every comic series already has a stored match.", await MatchAsync(false));
        Assert.Contains("Matched 3 comic series", await MatchAsync(true));

        // Provider value 3 is expected to read as ComicVine. Library 2 accepts it and the page
        // then preselects it, while the same change for library 1 gets the error message.
        Assert.Contains("Metadata provider updated to ComicVine.", await PostAsync("SetProvider", ("libraryId", "2"), ("provider", "3")));
        Assert.Contains("<option value=\"3\" selected=\"selected\">", await admin.GetStringAsync("/Server/ComicVine"));
        Assert.Contains("An error occurred while changing the metadata provider.", await PostAsync("SetProvider", ("libraryId", "1"), ("provider", "3")));
    }

    [Fact]
    public async Task ComicsPageSavesTheDatabaseAndLanguageAndRefusesOtherFiles()
    {
        using var factory = new AppFactory();
        var (cvDump, comicsOrg) = await WithComicDumpsAsync(factory, configure: false);
        var text = Path.Combine(factory.Folder, "notes.txt");
        await File.WriteAllTextAsync(text, "not a database");
        var admin = await factory.AdminAsync();

        // Every save sends the language as " FR ", so the later page check shows it was stored
        // trimmed and lower-cased as fr.
        async Task<string> SaveAsync(string path) => await (await admin.PostFormAsync("/Server/Comics", "/Server/Comics",
            ("ComicsOrgSeriesDatabasePath", path), ("ComicsOrgMatchLanguage", " FR "))).Content.ReadAsStringAsync();

        // Four paths are tried in turn. A plain text file gives the SQLite error for a file that
        // is not a database, and the ComicVine dump lacks gcd_series. A missing file is refused
        // too, and finally the real database is saved.
        Assert.Contains("is not a Comics.org series database: SQLite Error 26", await SaveAsync(text));
        Assert.Contains("is not a Comics.org series database: it has no gcd_series table.", await SaveAsync(cvDump));
        Assert.Contains("No file was found at", await SaveAsync(text + ".missing"));
        Assert.Contains("Comics.org database saved", await SaveAsync(comicsOrg));
        var page = await admin.GetStringAsync("/Server/Comics");
        Assert.Contains("6 series available.", page);
        Assert.Contains("value=\"fr\"", page);
    }

    /// <summary>
    /// Each row gives a provider, a series with its library and name, and the id its title fallback
    /// finds: ComicVine volume 7002 for Night Ferry (2019), or MangaBaka 101 for Harbor Lights.
    /// </summary>
    [Theory]
    [InlineData(MetadataProvider.CvDump, 102, 2, "Night Ferry (2019)", 7002)]
    [InlineData(MetadataProvider.MangaBaka, 1, 1, "Harbor Lights", 101)]
    public async Task ForcedNoMatchHoldsAgainstTheTitleFallbackUntilReset(MetadataProvider key, int seriesId, int libraryId, string name, int expected)
    {
        using var factory = new AppFactory();
        await WithComicDumpsAsync(factory);
        await factory.SetSettingAsync(ApplicationSetting.MangaBakaSeriesDatabasePathKey, MangaBakaTests.WriteSampleDump(factory));
        // One request object serves all three hydrations, so only the stored override changes
        // between them.
        var request = new SeriesHydrationRequest { KavitaSeriesId = seriesId, LibraryId = libraryId, SeriesName = name };

        // Runs the given change and then HydrateAsync in one scope per call. It returns the
        // matched id, or null when the series is absent from the result.
        Task<int?> HydrateAfterAsync(Func<IMetadataMatchProvider, Task> change) => factory.WithScopeAsync(async services =>
        {
            var provider = services.GetRequiredService<MetadataProviderRegistry>().Get(key)!;
            await change(provider);
            var hydrated = await provider.HydrateAsync([request]);
            return hydrated.TryGetValue(seriesId, out var match) ? match.Id : (int?)null;
        });

        Assert.Equal(expected, await HydrateAfterAsync(_ => Task.CompletedTask));
        // After ForceNoMatchAsync the series drops out of the result even though its title would
        // still match. ResetToAutoAsync removes that hold, and the fallback id comes back.
        Assert.Null(await HydrateAfterAsync(provider => provider.ForceNoMatchAsync(seriesId, 1)));
        Assert.Equal(expected, await HydrateAfterAsync(provider => provider.ResetToAutoAsync(seriesId, 1)));
    }

    [Fact]
    public async Task ComicsOrgAutoMatchNeedsTitleYearAndLanguage()
    {
        using var factory = new AppFactory();
        await WithComicDumpsAsync(factory);

        // Series 102 matches Comics.org 9004 automatically, while series 3 gets no automatic
        // match.
        var resolved = await factory.WithScopeAsync(provider => provider.GetRequiredService<SeriesComicsOrgResolver>().ResolveAsync([3, 102]));
        Assert.Equal((9004, ComicsOrgMatchSource.Auto), (resolved[102].ComicsOrgSeriesId, resolved[102].Source));
        Assert.False(resolved[3].HasMatch);

        // Series 3 still has candidates: 9001 and 9003 with no language set. Once the language
        // setting becomes fr, only 9002 is left, so the language filters the candidate list.
        var candidates = await factory.WithScopeAsync(provider => provider.GetRequiredService<SeriesComicsOrgResolver>().GetCandidatesAsync(3));
        Assert.Equal([9001, 9003], candidates.Select(candidate => candidate.SeriesId));
        await factory.SetSettingAsync(ApplicationSetting.ComicsOrgMatchLanguageKey, "fr");
        candidates = await factory.WithScopeAsync(provider => provider.GetRequiredService<SeriesComicsOrgResolver>().GetCandidatesAsync(3));
        Assert.Equal([9002], candidates.Select(candidate => candidate.SeriesId));
    }

    [Fact]
    public async Task SeriesEditPinsForcesNoMatchAndResetsForEachProviderForAdminsOnly()
    {
        using var factory = new AppFactory();
        await WithComicDumpsAsync(factory);
        await factory.SetSettingAsync(ApplicationSetting.MangaBakaSeriesDatabasePathKey, MangaBakaTests.WriteSampleDump(factory));
        var admin = await factory.AdminAsync();

        // Posts a series edit handler with the series Id placed before the other fields and
        // expects a redirect. It then returns a fresh GET of the edit page, so the asserts see the
        // stored state.
        async Task<string> PostAsync(int id, string handler, params (string, string)[] fields)
        {
            var response = await admin.PostFormAsync($"/SeriesEdit?handler={handler}", $"/SeriesEdit?id={id}", [("Id", id.ToString()), .. fields]);
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return await admin.GetStringAsync($"/SeriesEdit?id={id}");
        }

        // Walks one provider through its cycle. The automatic text shows first, then
        // Set{kind}Override pins the given id and the pin survives a plain reload.
        // Clear{kind}Override shows the no-match text, and Reset{kind}Override brings the
        // automatic text back.
        async Task CheckAsync(int id, string kind, string field, string pinId, string pinned, string automatic, string none)
        {
            Assert.Contains(automatic, await admin.GetStringAsync($"/SeriesEdit?id={id}"));
            Assert.Contains(pinned, await PostAsync(id, $"Set{kind}Override", (field, pinId)));
            Assert.Contains(pinned, await admin.GetStringAsync($"/SeriesEdit?id={id}"));
            Assert.Contains(none, await PostAsync(id, $"Clear{kind}Override"));
            Assert.Contains(automatic, await PostAsync(id, $"Reset{kind}Override"));
        }

        await CheckAsync(102, "Comic", "OverrideComicsOrgSeriesId", "9005", "#9005 Night Ferry", "#9004 Night Ferry", "No Comics.org match.");
        // MangaBaka's handlers have no prefix, so kind is empty and the handlers are SetOverride,
        // ClearOverride and ResetOverride.
        await CheckAsync(1, "", "OverrideMangaBakaSeriesId", "102", "#102 Paper Moons", "No MangaBaka match.", "NoMatch");
        // Library 2 is switched to ComicVine first. The edit page for series 101 then lists volume
        // 7004, which the cycle goes on to pin.
        await admin.PostFormAsync("/Server/ComicVine?handler=SetProvider", "/Server/ComicVine", ("libraryId", "2"), ("provider", "3"));
        Assert.Contains("<td>7004</td>", await admin.GetStringAsync("/SeriesEdit?id=101"));
        await CheckAsync(101, "Cv", "OverrideCvDumpVolumeId", "7004", "#7004 Copper Sky", "No ComicVine match.", "forced to no match");

        // Both links are set so the setup gate does not send the reader to /SetupPending; the 403
        // then comes from the edit page being for admins only.
        await factory.SetSettingAsync(ApplicationSetting.AppBaseUrlKey, "http://127.0.0.1:5000/");
        await factory.SetSettingAsync(ApplicationSetting.KavitaBaseUrlKey, "http://127.0.0.1:5001/");
        var reader = await factory.ReaderAsync();
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.GetAsync("/SeriesEdit?id=1")).StatusCode);
    }
}

internal static class StartupJobs
{
    /// <summary>
    /// Waits until the derived-data jobs queued at start (the series metadata cache refresh) are done,
    /// so that a test's own run of them does not overlap.
    /// </summary>
    internal static async Task WaitForStartupJobsAsync(this AppFactory factory)
    {
        var queue = factory.Services.GetRequiredService<BackgroundJobQueue>();
        // Returns at once when no batch exists or the latest one is not active. Otherwise it gives
        // up silently after 300 tries 100 ms apart, about 30 seconds.
        for (var i = 0; i < 300 && queue.GetSnapshot().LatestBatch is { IsActive: true }; i++)
        {
            await Task.Delay(100);
        }
    }
}
