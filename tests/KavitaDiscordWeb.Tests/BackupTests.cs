/*
 * Tests of the admin server pages for backups, logs, labs and the /Server landing page. Each test
 * starts its own AppFactory, posts forms with an admin client, reads the first alert of the
 * returned page through Alert, then checks the files under the factory's temp folder, the stored
 * ApplicationSettings rows or services taken from the running program.
 */
using System.Net;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.BackgroundJobs;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Events;

namespace KavitaDiscordWeb.Tests;

/// <summary>/Server/Backups, /Server/Logs, /Server/Labs and the /Server landing page.</summary>
public class BackupTests
{
    /// <summary>
    /// Returns the HTML-decoded text between the first role="alert"&gt; and the next &lt;/div&gt;,
    /// or "" when the page has no alert; 13 is the length of role="alert"&gt;, which skips the
    /// marker itself.
    /// </summary>
    private static string Alert(string html)
    {
        var start = html.IndexOf("role=\"alert\">", StringComparison.Ordinal);
        return start < 0 ? "" : WebUtility.HtmlDecode(html[(start + 13)..html.IndexOf("</div>", start, StringComparison.Ordinal)]);
    }

    /// <summary>
    /// Posts the form fields through PostFormAsync and returns the answer's body, so Alert and
    /// Contains can read the result page.
    /// </summary>
    private static async Task<string> PostAsync(HttpClient admin, string url, string page, params (string, string)[] fields) =>
        await (await admin.PostFormAsync(url, page, fields)).Content.ReadAsStringAsync();

    [Fact]
    public async Task Back_up_now_writes_a_valid_copy_prunes_past_the_retention_and_delete_removes_one()
    {
        using var factory = new AppFactory();
        var admin = await factory.AdminAsync();
        var folder = Path.Combine(factory.Folder, "elsewhere");

        // A retention of 91 is over the limit of 90: the form is refused and the backup folder is
        // not created, so validation runs before anything touches the disk.
        var refused = await PostAsync(admin, "/Server/Backups", "/Server/Backups",
            ("DatabaseBackupEnabled", "true"), ("DatabaseBackupPath", folder), ("DatabaseBackupRetentionCount", "91"));
        Assert.Equal("Keep between 1 and 90 backups.", Alert(refused));
        Assert.False(Directory.Exists(folder));
        var saved = await PostAsync(admin, "/Server/Backups", "/Server/Backups",
            ("DatabaseBackupEnabled", "true"), ("DatabaseBackupPath", folder), ("DatabaseBackupRetentionCount", "2"));
        Assert.Equal("Backup settings saved.", Alert(saved));
        Assert.Contains($"<code>{folder}</code>", saved);

        // Two older backup names are written and dated 30 days back so that the retention count of
        // 2 has something to prune.
        foreach (var old in new[] { "app-backup-20200101-000000.db", "app-backup-20200102-000000.db" })
        {
            File.WriteAllText(Path.Combine(folder, old), "");
            File.SetLastWriteTimeUtc(Path.Combine(folder, old), DateTime.UtcNow.AddDays(-30));
        }

        // With a retention of 2, the new backup and the newer old file (20200102) are kept and
        // 20200101 is pruned, hence one pruned file.
        var backedUp = await PostAsync(admin, "/Server/Backups?handler=BackupNow", "/Server/Backups");
        Assert.Contains("Pruned 1 older backup(s).", Alert(backedUp));
        // The new file's name is not known in advance, so it is found as the one file left after
        // setting aside the kept old one.
        var written = Directory.GetFiles(folder).Select(Path.GetFileName).Except(["app-backup-20200102-000000.db"]).Single()!;
        Assert.Contains($"<code>{written}</code>", backedUp);
        // The copy is opened read-only with pooling off, so no pooled handle keeps the file open
        // when the delete below and the temp folder cleanup remove it.
        await using (var copy = new SqliteConnection($"Data Source={Path.Combine(folder, written)};Mode=ReadOnly;Pooling=False"))
        {
            await copy.OpenAsync();
            await using var command = copy.CreateCommand();
            command.CommandText = "SELECT Value FROM ApplicationSettings WHERE Key = 'database_backup_retention_count'";
            // The copy holds the retention row saved just before, showing it was taken from the
            // live database after the settings were stored.
            Assert.Equal("2", await command.ExecuteScalarAsync());
        }

        // A name that climbs out of the backup folder is refused with the generic message and no
        // file is removed.
        Assert.Equal("That backup could not be deleted.", Alert(await PostAsync(admin, "/Server/Backups?handler=DeleteBackup", "/Server/Backups", ("fileName", "../data/app.db"))));
        var deleted = await PostAsync(admin, "/Server/Backups?handler=DeleteBackup", "/Server/Backups", ("fileName", written));
        Assert.Equal($"Deleted {written}.", Alert(deleted));
        Assert.Equal(["app-backup-20200102-000000.db"], Directory.GetFiles(folder).Select(Path.GetFileName));
        Assert.Equal("true", await factory.WithAppDbAsync(db =>
            db.ApplicationSettings.Where(s => s.Key == ApplicationSetting.DatabaseBackupLastOkKey).Select(s => s.Value).SingleAsync()));
    }

