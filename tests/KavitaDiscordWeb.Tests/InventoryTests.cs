/*
 * Exercises the library inventory feature through the admin pages and the scheduled job, each test
 * against its own AppFactory. ScannedAsync is the shared setup: it signs in an admin, points the
 * MangaBaka setting at a sample dump, posts folder mappings that enable only library 1, runs a
 * scan and checks the completion flash. The first two tests start from that scanned state and read
 * the app database through WithAppDbAsync after each form post to confirm what was stored. The
 * third skips the pages, inserts a mapping itself and runs the background job looked up by its
 * key.
 */
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.BackgroundJobs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace KavitaDiscordWeb.Tests;

public class InventoryTests
{
    /// <summary>
    /// Builds form fields for three mappings at indexes 0 to 2. Libraries 3 and 2 are posted
    /// disabled with no local path, and library 1 at index 2 is the only one enabled and given the
    /// local path passed in.
    /// </summary>
    private static (string Key, string Value)[] MappingRows(string mangaLocalPath) =>
    [
        ("LibraryPathMappings[0].LibraryId", "3"), ("LibraryPathMappings[0].SelectedFolderPathId", "3"), ("LibraryPathMappings[0].IsEnabled", "false"),
        ("LibraryPathMappings[1].LibraryId", "2"), ("LibraryPathMappings[1].SelectedFolderPathId", "2"), ("LibraryPathMappings[1].IsEnabled", "false"),
        ("LibraryPathMappings[2].LibraryId", "1"), ("LibraryPathMappings[2].SelectedFolderPathId", "1"),
        ("LibraryPathMappings[2].LocalPath", mangaLocalPath), ("LibraryPathMappings[2].IsEnabled", "true")
    ];

    /// <summary>
    /// Returns the factory without disposing it, so each caller takes ownership and disposes it
    /// with a using declaration.
    /// </summary>
    private static async Task<(AppFactory Factory, HttpClient Admin, string Library)> ScannedAsync()
    {
        var factory = new AppFactory();
        var admin = await factory.AdminAsync();
        // The dump path has to be stored before the scan runs, because the scan's MangaBaka match
        // on the series rows is checked afterwards.
        await factory.SetSettingAsync(ApplicationSetting.MangaBakaSeriesDatabasePathKey, MangaBakaTests.WriteSampleDump(factory));
        var library = Path.Combine(factory.Folder, "library", "manga");
        // The libraryId field picks which library to scan, and the spread adds the mapping fields
        // so the same post also saves the mappings.
        var scan = await admin.PostFormAsync("/Server/Inventory?handler=RunLibraryInventoryScan", "/Server/Inventory",
            [("libraryId", "1"), .. MappingRows(library)]);
        // The page is HTML, so the quotes around the library name arrive encoded as &#x27;.
        Assert.Contains("Inventory scan of &#x27;Manga&#x27; completed.", await scan.Content.ReadAsStringAsync());
        return (factory, admin, library);
    }

