using System.Net;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Tests;

public class AchievementTests
{
    /// <summary>
    /// Stores the program's own base URL and the Kavita base URL as ApplicationSettings rows
    /// through SetSettingAsync; the first four tests call it before any page or job request, and
    /// the redating test does not.
    /// </summary>
    private static async Task ReadyAsync(AppFactory factory)
    {
        await factory.SetSettingAsync(ApplicationSetting.AppBaseUrlKey, "http://127.0.0.1:5000/");
        await factory.SetSettingAsync(ApplicationSetting.KavitaBaseUrlKey, "http://127.0.0.1:5001/");
    }

    /// <summary>"Run now" on /Server/Cron, then the status poll until the run has ended.</summary>
    private static async Task RunFromCronAsync(HttpClient admin, string jobKey) =>
        Assert.Equal("succeeded", (await admin.RunJobAsync(jobKey)).State);

    /// <summary>
    /// Builds one INSERT into Kavita's AppUserProgresses with the same time in all four date
    /// columns, formatted without fraction or zone: atUtc 2026-11-27 20:00 gives '2026-11-27
    /// 20:00:00'. The numbers are interpolated straight into the SQL, so it takes only values the
    /// test itself supplies.
    /// </summary>
    private static string ProgressRow(int userId, int seriesId, int volumeId, int chapterId, int pages, DateTime atUtc)
    {
        var at = atUtc.ToString("yyyy-MM-dd HH:mm:ss");
        return "INSERT INTO AppUserProgresses (AppUserId, SeriesId, VolumeId, ChapterId, PagesRead, Created, LastModified, CreatedUtc, LastModifiedUtc) " +
               $"VALUES ({userId}, {seriesId}, {volumeId}, {chapterId}, {pages}, '{at}', '{at}', '{at}', '{at}');";
    }

