using System.Net;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Tests;

public class AchievementTests
{
    private static async Task ReadyAsync(AppFactory factory)
    {
        await factory.SetSettingAsync(ApplicationSetting.AppBaseUrlKey, "http://127.0.0.1:5000/");
        await factory.SetSettingAsync(ApplicationSetting.KavitaBaseUrlKey, "http://127.0.0.1:5001/");
    }

    [Fact]
    public async Task My_achievements_lands_on_the_readers_profile_with_dated_tiers_that_others_see_only_once_it_is_public()
    {
        using var factory = new AppFactory();
        await ReadyAsync(factory);
        var reader = await factory.ReaderAsync();

        var landing = await reader.GetAsync("/MyAchievements");
        Assert.Equal("/user/reader/achievements", landing.Headers.Location?.OriginalString);
        var page = await reader.GetStringAsync("/user/reader/achievements");
        Assert.Contains("Books Read I", page);
        Assert.Contains("92 / 100 pages", page);
        Assert.Contains("data-ach-pane=\"milestones\"", page);
        var booksRead = await factory.WithAppDbAsync(db => db.UserAchievements.SingleAsync(a => a.UserId == 2 && a.AchievementKey == "reading.books.read.t001"));
        Assert.Equal((new DateTime(2026, 11, 2, 20, 0, 0), EarnedAtPrecision.Exact), (booksRead.EarnedAt, booksRead.EarnedAtPrecision));

        var admin = await factory.AdminAsync();
        var refused = await admin.GetAsync("/user/reader/achievements");
        Assert.Contains("AccessDenied", refused.Headers.Location?.OriginalString);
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

        var page = await reader.GetStringAsync("/ServerAchievements");
        Assert.Contains("Community Builder", page);
        Assert.Contains("116 / 1,000 pages", page);
        Assert.Contains("Nearly there", page);
    }
}
