/*
 * Tests Discord notifications end to end: notices about the server itself, start-up baselines,
 * scan summaries, the update check's announcements, and the webhook settings pages for admins and
 * readers. Webhook URLs point at an in-memory Discord server, and the tests read the messages it
 * records. SeedAppDbAsync writes app rows before the program starts, so that start-up work sees
 * them; factory.Client() or a signed-in client then starts the program. In this file the update
 * check runs through RunSettledUpdateCheckAsync: one run records the libraries' scan marks, and
 * the next run, after the marks are backdated, treats them as settled.
 */
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using StandIns;

namespace KavitaDiscordWeb.Tests;

public class NotificationTests
{
    /// <summary>
    /// Settings for one user that hold only a server message webhook; webhookId chooses the URL, so
    /// each user's messages can be told apart.
    /// </summary>
    private static NotificationSettings ServerMessages(int userId, int webhookId) =>
        new() { UserId = userId, ServerMessageWebhookUrl = DiscordStandIn.Url(webhookId), CreatedAt = DateTime.UtcNow };

    [Fact]
    public async Task A_worker_that_stops_sends_the_urgent_server_notice_to_the_admins_channel_only()
    {
        await using var stand = await DiscordStandIn.StartAsync();
        // QuitsAtOnce's ExecuteAsync returns a completed task at once, so the monitored worker
        // stops as soon as the host starts it.
        using var factory = stand.App(more: services => services.AddMonitoredHostedService<QuitsAtOnce>("Test worker"));
        await factory.SeedAppDbAsync(db =>
        {
            // Users 1 and 2 both have server webhooks, and only user 1's, 11, is expected to
            // receive the notice.
            db.NotificationSettings.AddRange(ServerMessages(1, 11), ServerMessages(2, 12));
            // Routine notices are off for the admin; a stopped worker is not routine.
            db.EventSubscriptions.Add(new EventSubscription { UserId = 1, EventType = "SystemNotifications", CreatedAt = DateTime.UtcNow });
        });
        // Starting the program runs the worker, which stops during start-up; the notice is then
        // sent in the background.
        factory.Client();

        // MessagesAsync polls for up to about five seconds, 100 tries of 50 ms, until webhook 11
        // has a message.
        var message = Assert.Single(await stand.MessagesAsync(11));
        Assert.Equal("⚠️ Background Worker Stopped", message.Titles.First());
        Assert.Contains("Test worker", message.Payload.ToJsonString());
        // With atLeast 0 the wait loop ends at once, so webhook 12 is checked without waiting,
        // relying on the earlier wait for 11.
        Assert.Empty(await stand.MessagesAsync(12, atLeast: 0));
    }

    [Fact]
    public async Task Maintenance_mode_at_start_is_announced_even_though_kavita_cannot_name_the_admins()
    {
        await using var stand = await DiscordStandIn.StartAsync();
        // No Kavita database is created, so the admins cannot be looked up there; the notice is
        // still expected at user 1's server webhook.
        using var factory = stand.App(createKavitaDatabase: false);
        await factory.SeedAppDbAsync(db => db.NotificationSettings.Add(ServerMessages(1, 11)));
        factory.Client();

        var message = Assert.Single(await stand.MessagesAsync(11));
        Assert.StartsWith("⚠\uFE0F Maintenance Mode", message.Titles.First());
    }

