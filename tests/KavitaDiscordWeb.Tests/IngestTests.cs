/*
 * Integration tests for library ingest. Files dropped into an ingest folder are scanned and parsed
 * into title, volume and chapter, then matched to Kavita series or MangaBaka entries. Admins route
 * them on the ingest pages, and import writes them into the library folder with pages converted to
 * WebP. IngestSite builds the shared setup, and since scans and imports run as background jobs,
 * tests poll the app database until the run row shows they finished. Other tests cover the review
 * queue, offline-folder alerts to a Discord webhook and the marking of stale runs at start.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.BackgroundJobs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SkiaSharp;

namespace KavitaDiscordWeb.Tests;

/// <summary>
/// An ingest folder and the manga library's folder on disk (Kavita library 1, "/library/manga", seen here
/// at <see cref="Library"/>), with the sample MangaBaka dump configured and ingest turned on.
/// </summary>
internal sealed class IngestSite : IDisposable
{
    public required AppFactory Factory { get; init; }
    public required HttpClient Admin { get; init; }
    /// <summary>
    /// Both folders sit under the factory's folder; Library is the local path that the
    /// LibraryPathMapping ties to library 1.
    /// </summary>
    public string Ingest => Path.Combine(Factory.Folder, "ingest");
    public string Library => Path.Combine(Factory.Folder, "library", "manga");

    /// <summary>
    /// withIngestMapping: false leaves out the ingest folder mapping, so the settings test can
    /// create it through the page. factory lets a caller supply an app built elsewhere, as the
    /// offline test does.
    /// </summary>
    public static async Task<IngestSite> StartAsync(bool withIngestMapping = true, AppFactory? factory = null)
    {
        factory ??= new AppFactory();
        var site = new IngestSite { Factory = factory, Admin = await factory.AdminAsync() };
        await factory.SetSettingAsync(ApplicationSetting.LibraryIngestEnabledKey, "True");
        await factory.SetSettingAsync(ApplicationSetting.MangaBakaSeriesDatabasePathKey, MangaBakaTests.WriteSampleDump(factory));
        // Only Harbor Lights has a folder in the library up front, so files for other titles need
        // a new series folder.
        Directory.CreateDirectory(Path.Combine(site.Library, "Harbor Lights"));
        Directory.CreateDirectory(site.Ingest);
        await factory.WithAppDbAsync(db =>
        {
            // This mapping lets the app reach library 1's folder at the local test path.
            db.LibraryPathMappings.Add(new LibraryPathMapping { LibraryId = 1, SelectedFolderPathId = 1, LocalPath = site.Library, IsEnabled = true, CreatedAtUtc = DateTime.UtcNow });
            if (withIngestMapping)
            {
                db.LibraryIngestFolderMappings.Add(new LibraryIngestFolderMapping { LibraryId = 1, SourcePath = site.Ingest, IsEnabled = true, AllowCreateNewSeriesFolders = true, CreatedAtUtc = DateTime.UtcNow });
            }

            return db.SaveChangesAsync();
        });
        return site;
    }

    /// <summary>A .cbz of noisy PNG pages (WebP saves space on them), or a ZIP of such .cbz files when <paramref name="inner"/> is given.</summary>
    public string Drop(string relativePath, params string[] inner)
    {
        // relativePath may include folders under the ingest root; they are created first so the
        // top folder can group the file.
        var path = Path.Combine(Ingest, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // With inner names given, each entry is itself a one-page .cbz, which gives a container
        // archive such as the Glass Tide pack.
        if (inner.Length > 0)
        {
            foreach (var name in inner)
            {
                using var entry = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
                entry.Write(Cbz());
            }

            return path;
        }

        // Two PNG pages from different seeds, 001 and 002; the import test counts them after
        // conversion.
        using (var entry = zip.CreateEntry("001.png", CompressionLevel.NoCompression).Open())
        {
            entry.Write(Page(1));
        }

        using (var entry = zip.CreateEntry("002.png", CompressionLevel.NoCompression).Open())
        {
            entry.Write(Page(2));
        }

        return path;
    }

    private static byte[] Cbz()
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing writes
        // the zip's central directory, so ToArray after the block returns a complete archive.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var entry = zip.CreateEntry("001.png").Open();
            entry.Write(Page(3));
        }

        return stream.ToArray();
    }

    private static byte[] Page(int seed)
    {
        // A seeded Random gives the same page on every run, while the random red channel keeps PNG
        // compression poor so that WebP conversion saves space.
        var random = new Random(seed);
        using var bitmap = new SKBitmap(120, 160);
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                // Green runs from 0 to 238 along x. Blue is y + seed * 40 cast to byte, so seed 3
                // at y 159 gives 279, which wraps to 23.
                bitmap.SetPixel(x, y, new SKColor((byte)random.Next(256), (byte)(x * 2), (byte)(y + seed * 40)));
            }
        }

        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Posts to a handler of the ingest page, taking the token from the plain page.
    /// </summary>
    public Task<HttpResponseMessage> PostAsync(string handler, params (string Key, string Value)[] fields) =>
        Admin.PostFormAsync($"/Server/Ingest?handler={handler}", "/Server/Ingest", fields);

    /// <summary>Starts a scan from the page and waits for the job runner to finish it.</summary>
    public async Task ScanAsync()
    {
        // The run count taken before the post works as an id floor: with 2 earlier runs, the wait
        // ends once a run with id 3 or more has left "running".
        var before = await Factory.WithAppDbAsync(db => db.LibraryIngestScanRuns.CountAsync());
        Assert.Equal(HttpStatusCode.Redirect, (await PostAsync("RunIngestScan")).StatusCode);
        await WaitAsync(db => db.LibraryIngestScanRuns.AnyAsync(r => r.Id > before && r.Status != "running"));
    }

    public async Task WaitAsync(Func<KavitaDiscordWeb.Data.AppDbContext, Task<bool>> done)
    {
        // Up to 200 checks 100 ms apart, about 20 seconds; the final assert fails the test if the
        // condition still does not hold.
        for (var attempt = 0; attempt < 200 && !await Factory.WithAppDbAsync(done); attempt++)
        {
            await Task.Delay(100);
        }

        Assert.True(await Factory.WithAppDbAsync(done));
    }

    /// <summary>
    /// SingleAsync throws when no row or several rows carry the name, and AsNoTracking makes each
    /// call read the row again.
    /// </summary>
    public Task<LibraryIngestItem> ItemAsync(string fileName) =>
        Factory.WithAppDbAsync(db => db.LibraryIngestItems.AsNoTracking().SingleAsync(item => item.FileName == fileName));

    /// <summary>
    /// Disposing the site disposes its factory, so tests put the site, not the factory, in a using.
    /// </summary>
    public void Dispose() => Factory.Dispose();
}

public class IngestTests
{
    [Fact]
    public async Task Ingest_settings_add_a_folder_mapping_refuse_overlapping_and_missing_paths_save_import_settings_and_delete()
    {
        // Starts without an ingest mapping so the Save handler is what creates it.
        using var site = await IngestSite.StartAsync(withIngestMapping: false);
        const string page = "/Server/IngestSettings";
        // One post saves the new mapping and the import settings; the numbers go in as form text
        // and are stored as the same text.
        var saved = await site.Admin.PostFormAsync(page + "?handler=Save", page,
            ("NewIngestFolderMapping.LibraryId", "1"), ("NewIngestFolderMapping.SourcePath", site.Ingest),
            ("NewIngestFolderMapping.NamingMode", "keep_title"), ("NewIngestFolderMapping.IsEnabled", "true"),
            ("ImportCronExpression", "0 5 * * *"), ("TempWorkPath", Path.Combine(site.Factory.Folder, "work")),
            ("ConversionQuality", "70"), ("ConversionMinSavingsPct", "12.5"));
        Assert.Contains("Library ingest mappings and import settings saved.", await saved.Content.ReadAsStringAsync());
        var mapping = await site.Factory.WithAppDbAsync(db => db.LibraryIngestFolderMappings.SingleAsync());
        Assert.Equal((1, site.Ingest, "keep_title", true), (mapping.LibraryId, mapping.SourcePath, mapping.NamingMode, mapping.IsEnabled));
        var settings = await site.Factory.WithAppDbAsync(db => db.ApplicationSettings.ToDictionaryAsync(s => s.Key, s => s.Value));
        Assert.Equal("0 5 * * *", settings[ApplicationSetting.LibraryIngestImportCronKey]);
        Assert.Equal("70", settings[ApplicationSetting.LibraryIngestConversionQualityKey]);
        Assert.Equal("12.5", settings[ApplicationSetting.LibraryIngestConversionMinSavingsPctKey]);

        // A source path inside the saved ingest folder is refused as overlapping, even for another
        // library, and a post with no path fails validation. Neither adds a row.
        var overlapping = await site.Admin.PostFormAsync(page + "?handler=Save", page,
            ("NewIngestFolderMapping.LibraryId", "3"), ("NewIngestFolderMapping.SourcePath", Path.Combine(site.Ingest, "inner")));
        Assert.Contains("overlap", await overlapping.Content.ReadAsStringAsync());
        var missing = await site.Admin.PostFormAsync(page + "?handler=Save", page, ("NewIngestFolderMapping.LibraryId", "3"));
        Assert.Contains("Source path is required.", await missing.Content.ReadAsStringAsync());
        Assert.Equal(1, await site.Factory.WithAppDbAsync(db => db.LibraryIngestFolderMappings.CountAsync()));

        // Delete takes the mapping id read back above and leaves no mappings.
        var deleted = await site.Admin.PostFormAsync(page + "?handler=Delete", page, ("DeleteMappingId", mapping.Id.ToString()));
        Assert.Contains("Library ingest folder mapping removed.", await deleted.Content.ReadAsStringAsync());
        Assert.Equal(0, await site.Factory.WithAppDbAsync(db => db.LibraryIngestFolderMappings.CountAsync()));
    }

    [Fact]
    public async Task Ingest_pages_answer_404_while_ingest_is_off()
    {
        // A plain factory never turns LibraryIngestEnabled on, so all three ingest pages answer
        // 404 even for the admin.
        using var factory = new AppFactory();
        var admin = await factory.AdminAsync();
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/Server/Ingest")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/Server/IngestSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/Server/IngestReview")).StatusCode);
    }

    [Fact]
    public async Task A_scan_parses_dropped_files_matches_kavita_series_proposes_new_series_and_groups_the_worklist()
    {
        using var site = await IngestSite.StartAsync();
        // Five drops: a title with a library folder, a volume-only name, a title only MangaBaka
        // knows, a Lantern Keeper chapter that finds no match, and a file that is not an archive.
        site.Drop("Harbor Lights/Harbor Lights v01 c004.cbz");
        site.Drop("Lantern Keeper/Lantern Keeper Vol 02.cbz");
        site.Drop("Steel Orchard/Steel Orchard c012.cbz");
        site.Drop("Lantern Keeper/Lantern Keeper c001.cbz");
        site.Drop("stray.png");

        await site.ScanAsync();

        var harbor = await site.ItemAsync("Harbor Lights v01 c004.cbz");
        // "v01 c004" parses to volume 01 and chapter 004 with the zero padding kept, and matches
        // Kavita series 1, whose folder already exists.
        Assert.Equal(("matched", 1, "Harbor Lights", "01", "004"), (harbor.Status, harbor.MatchedKavitaSeriesId, harbor.ParsedTitle, harbor.ParsedVolume, harbor.ParsedChapter));
        Assert.Equal(Path.Combine(site.Library, "Harbor Lights"), harbor.DestinationFullPath);
        var volume = await site.ItemAsync("Lantern Keeper Vol 02.cbz");
        // "Vol 02" yields a volume with a null chapter.
        Assert.Equal(("Lantern Keeper", "02", null), (volume.ParsedTitle, volume.ParsedVolume, volume.ParsedChapter));
        var steel = await site.ItemAsync("Steel Orchard c012.cbz");
        // Steel Orchard matches MangaBaka 103 instead, so it counts as matched but needs a new
        // series folder in the library.
        Assert.Equal(("matched", true, 103), (steel.Status, steel.RequiresNewSeriesFolder, steel.MangaBakaSeriesId));
        Assert.Equal(Path.Combine(site.Library, "Steel Orchard"), steel.DestinationFullPath);
        Assert.Equal("pending-review", (await site.ItemAsync("Lantern Keeper c001.cbz")).Status);
        // The PNG that is not an archive is moved into _skipped at the ingest root.
        Assert.True(File.Exists(Path.Combine(site.Ingest, "_skipped", "stray.png")));

        // The default worklist leaves out the matched Harbor Lights row. QuickFilter=all with
        // series grouping lists it and marks new series as created on import.
        var worklist = await site.Admin.GetStringAsync("/Server/Ingest");
        Assert.Contains("Lantern Keeper", worklist);
        Assert.DoesNotContain("Harbor Lights", worklist);
        var bySeries = await site.Admin.GetStringAsync("/Server/Ingest?QuickFilter=all&GroupBy=series");
        Assert.Contains("Harbor Lights", bySeries);
        Assert.Contains("new — create on import", bySeries);
        // The status handler answers JSON, and running is false because the scan has ended.
        var status = JsonDocument.Parse(await site.Admin.GetStringAsync("/Server/Ingest?handler=OperationStatus"));
        Assert.False(status.RootElement.GetProperty("running").GetBoolean());
    }

    [Fact]
    public async Task Routing_applies_series_to_a_folder_a_cluster_many_files_and_one_file_and_edits_parses()
    {
        using var site = await IngestSite.StartAsync();
        // Lantern Keeper files sit in their own folder, Quiet Sparrow's two files sit loose at the
        // root, and the Glass Tide zip holds two .cbz files.
        site.Drop("Lantern Keeper/Lantern Keeper c001.cbz");
        site.Drop("Lantern Keeper/Lantern Keeper c002.cbz");
        site.Drop("Quiet Sparrow c001.cbz");
        site.Drop("Quiet Sparrow c002.cbz");
        site.Drop("Odd Box/Odd Box c001.cbz");
        site.Drop("Glass Tide/Glass Tide Pack.zip", "Glass Tide v01.cbz", "Glass Tide v02 c010.cbz");
        await site.ScanAsync();
        var sparrow = await site.ItemAsync("Quiet Sparrow c001.cbz");
        // The loose Quiet Sparrow files stay pending but carry the cluster proposal as their match
        // method.
        Assert.Equal(("pending-review", LibraryIngestService.ClusterProposedMatchMethod), (sparrow.Status, sparrow.MatchMethod));

        // Naming a new series for the whole folder matches every file in it to a new library
        // folder, and SaveFolderMap stores the folder's series name.
        await site.PostAsync("ApplyFolderSeries", ("FolderMappingId", "1"), ("FolderTopPath", "Lantern Keeper"),
            ("FolderSeriesNameInput", "Lantern Keeper"), ("SaveFolderMap", "true"));
        var lantern = await site.ItemAsync("Lantern Keeper c002.cbz");
        Assert.Equal(("matched", true, Path.Combine(site.Library, "Lantern Keeper")), (lantern.Status, lantern.RequiresNewSeriesFolder, lantern.DestinationFullPath));
        Assert.Equal("Lantern Keeper", await site.Factory.WithAppDbAsync(db => db.LibraryIngestFolderSeriesMaps.Select(m => m.SeriesName).SingleAsync()));

        var cluster = await site.Factory.WithAppDbAsync(db => db.LibraryIngestItems.Where(i => i.FileName.StartsWith("Quiet")).Select(i => i.Id).ToListAsync());
        // ClusterItemIds repeats once per item, as a multi-select form sends it, and both rows are
        // matched to Kavita series 2.
        await site.PostAsync("ApplyClusterSeries", ("ClusterMappingId", "1"), ("ClusterItemIds", cluster[0].ToString()),
            ("ClusterItemIds", cluster[1].ToString()), ("ClusterKavitaSeriesId", "2"));
        Assert.All(await site.Factory.WithAppDbAsync(db => db.LibraryIngestItems.Where(i => cluster.Contains(i.Id)).ToListAsync()),
            item => Assert.Equal(("matched", 2), (item.Status, item.MatchedKavitaSeriesId)));

        var odd = await site.ItemAsync("Odd Box c001.cbz");
        // SaveTitleAlias stores the item's title, normalized to lower case, as an alias.
        await site.PostAsync("ApplyMatch", ("IngestItemId", odd.Id.ToString()), ("ManualKavitaSeriesId", "1"), ("SaveTitleAlias", "true"));
        Assert.Equal(1, (await site.ItemAsync("Odd Box c001.cbz")).MatchedKavitaSeriesId);
        Assert.Equal("odd box", await site.Factory.WithAppDbAsync(db => db.LibraryIngestTitleAliases.Select(a => a.NormalizedTitle).SingleAsync()));
        // Bulk apply overrides earlier routing: the Lantern Keeper row set by the folder step
        // moves to series 2.
        await site.PostAsync("BulkApplyMatch", ("BulkItemIds", odd.Id.ToString()), ("BulkItemIds", lantern.Id.ToString()), ("BulkKavitaSeriesId", "2"));
        Assert.Equal(2, (await site.ItemAsync("Lantern Keeper c002.cbz")).MatchedKavitaSeriesId);

        var first = await site.ItemAsync("Lantern Keeper c001.cbz");
        // A manual parse of volume 2, chapter 7 matches the row, and the proposed file name shows
        // the chapter padded to c007.
        await site.PostAsync("ApplyManualParse", ("IngestItemId", first.Id.ToString()), ("ParsedTitleEdit", "Lantern Keeper"),
            ("ParsedVolumeEdit", "2"), ("ParsedChapterEdit", "7"));
        first = await site.ItemAsync("Lantern Keeper c001.cbz");
        Assert.Equal(("matched", "2", "7"), (first.Status, first.ParsedVolume, first.ParsedChapter));
        Assert.Contains("c007", first.ProposedFileName);

        var pack = await site.ItemAsync("Glass Tide Pack.zip");
        // The pack is recorded as a container archive holding its two embedded files.
        Assert.Equal((true, 2), (pack.IsContainerArchive, pack.EmbeddedFileCount));
        var token = await site.Admin.TokenAsync("/Server/Ingest");
        // Built by hand because PostFormAsync cannot add headers. The X-Ingest-Async header makes
        // the handler answer JSON, which here carries the renamed entry.
        var request = new HttpRequestMessage(HttpMethod.Post, "/Server/Ingest?handler=ApplyEmbeddedParse")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["__RequestVerificationToken"] = token, ["IngestItemId"] = pack.Id.ToString(),
                ["EmbeddedEntryName"] = "Glass Tide v01.cbz", ["EmbeddedVolumeEdit"] = "1", ["EmbeddedChapterEdit"] = "3"
            })
        };
        request.Headers.Add("X-Ingest-Async", "1");
        var embedded = JsonDocument.Parse(await (await site.Admin.SendAsync(request)).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("Glass Tide v01 c003.cbz", embedded.GetProperty("fileName").GetString());
    }

    [Fact]
    public async Task Clear_reset_and_skip_rules_change_a_row_and_the_series_search_and_suggestions_answer_json()
    {
        using var site = await IngestSite.StartAsync();
        site.Drop("Harbor Lights/Harbor Lights c009.cbz");
        site.Drop("Skip Me/Skip Me c001.cbz");
        site.Drop("Skip Folder/Skip Folder c001.cbz");
        await site.ScanAsync();
        // Runs an inventory scan of library 1 directly, so the suggestions below have an inventory
        // source to offer.
        await site.Factory.WithScopeAsync(sp => sp.GetRequiredService<LibraryInventoryScanService>().ScanAsync(1, "manual", 1));
        var harbor = await site.ItemAsync("Harbor Lights c009.cbz");

        // ClearMatch sends the row back to review with the admin clear method. ResetMatch drops
        // that override, and the automatic match to series 1 returns.
        await site.PostAsync("ClearMatch", ("IngestItemId", harbor.Id.ToString()));
        Assert.Equal(("pending-review", LibraryIngestService.AdminOverrideClearMatchMethod), ((await site.ItemAsync(harbor.FileName)).Status, (await site.ItemAsync(harbor.FileName)).MatchMethod));
        await site.PostAsync("ResetMatch", ("IngestItemId", harbor.Id.ToString()));
        Assert.Equal(("matched", 1), ((await site.ItemAsync(harbor.FileName)).Status, (await site.ItemAsync(harbor.FileName)).MatchedKavitaSeriesId));

        // SkipSeries blocks by the item's title and SkipFolder by its top folder. Both leave the
        // row blocked and store a normalized title rule.
        await site.PostAsync("SkipSeries", ("IngestItemId", (await site.ItemAsync("Skip Me c001.cbz")).Id.ToString()));
        Assert.Equal("blocked", (await site.ItemAsync("Skip Me c001.cbz")).Status);
        await site.PostAsync("SkipFolder", ("FolderMappingId", "1"), ("FolderTopPath", "Skip Folder"));
        Assert.Equal("blocked", (await site.ItemAsync("Skip Folder c001.cbz")).Status);
        Assert.Equal(["skip folder", "skip me"], await site.Factory.WithAppDbAsync(db => db.LibraryIngestSeriesSkipRules.Select(r => r.NormalizedTitle).OrderBy(t => t).ToListAsync()));

        // The partial term "harb" finds series 1 first. The suggestions for the row include the
        // inventory entry for series 1 and MangaBaka 101.
        var search = JsonDocument.Parse(await site.Admin.GetStringAsync("/Server/Ingest?handler=SearchSeries&libraryId=1&term=harb")).RootElement;
        Assert.Equal(1, search.GetProperty("results")[0].GetProperty("kavitaSeriesId").GetInt32());
        var suggestions = JsonDocument.Parse(await site.Admin.GetStringAsync($"/Server/Ingest?handler=SeriesSuggestions&itemId={harbor.Id}")).RootElement.GetProperty("suggestions");
        Assert.Contains(suggestions.EnumerateArray(), s => s.GetProperty("source").GetString() == "inventory" && s.GetProperty("kavitaSeriesId").GetInt32() == 1);
        Assert.Contains(suggestions.EnumerateArray(), s => s.GetProperty("source").GetString() == "mangabaka" && s.GetProperty("mangaBakaSeriesId").GetInt32() == 101);
        // IncludeMatched=true lets the folder listing show the matched Harbor Lights row.
        var folderItems = await site.Admin.GetStringAsync("/Server/Ingest?handler=FolderItems&mappingId=1&topFolder=Harbor%20Lights&IncludeMatched=true");
        Assert.Contains("Harbor Lights c009.cbz", folderItems);
    }

    [Fact]
    public async Task The_review_queue_asks_one_question_and_its_answer_routes_the_folder()
    {
        using var site = await IngestSite.StartAsync();
        // A folder and a file title that match nothing yield one review question, shown with the
        // normalized title.
        site.Drop("Mystery Folder/Unknown Words c001.cbz");
        await site.ScanAsync();

        var review = await site.Admin.GetStringAsync("/Server/IngestReview");
        Assert.Contains("unknown words", review);
        Assert.Contains("Route the folder", review);
        // Answering from the review page routes the folder, empties the queue and sets the
        // proposed series name on the item.
        var answered = await site.Admin.PostFormAsync("/Server/IngestReview?handler=ApplyFolderSeries", "/Server/IngestReview",
            ("FolderMappingId", "1"), ("FolderTopPath", "Mystery Folder"), ("FolderSeriesNameInput", "Mystery Title"), ("SaveFolderMap", "true"));
        Assert.Contains("Nothing needs an answer right now.", await answered.Content.ReadAsStringAsync());
        Assert.Equal("Mystery Title", (await site.ItemAsync("Unknown Words c001.cbz")).ProposedSeriesName);
    }

    [Fact]
    public async Task Import_converts_to_webp_writes_the_series_folder_parks_sources_and_records_the_run()
    {
        using var site = await IngestSite.StartAsync();
        // Both files map to Harbor Lights: c004 is new, while c005 collides with a file already in
        // the library once the Harbor Again folder is routed to series 1.
        site.Drop("Harbor Lights/Harbor Lights v01 c004.cbz");
        site.Drop("Harbor Again/Harbor Lights v01 c005.cbz");
        File.WriteAllText(Path.Combine(site.Library, "Harbor Lights", "Harbor Lights v01 c005.cbz"), "already there");
        await site.ScanAsync();
        await site.PostAsync("ApplyFolderSeries", ("FolderMappingId", "1"), ("FolderTopPath", "Harbor Again"), ("FolderKavitaSeriesId", "1"));

        Assert.Equal(HttpStatusCode.Redirect, (await site.PostAsync("RunImport")).StatusCode);
        // The import runs on the job queue after the redirect, so the test waits for a completed
        // run row.
        await site.WaitAsync(db => db.LibraryIngestImportRuns.AnyAsync(r => r.Status == "completed"));

        var imported = Path.Combine(site.Library, "Harbor Lights", "Harbor Lights v01 c004.cbz");
        using (var zip = ZipFile.OpenRead(imported))
        {
            Assert.Equal(2, zip.Entries.Count);
            // WebP files begin with the RIFF header, so a first byte of 'R' shows both pages were
            // converted; a PNG page begins with byte 0x89.
            Assert.All(zip.Entries, entry => Assert.Equal((byte)'R', new BinaryReader(entry.Open()).ReadBytes(1)[0]));
        }

        // Sources are parked under _completed or _conflict by outcome, keeping their top folder.
        Assert.True(File.Exists(Path.Combine(site.Ingest, "_completed", "Harbor Lights", "Harbor Lights v01 c004.cbz")));
        Assert.True(File.Exists(Path.Combine(site.Ingest, "_conflict", "Harbor Again", "Harbor Lights v01 c005.cbz")));
        // The file already in the library is left untouched.
        Assert.Equal("already there", File.ReadAllText(Path.Combine(site.Library, "Harbor Lights", "Harbor Lights v01 c005.cbz")));
        var run = await site.Factory.WithAppDbAsync(db => db.LibraryIngestImportRuns.SingleAsync());
        Assert.Equal((1, 1, "manual"), (run.FilesProcessed, run.FilesConflicted, run.TriggerType));
        Assert.True(run.SpaceSavedBytes > 0);
        var records = await site.Factory.WithAppDbAsync(db => db.LibraryIngestProcessingRecords.OrderBy(r => r.Outcome).ToListAsync());
        // Ordered by Outcome text, "conflicted" sorts before "imported", and only the imported
        // file was converted.
        Assert.Equal([("conflicted", "not-attempted"), ("imported", "converted")], records.Select(r => (r.Outcome, r.ConversionResult)));

        // The run report names the conflict reason, the source folder and the imported path.
        var report = await site.Admin.GetStringAsync($"/Server/IngestRunReport?RunId={run.Id}");
        Assert.Contains("already in library", report);
        Assert.Contains("Folder Harbor Again", report);
        Assert.Contains(imported, report);
        Assert.Contains($"Run #{run.Id}", await site.Admin.GetStringAsync("/Server/Ingest?tab=runs"));
    }

    [Fact]
    public async Task The_scheduled_scan_chains_an_import_when_asked_and_the_import_job_runs_on_its_own()
    {
        using var site = await IngestSite.StartAsync();
        site.Drop("Harbor Lights/Harbor Lights v01 c004.cbz");
        await site.Factory.SetSettingAsync(ApplicationSetting.LibraryIngestAutoImportAfterScanKey, "True");
        // The jobs are keyed by their setting key, so the test can run the scan and import jobs
        // directly, outside the queue and the page.
        var jobs = site.Factory.Services.GetServices<IBackgroundJob>().ToDictionary(job => job.Key);

        // A scheduled scan with auto import on stores its run with trigger "scheduled" and chains
        // an import recorded as auto-after-scan.
        var scan = await jobs[ApplicationSetting.LibraryIngestScanCronKey].RunAsync(new BackgroundJobRunContext(null, BackgroundJobTrigger.Scheduled), CancellationToken.None);
        Assert.Equal(BackgroundJobRunState.Succeeded, scan.State);
        await site.WaitAsync(db => db.LibraryIngestImportRuns.AnyAsync(r => r.TriggerType == "auto-after-scan" && r.Status == "completed"));
        Assert.Equal("scheduled", await site.Factory.WithAppDbAsync(db => db.LibraryIngestScanRuns.Select(r => r.Trigger).SingleAsync()));
        Assert.True(File.Exists(Path.Combine(site.Library, "Harbor Lights", "Harbor Lights v01 c004.cbz")));

        site.Drop("Harbor Lights/Harbor Lights v01 c005.cbz");
        await site.ScanAsync();
        // The import job run on its own records trigger type cron, and the newest run is the last
        // one by Id.
        var import = await jobs[ApplicationSetting.LibraryIngestImportCronKey].RunAsync(new BackgroundJobRunContext(null, BackgroundJobTrigger.Scheduled), CancellationToken.None);
        Assert.Equal(BackgroundJobRunState.Succeeded, import.State);
        Assert.Equal("cron", await site.Factory.WithAppDbAsync(db => db.LibraryIngestImportRuns.OrderBy(r => r.Id).Select(r => r.TriggerType).LastAsync()));
        Assert.True(File.Exists(Path.Combine(site.Library, "Harbor Lights", "Harbor Lights v01 c005.cbz")));
    }

    [Fact]
    public async Task An_ingest_folder_that_goes_offline_is_reported_and_alerts_once_then_once_more_when_it_returns()
    {
        // The factory comes from stand.App(), so messages sent to webhook 41 can be read back. The
        // notification row points user 1's server messages at that webhook.
        await using var stand = await DiscordStandIn.StartAsync();
        using var site = await IngestSite.StartAsync(factory: stand.App());
        await site.Factory.WithAppDbAsync(db =>
        {
            db.NotificationSettings.Add(new NotificationSettings { UserId = 1, ServerMessageWebhookUrl = DiscordStandIn.Url(41), CreatedAt = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });
        site.Drop("Harbor Lights/Harbor Lights v01 c004.cbz");
        // Moving the ingest folder away makes it look unmounted; two scans while it is gone must
        // still send only one offline alert.
        Directory.Move(site.Ingest, site.Ingest + "-unmounted");

        await site.ScanAsync();
        await site.ScanAsync();
        Assert.Contains("reported their volume offline", await site.Admin.GetStringAsync("/Server/Ingest"));
        Directory.Move(site.Ingest + "-unmounted", site.Ingest);
        // After the folder is moved back, a third scan sends the back-online alert and matches the
        // file that was waiting.
        await site.ScanAsync();

        // Only ingest titles are compared, so other messages on the webhook do not affect the
        // check.
        var titles = (await stand.MessagesAsync(41, atLeast: 2)).SelectMany(m => m.Titles).Where(t => t.StartsWith("Library ingest")).ToList();
        Assert.Equal(["Library ingest folder offline", "Library ingest folder back online"], titles);
        Assert.Equal("matched", (await site.ItemAsync("Harbor Lights v01 c004.cbz")).Status);
    }

    [Fact]
    public async Task Runs_left_running_by_an_earlier_process_are_marked_interrupted_at_the_next_start()
    {
        using var factory = new AppFactory();
        // CreateClient starts the host, so its hosted services have already run against empty
        // tables; the reconciler is started again once the stale rows exist.
        factory.CreateClient();
        var earlier = DateTime.UtcNow.AddDays(-1);
        await factory.WithAppDbAsync(db =>
        {
            db.LibraryIngestImportRuns.Add(new LibraryIngestImportRun { RunIdentifier = Guid.NewGuid(), TriggerType = "manual", Status = "running", StartedAtUtc = earlier });
            db.LibraryIngestScanRuns.Add(new LibraryIngestScanRun { Trigger = "manual", Status = "running", StartedAtUtc = earlier });
            db.LibraryInventoryScanRuns.Add(new LibraryInventoryScanRun { Trigger = "manual", Status = "running", StartedAtUtc = earlier });
            // This scan run starts one minute in the future, so it stays running.
            db.LibraryIngestScanRuns.Add(new LibraryIngestScanRun { Trigger = "manual", Status = "running", StartedAtUtc = DateTime.UtcNow.AddMinutes(1) });
            return db.SaveChangesAsync();
        });

        var reconciler = factory.Services.GetServices<IHostedService>().OfType<StartupRunReconcilerService>().Single();
        await reconciler.StartAsync(CancellationToken.None);

        var statuses = await factory.WithAppDbAsync(async db =>
            (await db.LibraryIngestImportRuns.Select(r => r.Status).ToListAsync())
            .Concat(await db.LibraryIngestScanRuns.OrderBy(r => r.Id).Select(r => r.Status).ToListAsync())
            .Concat(await db.LibraryInventoryScanRuns.Select(r => r.Status).ToListAsync()).ToList());
        // The order is import runs, then scan runs by Id, then inventory runs; every run from the
        // day before becomes interrupted.
        Assert.Equal(["interrupted", "interrupted", "running", "interrupted"], statuses);
    }
}