    [Fact]
    public async Task Inventory_maps_a_library_folder_saves_content_settings_and_scans_series_matched_to_kavita_and_mangabaka()
    {
        var (factory, admin, library) = await ScannedAsync();
        using var _ = factory;
        var mapping = await factory.WithAppDbAsync(db => db.LibraryPathMappings.SingleAsync(m => m.LibraryId == 1));
        // The mapping should keep folder 1 and the local path from the form, stay enabled and
        // record the scan's status.
        Assert.Equal((1, library, true, "completed"), (mapping.SelectedFolderPathId, mapping.LocalPath, mapping.IsEnabled, mapping.LastScanStatus));
        var series = await factory.WithAppDbAsync(db => db.LibraryInventorySeries.OrderBy(s => s.KavitaSeriesId).ToListAsync());
        var harbor = series.First(s => s.DisplayName == "Harbor Lights");
        // Harbor Lights should link to Kavita series 1 and MangaBaka series 101, with three files
        // under its own folder.
        Assert.Equal((1, Path.Combine(library, "Harbor Lights"), 3, true, 101), (harbor.KavitaSeriesId, harbor.FullPath, harbor.FileCount, harbor.HasMangaBakaMatch, harbor.MangaBakaSeriesId));
        Assert.All(series, s => Assert.True(s.IsActive));
        Assert.Equal("completed", await factory.WithAppDbAsync(db => db.LibraryInventoryScanRuns.Select(r => r.Status).SingleAsync()));

        var saved = await admin.PostFormAsync("/Server/Inventory?handler=SaveLibraryContentSettings", "/Server/Inventory",
            ("LibraryContentSettings[0].LibraryId", "1"), ("LibraryContentSettings[0].HideInSafeMode", "true"),
            ("LibraryContentSettings[0].BlockOutsideSharing", "true"), ("LibraryContentSettings[0].PreferredTitleLanguages", "ja, en"));
        Assert.Contains("Library content policy saved.", await saved.Content.ReadAsStringAsync());
        mapping = await factory.WithAppDbAsync(db => db.LibraryPathMappings.SingleAsync(m => m.LibraryId == 1));
        // IsEnabled is checked too, so saving the content policy must leave the mapping's enabled
        // flag as the scan setup left it.
        Assert.Equal((true, true, "ja, en", true), (mapping.HideInSafeMode, mapping.BlockOutsideSharing, mapping.PreferredTitleLanguages, mapping.IsEnabled));

        // A folder path id that doesn't exist is rejected with a message naming the id.
        var unknownFolder = await admin.PostFormAsync("/Server/Inventory?handler=SaveLibraryPathMappings", "/Server/Inventory",
            ("LibraryPathMappings[0].LibraryId", "1"), ("LibraryPathMappings[0].SelectedFolderPathId", "99"));
        Assert.Contains("Folder path 99 was not found.", await unknownFolder.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_browser_filters_series_applies_clears_and_resets_an_override_and_exports_csv()
    {
        var (factory, admin, _) = await ScannedAsync();
        using var __ = factory;
        // The row's database id is what the browser's override, clear and reset forms post as
        // InventorySeriesId.
        var ember = await factory.WithAppDbAsync(db => db.LibraryInventorySeries.SingleAsync(s => s.DisplayName == "Ember Road"));

        // A lowercase search term still finds "Harbor Lights", so the search does not depend on
        // case.
        var harborOnly = await admin.GetStringAsync("/Server/InventoryBrowser?SearchTerm=harbor");
        Assert.Contains("Harbor Lights", harborOnly);
        Assert.DoesNotContain("Ember Road", harborOnly);
        // Ember Road is missing from the unmatched-only view, so the scan left it matched.
        Assert.DoesNotContain("Ember Road", await admin.GetStringAsync("/Server/InventoryBrowser?IncludeMatched=false&IncludeUnmatched=true"));

        const string page = "/Server/InventoryBrowser";
        var applied = await admin.PostFormAsync(page + "?handler=ApplyOverride", page, ("InventorySeriesId", ember.Id.ToString()), ("OverrideMetadataSeriesId", "102"));
        Assert.Contains("Applied metadata override #102.", await applied.Content.ReadAsStringAsync());
        // The manual-overrides view lists the row and the title of metadata series 102.
        var overrides = await admin.GetStringAsync(page + "?OnlyManualOverrides=true");
        Assert.Contains("Ember Road", overrides);
        Assert.Contains("Paper Moons", overrides);

        var matchedCsv = await (await admin.PostFormAsync(page + "?handler=ExportMatchedCsv", page, ("IncludeMatched", "true"), ("IncludeUnmatched", "true"))).Content.ReadAsStringAsync();
        Assert.Contains("Manga,Ember Road,Ember Road,", matchedCsv);
        // The matched CSV carries the override id 102 next to its title.
        Assert.Contains(",102,Paper Moons,", matchedCsv);

        var cleared = await admin.PostFormAsync(page + "?handler=ClearMatch", page, ("InventorySeriesId", ember.Id.ToString()));
        Assert.Contains("Cleared the metadata match for this inventory row.", await cleared.Content.ReadAsStringAsync());
        // After clearing, the row shows up among the unmatched series.
        Assert.Contains("Ember Road", await admin.GetStringAsync(page + "?IncludeMatched=false&IncludeUnmatched=true"));
        var unmatchedCsv = await (await admin.PostFormAsync(page + "?handler=ExportUnmatchedCsv", page, ("IncludeMatched", "true"), ("IncludeUnmatched", "true"))).Content.ReadAsStringAsync();
        Assert.Contains("Manga,Ember Road,", unmatchedCsv);

        var reset = await admin.PostFormAsync(page + "?handler=ResetOverride", page, ("InventorySeriesId", ember.Id.ToString()));
        Assert.Contains("Returned this inventory row to automatic matching.", await reset.Content.ReadAsStringAsync());
        // Resetting removes the row from the manual-overrides view.
        Assert.DoesNotContain("Ember Road", await admin.GetStringAsync(page + "?OnlyManualOverrides=true"));

        // A non-numeric id is refused with a validation message.
        var bad = await admin.PostFormAsync(page + "?handler=ApplyOverride", page, ("InventorySeriesId", ember.Id.ToString()), ("OverrideMetadataSeriesId", "abc"));
        Assert.Contains("Enter a valid positive metadata series ID", await bad.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_scheduled_inventory_scan_job_scans_every_enabled_library()
    {
        using var factory = new AppFactory();
        // Creating a client starts the test host before the database and job services are used.
        factory.CreateClient();
        await factory.WithAppDbAsync(db =>
        {
            // No LocalPath is set here, yet the test expects the scan to find series under
            // /library/manga through folder path 1.
            db.LibraryPathMappings.Add(new LibraryPathMapping { LibraryId = 1, SelectedFolderPathId = 1, IsEnabled = true, CreatedAtUtc = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });
        var job = factory.Services.GetServices<IBackgroundJob>().Single(j => j.Key == ApplicationSetting.LibraryInventoryScanCronKey);

        // A null user id and the Scheduled trigger make this run look like one started by the
        // scheduler.
        var result = await job.RunAsync(new BackgroundJobRunContext(null, BackgroundJobTrigger.Scheduled), CancellationToken.None);

        Assert.Equal(BackgroundJobRunState.Succeeded, result.State);
        // The run is stored with the trigger "scheduled" and one root, matching the single enabled
        // mapping.
        Assert.Equal(("scheduled", "completed", 1), await factory.WithAppDbAsync(db => db.LibraryInventoryScanRuns.Select(r => new ValueTuple<string, string, int>(r.Trigger, r.Status, r.RootCount)).SingleAsync()));
        Assert.Contains("/library/manga/Harbor Lights", await factory.WithAppDbAsync(db => db.LibraryInventorySeries.Select(s => s.FullPath).ToListAsync()));
    }
}