    [Fact]
    public async Task My_achievements_lands_on_the_readers_profile_with_dated_tiers_that_others_see_only_once_it_is_public()
    {
        using var factory = new AppFactory();
        await ReadyAsync(factory);
        var reader = await factory.ReaderAsync();

        // The redirect is checked through the Location header of this response, so the client
        // hands back the redirect itself rather than the page it points to.
        var landing = await reader.GetAsync("/MyAchievements");
        Assert.Equal("/user/reader/achievements", landing.Headers.Location?.OriginalString);
        var page = await reader.GetStringAsync("/user/reader/achievements");
        Assert.Contains("Books Read I", page);
        Assert.Contains("92 / 100 pages", page);
        Assert.Contains("data-ach-pane=\"milestones\"", page);
        // The reader is UserId 2 here; the first Books Read tier must carry the exact time taken
        // from the sample reading history, not the time of evaluation.
        var booksRead = await factory.WithAppDbAsync(db => db.UserAchievements.SingleAsync(a => a.UserId == 2 && a.AchievementKey == "reading.books.read.t001"));
        Assert.Equal((new DateTime(2026, 11, 2, 20, 0, 0), EarnedAtPrecision.Exact), (booksRead.EarnedAt, booksRead.EarnedAtPrecision));

        var admin = await factory.AdminAsync();
        // While the reader's profile is private another signed-in account, even the admin, gets
        // 403; once the Settings form makes it public under the name "reader", the same request
        // gives 200, and a name no profile has gives 404.
        var refused = await admin.GetAsync("/user/reader/achievements");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        await reader.PostFormAsync("/Settings", "/Settings", ("IsProfilePublic", "true"), ("PublicProfileName", "reader"));
        var shown = await admin.GetAsync("/user/reader/achievements");
        Assert.Equal(HttpStatusCode.OK, shown.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/user/nobody/achievements")).StatusCode);
    }

    [Fact]
    public async Task Server_achievements_show_the_communitys_progress_to_any_reader()
    {
        using var factory = new AppFactory();
        await ReadyAsync(factory);
        var reader = await factory.ReaderAsync();

        // Any reader may open the community page; the page total and the "Nearly there" hint come
        // from all accounts' sample reading together.
        var page = await reader.GetStringAsync("/ServerAchievements");
        Assert.Contains("Community Builder", page);
        Assert.Contains("116 / 1,000 pages", page);
        Assert.Contains("Nearly there", page);
    }

    [Fact]
    public async Task The_server_job_from_cron_files_new_milestones_and_announces_them_but_not_the_first_evaluation_nor_while_muted()
    {
        await using var discord = await DiscordStandIn.StartAsync();
        using var factory = discord.App();
        await factory.SeedAppDbAsync(db => db.NotificationSettings.Add(
            new NotificationSettings { UserId = 1, ServerAchievementWebhookUrl = DiscordStandIn.Url(31), CreatedAt = DateTime.UtcNow }));
        await ReadyAsync(factory);
        var admin = await factory.AdminAsync();

        // The page's progress read comes first; the job's first evaluation is still a baseline.
        await admin.GetStringAsync("/ServerAchievements");
        // This first job run only sets a baseline: rows are filed but nothing is sent, even though
        // the page read above came first.
        await RunFromCronAsync(admin, ApplicationSetting.ServerAchievementUpdateCronKey);
        Assert.True(await factory.WithAppDbAsync(db => db.ServerAchievements.AnyAsync()));
        Assert.Empty(discord.Discord.Messages);

        // The admin opens Paper Moons the day after the reader: two members on one series in a week.
        factory.KavitaSql(ProgressRow(1, 2, 2, 4, 10, new DateTime(2026, 11, 27, 20, 0, 0)));
        // The mute window runs from an hour before now to an hour after, in minutes of the UTC day
        // with wrap at midnight: at 10:00 (600) it is 540 to 660, and at 00:30 (30) it is 1410 to
        // 90, so now always falls inside it.
        var nowMinutes = DateTime.UtcNow.Hour * 60 + DateTime.UtcNow.Minute;
        await factory.WithAppDbAsync(db => db.NotificationSettings.Where(s => s.UserId == 1).ExecuteUpdateAsync(s => s
            .SetProperty(n => n.ServerAchievementWebhookMuteStartMinutesUtc, (nowMinutes + 1380) % 1440)
            .SetProperty(n => n.ServerAchievementWebhookMuteEndMinutesUtc, (nowMinutes + 60) % 1440)));
        await RunFromCronAsync(admin, ApplicationSetting.ServerAchievementUpdateCronKey);
        // While muted the new Book Club tier is not filed at all, so it stays pending for a later
        // run instead of being recorded unannounced.
        Assert.False(await factory.WithAppDbAsync(db => db.ServerAchievements.AnyAsync(a => a.AchievementKey == "server.together.book-club.t001")));

        await factory.WithAppDbAsync(db => db.NotificationSettings.Where(s => s.UserId == 1).ExecuteUpdateAsync(s => s
            .SetProperty(n => n.ServerAchievementWebhookMuteStartMinutesUtc, (int?)null)
            .SetProperty(n => n.ServerAchievementWebhookMuteEndMinutesUtc, (int?)null)));
        // With the mute cleared, the next run files the tier and sends exactly one message to
        // channel 31.
        await RunFromCronAsync(admin, ApplicationSetting.ServerAchievementUpdateCronKey);
        Assert.True(await factory.WithAppDbAsync(db => db.ServerAchievements.AnyAsync(a => a.AchievementKey == "server.together.book-club.t001")));
        var message = Assert.Single(await discord.MessagesAsync(31));
        Assert.Contains("Book Club", message.Payload.ToJsonString());
    }

    [Fact]
    public async Task The_user_sweep_from_cron_files_a_newly_crossed_tier_and_announces_it_to_the_readers_webhook_and_the_public_channel()
    {
        await using var discord = await DiscordStandIn.StartAsync();
        using var factory = discord.App();
        // The admin's server channel is 42 and the reader's own channel is 41; the reader's
        // profile is public with a name and slug, which the public announcement shows and links
        // to.
        await factory.SeedAppDbAsync(db =>
        {
            db.NotificationSettings.Add(new NotificationSettings { UserId = 1, ServerAchievementWebhookUrl = DiscordStandIn.Url(42), CreatedAt = DateTime.UtcNow });
            db.NotificationSettings.Add(new NotificationSettings { UserId = 2, AchievementWebhookUrl = DiscordStandIn.Url(41), IsProfilePublic = true, CreatedAt = DateTime.UtcNow });
            db.UserProfiles.Add(new UserProfile { UserId = 2, PublicProfileName = "Ann Reader", PublicProfileSlug = "ann-reader", CreatedAt = DateTime.UtcNow });
        });
        await ReadyAsync(factory);
        var admin = await factory.AdminAsync();

        // The first sweep files the stand-in's November history; none of it is news.
        await RunFromCronAsync(admin, ApplicationSetting.AchievementUserUpdateCronKey);
        Assert.True(await factory.WithAppDbAsync(db => db.UserAchievements.AnyAsync(a => a.UserId == 2 && a.AchievementKey == "reading.books.read.t001")));
        // SingleAsync also proves the sweep keeps exactly one checkpoint row, and that its
        // full-sweep time is set after the first sweep.
        Assert.NotNull(await factory.WithAppDbAsync(db => db.AchievementProcessingCheckpoints.Select(c => c.LastFullSweepUtc).SingleAsync()));
        Assert.Empty(discord.Discord.Messages);

        // The reader finishes Harbor Lights now: 132 pages read.
        factory.KavitaSql(ProgressRow(2, 1, 1, 3, 40, DateTime.UtcNow));
        await RunFromCronAsync(admin, ApplicationSetting.AchievementUserUpdateCronKey);
        Assert.True(await factory.WithAppDbAsync(db => db.UserAchievements.AnyAsync(a => a.UserId == 2 && a.AchievementKey == "reading.pages.read.t001")));
        var own = Assert.Single(await discord.MessagesAsync(41));
        Assert.Contains("Pages Read I", own.Payload.ToJsonString());
        // The same newly crossed tier goes once to the reader's own webhook and once to the server
        // channel, the latter naming the reader by profile name and linking the slug's
        // achievements page.
        var broadcast = Assert.Single(await discord.MessagesAsync(42));
        Assert.Contains("Ann Reader", broadcast.Payload.ToJsonString());
        Assert.Contains("user/ann-reader/achievements", broadcast.Payload.ToJsonString());
    }

    [Fact]
    public async Task At_start_awards_marked_recorded_are_redated_from_reading_history_once()
    {
        using var factory = new AppFactory();
        await factory.SeedAppDbAsync(db =>
        {
            // A Recorded award dated 2026-12-01 and an evaluation state with DatingVersion left at
            // its default are what the startup pass looks for.
            db.UserAchievements.Add(new UserAchievement
            {
                UserId = 2, AchievementKey = "reading.books.read.t001", MetricType = "books_read", TargetValue = 1, AchievedValue = 1,
                EarnedAt = new DateTime(2026, 12, 1), EarnedAtPrecision = EarnedAtPrecision.Recorded
            });
            db.UserAchievementEvaluationStates.Add(new UserAchievementEvaluationState { UserId = 2, LastEvaluatedAtUtc = new DateTime(2026, 12, 1) });
        });

        // Reading Services makes WebApplicationFactory build and start the host, which begins the
        // startup pass; no HTTP request is needed.
        _ = factory.Services;
        // Polls the app database every 100 ms, at most 100 times (about ten seconds), until no
        // evaluation state is below DatingVersion 1; if the pass never finishes, the assertion
        // below fails on the old date.
        for (var i = 0; i < 100 && await factory.WithAppDbAsync(db => db.UserAchievementEvaluationStates.AnyAsync(s => s.DatingVersion < 1)); i++)
        {
            await Task.Delay(100);
        }

        var award = await factory.WithAppDbAsync(db => db.UserAchievements.SingleAsync());
        Assert.Equal((new DateTime(2026, 11, 2, 20, 0, 0), EarnedAtPrecision.Exact), (award.EarnedAt, award.EarnedAtPrecision));
    }
}