    [Fact]
    public async Task At_start_active_routes_without_a_baseline_are_stamped_so_old_series_are_not_announced()
    {
        // No Discord server is started, since only the stored marks are checked.
        using var factory = new AppFactory();
        await factory.SeedAppDbAsync(db =>
        {
            // "Manga" serves library 1 and so is an active route. "Unused" has no library and must
            // keep a null baseline.
            db.NotificationGroups.Add(new NotificationGroup { Name = "Manga", WebhookUrl = DiscordStandIn.Url(21), Libraries = { new LibraryNotificationGroup { LibraryId = 1 } } });
            db.NotificationGroups.Add(new NotificationGroup { Name = "Unused", WebhookUrl = DiscordStandIn.Url(22) });
            // User 2's NewSeries subscription together with the Everything chapter scope makes
            // their settings an active route too.
            db.EventSubscriptions.Add(new EventSubscription { UserId = 2, EventType = "NewSeries", IsEnabled = true, CreatedAt = DateTime.UtcNow });
            db.NotificationSettings.Add(new NotificationSettings { UserId = 2, NewChapterScope = NewChapterScope.Everything, CreatedAt = DateTime.UtcNow });
            db.SeriesWatchlists.Add(new SeriesWatchlist { UserId = 2, SeriesId = 2, SeriesName = "Paper Moons", IsEnabled = true, CreatedAt = DateTime.UtcNow });
        });
        // Starting the program runs the start-up stamping.
        factory.Client();

        var groups = await factory.WithAppDbAsync(db => db.NotificationGroups.OrderBy(g => g.Id).ToListAsync());
        // The group and the reader get the same marks, series 6 and file 9, taken from the Kavita
        // database the factory creates, so the series already there count as seen.
        Assert.Equal((6, 9), (groups[0].LastSeenSeriesId, groups[0].LastSeenMangaFileId));
        Assert.Null(groups[1].LastSeenSeriesId);
        var settings = await factory.WithAppDbAsync(db => db.NotificationSettings.SingleAsync());
        Assert.Equal((6, 9), (settings.LastSeenSeriesId, settings.LastSeenMangaFileId));
        // The watchlist gets its own file mark, 4, not the library-wide 9.
        Assert.Equal(4, (await factory.WithAppDbAsync(db => db.SeriesWatchlists.SingleAsync())).LastSeenMangaFileId);
    }

    [Fact]
    public async Task Scan_summaries_lists_only_the_signed_in_readers_own()
    {
        using var factory = new AppFactory();
        await factory.SetLinksAsync();
        // The summaries below belong to users 2 and 1, and only user 2's is expected on the
        // signed-in reader's page.
        var client = await factory.ReaderAsync();
        await factory.WithScopeAsync(async services =>
        {
            var summaries = services.GetRequiredService<ScanSummaryService>();
            var series = await services.GetRequiredService<KavitaDiscordWeb.Data.KavitaDbContext>().Series.ToListAsync();
            // Every Kavita series goes into user 2's new-series summary, so the page's count of 6
            // equals the number of Series rows.
            await summaries.CreateNewSeriesSummaryAsync(ScanSummaryService.ScanSummaryOwner.ForUser(2), series, default);
            // User 1's update digest must not appear on user 2's page.
            await summaries.CreateSeriesUpdateSummaryAsync(ScanSummaryService.ScanSummaryOwner.ForUser(1),
                [new ScanSummaryService.SeriesUpdateSummaryInput(1, "Harbor Lights", 2)], default);
            return 0;
        });

        var page = await client.GetStringAsync("/ScanSummaries");
        var token = await factory.WithAppDbAsync(db => db.ScanSummaries.Where(s => s.UserId == 2).Select(s => s.Token).SingleAsync());
        Assert.Contains($"/ScanSummary/{token}", page);
        Assert.Contains("6 new series added", page);
        Assert.DoesNotContain("Series update digest", page);
    }

    [Fact]
    public async Task Onboarding_saves_a_discord_webhook_and_its_test_gets_through_a_rate_limit()
    {
        await using var stand = await DiscordStandIn.StartAsync();
        using var factory = stand.App();
        await factory.SetLinksAsync();
        var client = await factory.ReaderAsync();

        // A webhook URL on another host is refused with 400 before anything is stored.
        var refused = await client.PostFormAsync("/Onboarding?handler=SaveWebhook", "/", ("globalWebhookUrl", "https://example.org/api/webhooks/1/x"));
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, refused.StatusCode);
        await client.PostFormAsync("/Onboarding?handler=SaveWebhook", "/", ("globalWebhookUrl", DiscordStandIn.Url(31)));
        Assert.Equal(DiscordStandIn.Url(31), await factory.WithAppDbAsync(db => db.NotificationSettings.Select(s => s.GlobalWebhookUrl).SingleAsync()));

