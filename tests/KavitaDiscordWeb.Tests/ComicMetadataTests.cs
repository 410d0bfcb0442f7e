using System.Net;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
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
    /// sample rows and points the settings at them.
    /// </summary>
    private static async Task<(string CvDump, string ComicsOrg)> WithComicDumpsAsync(AppFactory factory)
    {
        using (var kavita = new SqliteConnection($"Data Source={factory.KavitaDatabasePath};Pooling=False"))
        {
            kavita.Open();
            using var command = kavita.CreateCommand();
            command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-kavita-comics.sql"));
            command.ExecuteNonQuery();
        }

        var cvDump = Path.Combine(factory.Folder, "cvdump.db");
        var comicsOrg = Path.Combine(factory.Folder, "gcd.db");
        ComicDumps.CreateCvDump(cvDump, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-cvdump.sql")));
        ComicDumps.CreateComicsOrg(comicsOrg, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-comicsorg.sql")));
        await factory.SetSettingAsync(ApplicationSetting.CvDumpDatabasePathKey, cvDump);
        await factory.SetSettingAsync(ApplicationSetting.ComicsOrgSeriesDatabasePathKey, comicsOrg);
        return (cvDump, comicsOrg);
    }

    [Fact]
    public async Task MatchPassPlacesComicSeriesByIssueIdThenTitleAndYearAndSkipsStoredOnes()
    {
        using var factory = new AppFactory();
        await WithComicDumpsAsync(factory);

        var summary = await factory.WithScopeAsync(provider => provider.GetRequiredService<CvDumpMatchService>().MatchComicSeriesAsync(false));
        Assert.Equal((3, 1, 1, 1), (summary.TotalSeries, summary.Tier1IssueId, summary.Tier2Fuzzy, summary.Unmatched));

        var matches = await factory.WithAppDbAsync(db => db.CvDumpSeriesMatches.ToDictionaryAsync(m => m.KavitaSeriesId));
        Assert.Equal((7001, (int)CvDumpMatchTier.IssueId), (matches[101].VolumeId, matches[101].MatchTier));
        Assert.Equal((7002, (int)CvDumpMatchTier.Fuzzy), (matches[102].VolumeId, matches[102].MatchTier));
        Assert.Null(matches[3].VolumeId);

        var second = await factory.WithScopeAsync(provider => provider.GetRequiredService<CvDumpMatchService>().MatchComicSeriesAsync(false));
        Assert.Equal(0, second.TotalSeries);
    }

    [Fact]
    public async Task ForcedNoMatchHoldsAgainstTheTitleFallbackUntilReset()
    {
        using var factory = new AppFactory();
        await WithComicDumpsAsync(factory);
        var request = new SeriesHydrationRequest { KavitaSeriesId = 102, LibraryId = 2, SeriesName = "Night Ferry (2019)" };

        async Task<int?> HydratedVolumeAsync() => await factory.WithScopeAsync(async provider =>
        {
            var hydrated = await provider.GetRequiredService<MetadataProviderRegistry>().Get(MetadataProvider.CvDump)!.HydrateAsync([request]);
            return hydrated.TryGetValue(102, out var match) ? match.Id : (int?)null;
        });

        Assert.Equal(7002, await HydratedVolumeAsync());
        await factory.WithScopeAsync(async provider =>
        {
            await provider.GetRequiredService<SeriesCvDumpResolver>().ClearOverrideAsync(102, 1);
            return 0;
        });
        Assert.Null(await HydratedVolumeAsync());
        await factory.WithScopeAsync(async provider =>
        {
            await provider.GetRequiredService<SeriesCvDumpResolver>().ResetOverrideAsync(102);
            return 0;
        });
        Assert.Equal(7002, await HydratedVolumeAsync());
    }

    [Fact]
    public async Task ComicsOrgAutoMatchNeedsTitleYearAndLanguage()
    {
        using var factory = new AppFactory();
        await WithComicDumpsAsync(factory);

        var resolved = await factory.WithScopeAsync(provider => provider.GetRequiredService<SeriesComicsOrgResolver>().ResolveAsync([3, 102]));
        Assert.Equal((9004, ComicsOrgMatchSource.Auto), (resolved[102].ComicsOrgSeriesId, resolved[102].Source));
        Assert.False(resolved[3].HasMatch);

        var candidates = await factory.WithScopeAsync(provider => provider.GetRequiredService<SeriesComicsOrgResolver>().GetCandidatesAsync(3));
        Assert.Equal([9001, 9003], candidates.Select(candidate => candidate.SeriesId));
        await factory.SetSettingAsync(ApplicationSetting.ComicsOrgMatchLanguageKey, "fr");
        candidates = await factory.WithScopeAsync(provider => provider.GetRequiredService<SeriesComicsOrgResolver>().GetCandidatesAsync(3));
        Assert.Equal([9002], candidates.Select(candidate => candidate.SeriesId));
    }

    [Fact]
    public async Task ValidationRefusesFilesThatAreNotSuchDatabases()
    {
        using var factory = new AppFactory();
        var (cvDump, comicsOrg) = await WithComicDumpsAsync(factory);
        var text = Path.Combine(factory.Folder, "notes.txt");
        await File.WriteAllTextAsync(text, "not a database");

        await factory.WithScopeAsync(async provider =>
        {
            var cv = provider.GetRequiredService<CvDumpMetadataService>();
            var gcd = provider.GetRequiredService<ComicsOrgMetadataService>();
            Assert.Equal(6, (await cv.ValidateDatabasePathAsync(cvDump)).SeriesCount);
            Assert.Equal(6, (await gcd.ValidateDatabasePathAsync(comicsOrg)).SeriesCount);
            Assert.Contains("no volumes table", (await cv.ValidateDatabasePathAsync(comicsOrg)).ErrorMessage);
            Assert.Contains("not a Comics.org series database", (await gcd.ValidateDatabasePathAsync(text)).ErrorMessage);
            Assert.Contains("No file was found", (await gcd.ValidateDatabasePathAsync(text + ".missing")).ErrorMessage);
            return 0;
        });
    }

    [Fact]
    public async Task SeriesEditPinsForcesNoMatchAndResetsForEachProviderForAdminsOnly()
    {
        using var factory = new AppFactory();
        await WithComicDumpsAsync(factory);
        await factory.SetSettingAsync(ApplicationSetting.MangaBakaSeriesDatabasePathKey, MangaBakaTests.WriteSampleDump(factory));
        var admin = await factory.AdminAsync();

        async Task<string> PostAsync(int id, string handler, params (string, string)[] fields)
        {
            var response = await admin.PostFormAsync($"/SeriesEdit?handler={handler}", $"/SeriesEdit?id={id}", [("Id", id.ToString()), .. fields]);
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return await admin.GetStringAsync($"/SeriesEdit?id={id}");
        }

        async Task CheckAsync(int id, string kind, string field, string pinId, string pinned, string automatic, string none)
        {
            Assert.Contains(automatic, await admin.GetStringAsync($"/SeriesEdit?id={id}"));
            Assert.Contains(pinned, await PostAsync(id, $"Set{kind}Override", (field, pinId)));
            Assert.Contains(pinned, await admin.GetStringAsync($"/SeriesEdit?id={id}"));
            Assert.Contains(none, await PostAsync(id, $"Clear{kind}Override"));
            Assert.Contains(automatic, await PostAsync(id, $"Reset{kind}Override"));
        }

        await CheckAsync(102, "Comic", "OverrideComicsOrgSeriesId", "9005", "#9005 Night Ferry", "#9004 Night Ferry", "No Comics.org match.");
        await CheckAsync(1, "", "OverrideMangaBakaSeriesId", "102", "#102 Paper Moons", "No MangaBaka match.", "NoMatch");
        await factory.WithScopeAsync(async provider =>
        {
            await provider.GetRequiredService<LibraryProviderSelectionService>().SetSelectionAsync(2, 1, MetadataProvider.CvDump, 1);
            return 0;
        });
        Assert.Contains("<td>7004</td>", await admin.GetStringAsync("/SeriesEdit?id=101"));
        await CheckAsync(101, "Cv", "OverrideCvDumpVolumeId", "7004", "#7004 Copper Sky", "No ComicVine match.", "forced to no match");

        await factory.SetSettingAsync(ApplicationSetting.AppBaseUrlKey, "http://127.0.0.1:5000/");
        await factory.SetSettingAsync(ApplicationSetting.KavitaBaseUrlKey, "http://127.0.0.1:5001/");
        var reader = await factory.ReaderAsync();
        Assert.Contains("AccessDenied", (await reader.GetAsync("/SeriesEdit?id=1")).Headers.Location?.OriginalString);
    }
}