    [Fact]
    public async Task Scheduled_backups_are_skipped_while_switched_off_but_run_by_hand()
    {
        using var factory = new AppFactory();
        var admin = await factory.AdminAsync();
        // No DatabaseBackupPath is posted, so the backup below goes to the default data/backups
        // folder under the factory's temp folder.
        var saved = await PostAsync(admin, "/Server/Backups", "/Server/Backups", ("DatabaseBackupEnabled", "false"), ("DatabaseBackupRetentionCount", "7"));
        Assert.Equal("Backup settings saved. Scheduled backups are off — existing files are left alone.", Alert(saved));
        var job = factory.Services.GetServices<IBackgroundJob>().Single(j => j.Key == ApplicationSetting.DatabaseBackupCronKey);

        // Called directly on the job rather than from the page: the scheduled trigger honours the
        // switch and is skipped, while the manual one still writes a backup, so exactly one file
        // exists.
        var scheduled = await job.RunAsync(new BackgroundJobRunContext(Trigger: BackgroundJobTrigger.Scheduled), CancellationToken.None);
        var manual = await job.RunAsync(new BackgroundJobRunContext(1, BackgroundJobTrigger.Manual), CancellationToken.None);

        Assert.Equal(BackgroundJobRunState.Skipped, scheduled.State);
        Assert.Equal(BackgroundJobRunState.Succeeded, manual.State);
        Assert.Single(Directory.GetFiles(Path.Combine(factory.Folder, "data", "backups")));
    }

    [Fact]
    public async Task Logs_are_listed_and_download_and_a_new_level_applies_at_once()
    {
        using var factory = new AppFactory();
        var admin = await factory.AdminAsync();
        var page = await admin.GetStringAsync("/Server/Logs");
        // The page lists a log file named marginalia- plus eight digits; an empty match would mean
        // none is listed.
        var file = System.Text.RegularExpressions.Regex.Match(page, @"marginalia-\d{8}\.log").Value;
        Assert.NotEqual("", file);
        var download = await admin.GetAsync($"/Server/Logs?handler=Download&file={file}");
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        // The log already holds the migration lines written when the program started on its fresh
        // database.
        Assert.Contains("Applying migration '20261214104000_AddBackgroundJobExecutionStates'", await download.Content.ReadAsStringAsync());
        // A file name that climbs out of the log folder answers 404 rather than a file.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/Server/Logs?handler=Download&file=../app.db")).StatusCode);

        // A retention of 0 is out of range, and the refused form leaves the running log level at
        // Information.
        Assert.Equal("Retention must be between 1 and 365 days.", Alert(await PostAsync(admin, "/Server/Logs", "/Server/Logs",
            ("LogRetentionDays", "0"), ("MinimumLogLevel", "Debug"))));
        Assert.Equal(LogEventLevel.Information, factory.Services.GetRequiredService<LogLevelSwitches>().AppLevel);
        await admin.PostFormAsync("/Server/Logs", "/Server/Logs", ("LogRetentionDays", "30"), ("MinimumLogLevel", "Debug"));

        // After a valid post the level switch is Debug at once, without a restart, and both values
        // are stored as settings rows.
        Assert.Equal(LogEventLevel.Debug, factory.Services.GetRequiredService<LogLevelSwitches>().AppLevel);
        var stored = await factory.WithAppDbAsync(db => db.ApplicationSettings.ToDictionaryAsync(s => s.Key, s => s.Value));
        Assert.Equal("30", stored[ApplicationSetting.LogRetentionDaysKey]);
        Assert.Equal("Debug", stored[ApplicationSetting.LogLevelKey]);
    }

    [Fact]
    public async Task Labs_switches_library_ingest_and_the_server_page_shows_it()
    {
        using var factory = new AppFactory();
        var admin = await factory.AdminAsync();
        // The landing page reports the Labs switch, which starts off on a fresh database.
        Assert.Contains("Library Ingest: off", await admin.GetStringAsync("/Server"));

        var toggled = await PostAsync(admin, "/Server/Labs?handler=ToggleIngest", "/Server/Labs", ("LibraryIngestEnabled", "true"));

        Assert.Equal("Library Ingest is now visible to admins.", Alert(toggled));
        Assert.Contains("Library Ingest: on", await admin.GetStringAsync("/Server"));
        // The stored value is "True" with a capital T, as a bool is written out by its ToString.
        Assert.Equal("True", await factory.WithAppDbAsync(db =>
            db.ApplicationSettings.Where(s => s.Key == ApplicationSetting.LibraryIngestEnabledKey).Select(s => s.Value).SingleAsync()));
        // Labs is for admins only: a reader's request gets anything but 200.
        Assert.NotEqual(HttpStatusCode.OK, (await (await factory.ReaderAsync()).GetAsync("/Server/Labs")).StatusCode);
    }
}