        // The next request to webhook 31 is answered as rate-limited with a 0.2-second retry
        // delay. The test still reports ok and exactly one message arrives, so the send waits and
        // goes through once.
        stand.Discord.RateLimitNext(1, retryAfterSeconds: 0.2);
        var test = await client.PostFormAsync("/Onboarding?handler=TestWebhook", "/", ("webhookUrl", DiscordStandIn.Url(31)));
        Assert.Contains("\"ok\":true", await test.Content.ReadAsStringAsync());
        Assert.Equal("✅ Marginalia test message", Assert.Single(await stand.MessagesAsync(31)).Titles.First());
    }

    [Fact]
    public async Task The_update_check_announces_what_a_settled_scan_added_to_groups_readers_and_watchlists()
    {
        await using var stand = await DiscordStandIn.StartAsync();
        using var factory = stand.App();
        var dump = MangaBakaTests.WriteSampleDump(factory);
        await factory.SeedAppDbAsync(db =>
        {
            // The scheduled update check is switched off, so only the runs this test triggers
            // happen. The base URL feeds the scan-summary links, and the dump path feeds the
            // metadata lookups.
            db.ApplicationSettings.AddRange(
                new ApplicationSetting { Key = ApplicationSetting.SeriesUpdateCheckCronKey + "_enabled", Value = "False" },
                new ApplicationSetting { Key = ApplicationSetting.AppBaseUrlKey, Value = "http://127.0.0.1:5000/" },
                new ApplicationSetting { Key = ApplicationSetting.MangaBakaSeriesDatabasePathKey, Value = dump });
            // Group "Comics" covers library 2 and posts to webhook 41.
            db.NotificationGroups.Add(new NotificationGroup { Name = "Comics", WebhookUrl = DiscordStandIn.Url(41), Libraries = { new LibraryNotificationGroup { LibraryId = 2 } } });
            db.EventSubscriptions.Add(new EventSubscription { UserId = 2, EventType = "NewSeries", IsEnabled = true });
            // User 2's own route is webhook 42, with every new chapter reported.
            db.NotificationSettings.Add(new NotificationSettings { UserId = 2, GlobalWebhookUrl = DiscordStandIn.Url(42), NewChapterScope = NewChapterScope.Everything });
            // User 2 watches series 1 with a 50 percent catch-up threshold and publishing-status
            // alerts.
            db.SeriesWatchlists.Add(new SeriesWatchlist { UserId = 2, SeriesId = 1, SeriesName = "Harbor Lights", IsEnabled = true, AlertThresholdPercentage = 50, PublishingStatusAlertsEnabled = true });
            // The admin watches the same series with publishing alerts paused.
            db.NotificationSettings.Add(new NotificationSettings { UserId = 1, GlobalWebhookUrl = DiscordStandIn.Url(44), PublishingAlertsPausedUntilUtc = DateTime.UtcNow.AddDays(1) });
            db.SeriesWatchlists.Add(new SeriesWatchlist { UserId = 1, SeriesId = 1, SeriesName = "Harbor Lights", PublishingStatusAlertsEnabled = true });
        });
        // The admin client runs jobs by cron key through RunJobAsync.
        var admin = await factory.AdminAsync();
        // The metadata cache job matches the watched series in the dump. Its first run adds the
        // dump's lookup tables, which changes the dump's identity: the second run records the
        // matches under the identity they keep from then on.
        await admin.RunJobAsync(ApplicationSetting.SeriesMetadataCacheRefreshCronKey);
        await admin.RunJobAsync(ApplicationSetting.SeriesMetadataCacheRefreshCronKey);

        await RunSettledUpdateCheckAsync(factory, admin); // first sight of the libraries, then the baselines
        // The first settled check only records baselines, so no webhook has been posted to yet.
        Assert.Empty(stand.Discord.Messages);

        // New Kavita series 101, 102 and 103 land in libraries 1, 2 and 3, each with one volume,
        // chapter and file. Chapters 104 and 105 join volume 1 and chapter 106 joins volume 3, so
        // existing series also gain files past the stamped marks.
        factory.KavitaSql("""
            INSERT INTO Series (Id, Name, NormalizedName, LocalizedName, OriginalName, SortName, CreatedUtc, Created, LastChapterAddedUtc,
              LastFolderScannedUtc, LastModifiedUtc, LastModified, LibraryId, Format, AvgHoursToRead, MinHoursToRead, MaxHoursToRead,
              Pages, WordCount, AniListId, HardcoverId, MalId, MangaBakaId, MetronId) VALUES
              (101, 'North Wind', 'northwind', 'North Wind', 'North Wind', 'North Wind', '2026-12-10', '2026-12-10', '2026-12-10', '2026-12-10', '2026-12-10', '2026-12-10', 1, 1, 1, 1, 1, 20, 0, 0, 0, 0, 0, 0),
              (102, 'Iron Bloom', 'ironbloom', 'Iron Bloom', 'Iron Bloom', 'Iron Bloom', '2026-12-10', '2026-12-10', '2026-12-10', '2026-12-10', '2026-12-10', '2026-12-10', 2, 1, 1, 1, 1, 20, 0, 0, 0, 0, 0, 0),
              (103, 'Vault Keys', 'vaultkeys', 'Vault Keys', 'Vault Keys', 'Vault Keys', '2026-12-10', '2026-12-10', '2026-12-10', '2026-12-10', '2026-12-10', '2026-12-10', 3, 1, 1, 1, 1, 20, 0, 0, 0, 0, 0, 0);
            INSERT INTO Volume (Id, SeriesId, Name, Number, MinNumber, Created, LastModified) VALUES
              (101, 101, '1', 1, 1, '2026-12-10', '2026-12-10'), (102, 102, '1', 1, 1, '2026-12-10', '2026-12-10'), (103, 103, '1', 1, 1, '2026-12-10', '2026-12-10');
            INSERT INTO Chapter (Id, VolumeId, Number, Title, Pages, IsSpecial, Created, LastModified) VALUES
              (101, 101, '1', 'a', 20, 0, '2026-12-10', '2026-12-10'), (102, 102, '1', 'b', 20, 0, '2026-12-10', '2026-12-10'),
              (103, 103, '1', 'c', 20, 0, '2026-12-10', '2026-12-10'), (104, 1, '4', 'd', 40, 0, '2026-12-10', '2026-12-10'),
              (105, 1, '5', 'e', 40, 0, '2026-12-10', '2026-12-10'), (106, 3, '2', 'f', 24, 0, '2026-12-10', '2026-12-10');
            INSERT INTO MangaFile (Id, ChapterId, FilePath, Bytes) VALUES
              (101, 101, 'a.cbz', 1), (102, 102, 'b.cbz', 1), (103, 103, 'c.cbz', 1), (104, 104, 'd.cbz', 1), (105, 105, 'e.cbz', 1), (106, 106, 'f.cbz', 1);
            """);
        // MangaBaka series 101 is the cached match for Kavita series 1, which is unrelated to the
        // new Kavita series 101. Marking it completed is therefore a publishing-status change for
        // the watched series.
        NotificationSupport.Sql(dump, "UPDATE series SET status = 'completed' WHERE id = 101");
        await RunSettledUpdateCheckAsync(factory, admin); // the scan moved the marks, then it settles

        // Group 41 gets a new-series post naming Iron Bloom, library 2's newcomer, then a chapters
        // post naming Steel Orchard.
        var group = await stand.MessagesAsync(41, atLeast: 2);
        Assert.Equal(["🆕 New series added", "📚 New chapters"], group.Select(m => m.Titles.First()));
        Assert.Contains("Iron Bloom", group[0].Payload.ToJsonString());
        Assert.Contains("Steel Orchard", group[1].Payload.ToJsonString());
        // The reader's four posts arrive in the order new series, new chapters, catch-up,
        // publishing status.
        var reader = await stand.MessagesAsync(42, atLeast: 4);
        Assert.Equal(["🆕 New series added", "📚 New chapters", "⏰ Time to Catch Up", "📣 Publishing status changed"], reader.Select(m => m.Titles.First()));
        Assert.Contains("North Wind", reader[0].Payload.ToJsonString());
        // The reader's new-series list names North Wind from library 1 but neither the library 2
        // nor the library 3 newcomer.
        Assert.DoesNotContain("Vault Keys", reader[0].Payload.ToJsonString());
        Assert.DoesNotContain("Iron Bloom", reader[0].Payload.ToJsonString());
        // The chapters post links to its scan summary under the configured base URL.
        Assert.Contains("http://127.0.0.1:5000/ScanSummary/", reader[1].Payload.ToJsonString());
        // The admin's publishing alerts are paused for a day, so webhook 44 gets nothing. The
        // watchlist row still records the observed status "completed".
        Assert.Empty(await stand.MessagesAsync(44, atLeast: 0));
        Assert.Equal("completed", await factory.WithAppDbAsync(db => db.SeriesWatchlists.Where(w => w.UserId == 1).Select(w => w.LastObservedMangaBakaStatus).SingleAsync()));
    }

    [Fact]
    public async Task Server_webhooks_page_saves_the_admins_webhooks_and_groups_and_sends_a_test()
    {
        await using var stand = await DiscordStandIn.StartAsync();
        using var factory = stand.App();
        await factory.SetLinksAsync();
        var admin = await factory.AdminAsync();
        const string page = "/Server/Webhooks";

        // "25:00" is outside the 24-hour range and is refused with a message naming the HH:mm UTC
        // format.
        var badTime = await admin.PostFormAsync(page, page, ("ServerAchievementMuteStartUtc", "25:00"), ("ServerAchievementMuteEndUtc", "07:00"));
        Assert.Contains("Server webhook quiet hours must use 24-hour HH:mm format (UTC).", await badTime.Content.ReadAsStringAsync());
        // A webhook URL on a host other than Discord is refused.
        var badUrl = await admin.PostFormAsync(page, page, ("ServerAchievementWebhookUrl", "https://example.org/api/webhooks/1/x"));
        Assert.Contains("Invalid server achievement webhook URL.", await badUrl.Content.ReadAsStringAsync());
        // Neither refused post stored any settings.
        Assert.False(await factory.WithAppDbAsync(db => db.NotificationSettings.AnyAsync()));

        // The role is given as a Discord mention and stored as its digits only. Quiet hours are
        // stored as minutes after midnight UTC: 22:15 gives 22×60+15 = 1335, and 07:00 gives 420.
        await admin.PostFormAsync(page, page, ("ServerMessageWebhookUrl", DiscordStandIn.Url(51)), ("ServerAchievementWebhookUrl", DiscordStandIn.Url(52)),
            ("ServerAchievementWebhookRoleIds", "<@&123456789012345678>"), ("ServerAchievementMuteStartUtc", "22:15"),
            ("ServerAchievementMuteEndUtc", "07:00"), ("RoutineNoticesEnabled", "false"));
        var saved = await factory.WithAppDbAsync(db => db.NotificationSettings.SingleAsync(s => s.UserId == 1));
        Assert.Equal((DiscordStandIn.Url(51), DiscordStandIn.Url(52), "123456789012345678", 1335, 420),
            (saved.ServerMessageWebhookUrl, saved.ServerAchievementWebhookUrl, saved.ServerAchievementWebhookRoleIds,
             saved.ServerAchievementWebhookMuteStartMinutesUtc, saved.ServerAchievementWebhookMuteEndMinutesUtc));
        // The routine-notices switch is stored as the IsEnabled flag of the admin's
        // SystemNotifications subscription.
        Func<Task<bool>> routine = () => factory.WithAppDbAsync(db => db.EventSubscriptions.Where(s => s.UserId == 1 && s.EventType == "SystemNotifications").Select(s => s.IsEnabled).SingleAsync());
        Assert.False(await routine());
        // Posting true enables the same row again; SingleAsync in routine also confirms that no
        // second row was added.
        await admin.PostFormAsync(page, page, ("ServerMessageWebhookUrl", DiscordStandIn.Url(51)), ("RoutineNoticesEnabled", "true"));
        Assert.True(await routine());

        await admin.PostFormAsync(page + "?handler=CreateGroup", page, ("NewGroupName", "Manga"), ("NewGroupWebhookUrl", DiscordStandIn.Url(53)));
        var group = await factory.WithAppDbAsync(db => db.NotificationGroups.SingleAsync());
        // The group's channel id is derived from webhook id 53 the same way the Discord server
        // derives it.
        Assert.Equal(DiscordWebhooks.ChannelIdFor("53"), group.ChannelId);
        await admin.PostFormAsync(page + "?handler=UpdateGroup", page, ("groupId", $"{group.Id}"), ("name", "Manga shelf"), ("webhookUrl", DiscordStandIn.Url(53)));
        // Library 1 goes to the group and library 2 gets an empty group id, so only one assignment
        // row is expected.
        await admin.PostFormAsync(page + "?handler=SaveAssignments", page,
            ("LibraryAssignments[0].LibraryId", "1"), ("LibraryAssignments[0].NotificationGroupId", $"{group.Id}"),
            ("LibraryAssignments[1].LibraryId", "2"), ("LibraryAssignments[1].NotificationGroupId", ""));
        var assigned = await factory.WithAppDbAsync(db => db.LibraryNotificationGroups.Include(l => l.NotificationGroup).SingleAsync());
        // The rename is kept, and the assignment starts at series 6, the same series mark that
        // start-up stamps in the baseline test.
        Assert.Equal((1, "Manga shelf", 6), (assigned.LibraryId, assigned.NotificationGroup!.Name, assigned.StartingSeriesId));
        // Deleting the group also removes its library assignment.
        await admin.PostFormAsync(page + "?handler=DeleteGroup", page, ("groupId", $"{group.Id}"));
        Assert.False(await factory.WithAppDbAsync(db => db.LibraryNotificationGroups.AnyAsync()));
        Assert.False(await factory.WithAppDbAsync(db => db.NotificationGroups.AnyAsync()));

        var test = await admin.PostFormAsync(page + "?handler=TestWebhook", page, ("webhookUrl", DiscordStandIn.Url(51)));
        Assert.Contains("\"success\":true", await test.Content.ReadAsStringAsync());
        Assert.Equal("✅ Marginalia test message", Assert.Single(await stand.MessagesAsync(51)).Titles.First());
    }

    [Fact]
    public async Task Notifications_page_saves_a_readers_channels_subscriptions_and_pauses_and_tests_each_route()
    {
        await using var stand = await DiscordStandIn.StartAsync();
        using var factory = stand.App();
        await factory.SetLinksAsync();
        var reader = await factory.ReaderAsync();
        const string page = "/Settings/Notifications";

        // A successful save answers with a redirect and stamps the reader's marks, checked below
        // as 6 and 9.
        var saved = await reader.PostFormAsync(page, page, ("GlobalWebhookUrl", DiscordStandIn.Url(61)), ("AchievementWebhookUrl", DiscordStandIn.Url(62)));
        Assert.Equal(System.Net.HttpStatusCode.Redirect, saved.StatusCode);
        Assert.True((await reader.PostJsonAsync(page + "?handler=ToggleEvent", page, new { eventType = "NewSeries", isEnabled = true })).GetProperty("success").GetBoolean());
        // Scope 2 is stored as NewChapterScope.Everything; scope 9 is rejected below.
        await reader.PostJsonAsync(page + "?handler=SetChapterScope", page, new { scope = 2 });
        await reader.PostJsonAsync(page + "?handler=SetPause", page, new { kind = "catchup", days = 7 });
        // -1 days pauses publishing alerts with no end, and the summary says it lasts until turned
        // back on.
        var forever = await reader.PostJsonAsync(page + "?handler=SetPause", page, new { kind = "publishing", days = -1 });
        Assert.Equal("until you turn it back on", forever.GetProperty("summary").GetString());
        // SendJsonAsync returns the raw response, so the 400 status codes can be checked.
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, (await reader.SendJsonAsync(page + "?handler=SetChapterScope", page, new { scope = 9 })).StatusCode);
        // "reading" is not a pausable kind, so it is rejected.
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, (await reader.SendJsonAsync(page + "?handler=SetPause", page, new { kind = "reading", days = 1 })).StatusCode);

        var settings = await factory.WithAppDbAsync(db => db.NotificationSettings.SingleAsync(s => s.UserId == 2));
        Assert.Equal((DiscordStandIn.Url(61), DiscordStandIn.Url(62), NewChapterScope.Everything, 6, 9),
            (settings.GlobalWebhookUrl, settings.AchievementWebhookUrl, settings.NewChapterScope, settings.LastSeenSeriesId, settings.LastSeenMangaFileId));
        // The 7-day pause must fall between 6.9 and 7 days from now, which allows for the time
        // that has passed since the post.
        Assert.InRange(settings.CatchUpAlertsPausedUntilUtc!.Value, DateTime.UtcNow.AddDays(6.9), DateTime.UtcNow.AddDays(7));
        Assert.True(await factory.WithAppDbAsync(db => db.EventSubscriptions.AnyAsync(s => s.UserId == 2 && s.EventType == "NewSeries" && s.IsEnabled)));

        // Each route test posts to that route's webhook: achievements to 62, and reading updates
        // to the global webhook 61.
        await reader.PostJsonAsync(page + "?handler=TestRoute", page, new { route = "achievements" });
        await reader.PostJsonAsync(page + "?handler=TestRoute", page, new { route = "reading" });
        Assert.Contains("**achievements**", Assert.Single(await stand.MessagesAsync(62)).Payload.ToJsonString());
        Assert.Contains("**reading updates**", Assert.Single(await stand.MessagesAsync(61)).Payload.ToJsonString());
    }

    [Fact]
    public async Task A_scan_summary_is_shown_to_its_reader_and_a_group_summary_only_with_access_to_all_its_libraries()
    {
        using var factory = new AppFactory();
        await factory.SetLinksAsync();
        var reader = await factory.ReaderAsync();
        var tokens = await factory.WithScopeAsync(async services =>
        {
            var db = services.GetRequiredService<KavitaDiscordWeb.Data.AppDbContext>();
            // The group has no libraries assigned, so its summaries are judged by the series they
            // contain.
            var group = new NotificationGroup { Name = "All", WebhookUrl = DiscordStandIn.Url(71) };
            db.NotificationGroups.Add(group);
            await db.SaveChangesAsync();
            var series = await services.GetRequiredService<KavitaDiscordWeb.Data.KavitaDbContext>().Series.ToDictionaryAsync(s => s.Id);
            var summaries = services.GetRequiredService<ScanSummaryService>();
            // Tokens follow the order of the owners: user 2 with series 1 and 5, user 1 with 2,
            // then the group twice, with 1 and 3 and with 1 and 4.
            var owners = new[] { ScanSummaryService.ScanSummaryOwner.ForUser(2), ScanSummaryService.ScanSummaryOwner.ForUser(1),
                ScanSummaryService.ScanSummaryOwner.ForGroup(group.Id), ScanSummaryService.ScanSummaryOwner.ForGroup(group.Id) };
            int[][] seriesIds = [[1, 5], [2], [1, 3], [1, 4]]; // series 4 lies in the admin-only library
            var made = new List<string>();
            for (var i = 0; i < owners.Length; i++)
            {
                made.Add((await summaries.CreateNewSeriesSummaryAsync(owners[i], seriesIds[i].Select(id => series[id]).ToList(), default))!.Summary.Token);
            }
            return made;
        });

        var own = await reader.GetAsync($"/ScanSummary/{tokens[0]}");
        var html = await own.Content.ReadAsStringAsync();
        Assert.Equal(System.Net.HttpStatusCode.OK, own.StatusCode);
        Assert.Contains("2 new series added", html);
        Assert.Contains("Harbor Lights", html);
        // The summary links series 5's cover through the Cover handler.
        Assert.Contains("coverImage=series-5.png", html);
        // The group summary with series 1 and 3 is visible, because the reader can see both of
        // them.
        Assert.Contains("Steel Orchard", await reader.GetStringAsync($"/ScanSummary/{tokens[2]}"));
        // User 1's summary is refused to the reader because it belongs to another user.
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await reader.GetAsync($"/ScanSummary/{tokens[1]}")).StatusCode);
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await reader.GetAsync($"/ScanSummary/{tokens[3]}")).StatusCode);
        Assert.Equal("image/png", (await reader.GetAsync($"/ScanSummary/{tokens[0]}?handler=Cover&coverImage=series-5.png")).Content.Headers.ContentType?.MediaType);
        // A cover requested through a refused summary is refused too.
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await reader.GetAsync($"/ScanSummary/{tokens[3]}?handler=Cover&coverImage=series-4.png")).StatusCode);
    }

    /// <summary>Runs the update check from /Server/Cron twice: the first run sees the libraries' marks, the second finds them settled.</summary>
    private static async Task RunSettledUpdateCheckAsync(AppFactory factory, HttpClient admin)
    {
        // The first run records the libraries' scan marks.
        Assert.Equal("succeeded", (await admin.RunJobAsync(ApplicationSetting.SeriesUpdateCheckCronKey)).State);
        // Backdating every mark's change time by one hour makes the second run treat the libraries
        // as settled.
        await factory.WithAppDbAsync(db => db.LibraryScanSettleMarks.ExecuteUpdateAsync(m => m.SetProperty(x => x.MarksChangedAtUtc, DateTime.UtcNow.AddHours(-1))));
        Assert.Equal("succeeded", (await admin.RunJobAsync(ApplicationSetting.SeriesUpdateCheckCronKey)).State);
    }

    private sealed class QuitsAtOnce : BackgroundService
    {
        /// <summary>
        /// The task completes without waiting on the token, so the host sees this worker stop
        /// immediately.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
    }
}
