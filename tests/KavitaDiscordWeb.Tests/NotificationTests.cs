using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace KavitaDiscordWeb.Tests;

public class NotificationTests
{
    private static NotificationSettings ServerMessages(int userId, int webhookId) =>
        new() { UserId = userId, ServerMessageWebhookUrl = DiscordStandIn.Url(webhookId), CreatedAt = DateTime.UtcNow };

    [Fact]
    public async Task A_worker_that_stops_sends_the_urgent_server_notice_to_the_admins_channel_only()
    {
        await using var stand = await DiscordStandIn.StartAsync();
        using var factory = stand.App(more: services => services.AddMonitoredHostedService<QuitsAtOnce>("Test worker"));
        await factory.SeedAppDbAsync(db =>
        {
            db.NotificationSettings.AddRange(ServerMessages(1, 11), ServerMessages(2, 12));
            // Routine notices are off for the admin; a stopped worker is not routine.
            db.EventSubscriptions.Add(new EventSubscription { UserId = 1, EventType = "SystemNotifications", CreatedAt = DateTime.UtcNow });
        });
        factory.Client();

        var message = Assert.Single(await stand.MessagesAsync(11));
        Assert.Equal("⚠️ Background Worker Stopped", message.Titles.First());
        Assert.Contains("Test worker", message.Payload.ToJsonString());
        Assert.Empty(await stand.MessagesAsync(12, atLeast: 0));
    }

    [Fact]
    public async Task Maintenance_mode_at_start_is_announced_even_though_kavita_cannot_name_the_admins()
    {
        await using var stand = await DiscordStandIn.StartAsync();
        using var factory = stand.App(createKavitaDatabase: false);
        await factory.SeedAppDbAsync(db => db.NotificationSettings.Add(ServerMessages(1, 11)));
        factory.Client();

        var message = Assert.Single(await stand.MessagesAsync(11));
        Assert.StartsWith("⚠\uFE0F Maintenance Mode", message.Titles.First());
    }

    [Fact]
    public async Task At_start_active_routes_without_a_baseline_are_stamped_so_old_series_are_not_announced()
    {
        using var factory = new AppFactory();
        await factory.SeedAppDbAsync(db =>
        {
            db.NotificationGroups.Add(new NotificationGroup { Name = "Manga", WebhookUrl = DiscordStandIn.Url(21), Libraries = { new LibraryNotificationGroup { LibraryId = 1 } } });
            db.NotificationGroups.Add(new NotificationGroup { Name = "Unused", WebhookUrl = DiscordStandIn.Url(22) });
            db.EventSubscriptions.Add(new EventSubscription { UserId = 2, EventType = "NewSeries", IsEnabled = true, CreatedAt = DateTime.UtcNow });
            db.NotificationSettings.Add(new NotificationSettings { UserId = 2, NewChapterScope = NewChapterScope.Everything, CreatedAt = DateTime.UtcNow });
            db.SeriesWatchlists.Add(new SeriesWatchlist { UserId = 2, SeriesId = 2, SeriesName = "Paper Moons", IsEnabled = true, CreatedAt = DateTime.UtcNow });
        });
        factory.Client();

        var groups = await factory.WithAppDbAsync(db => db.NotificationGroups.OrderBy(g => g.Id).ToListAsync());
        Assert.Equal((6, 9), (groups[0].LastSeenSeriesId, groups[0].LastSeenMangaFileId));
        Assert.Null(groups[1].LastSeenSeriesId);
        var settings = await factory.WithAppDbAsync(db => db.NotificationSettings.SingleAsync());
        Assert.Equal((6, 9), (settings.LastSeenSeriesId, settings.LastSeenMangaFileId));
        Assert.Equal(4, (await factory.WithAppDbAsync(db => db.SeriesWatchlists.SingleAsync())).LastSeenMangaFileId);
    }

    [Fact]
    public async Task Scan_summaries_lists_only_the_signed_in_readers_own()
    {
        using var factory = new AppFactory();
        await factory.SetSettingAsync(ApplicationSetting.AppBaseUrlKey, "http://127.0.0.1:5000/");
        await factory.SetSettingAsync(ApplicationSetting.KavitaBaseUrlKey, "http://127.0.0.1:5001/");
        var client = await factory.ReaderAsync();
        await factory.WithScopeAsync(async services =>
        {
            var summaries = services.GetRequiredService<ScanSummaryService>();
            var series = await services.GetRequiredService<KavitaDiscordWeb.Data.KavitaDbContext>().Series.ToListAsync();
            await summaries.CreateNewSeriesSummaryAsync(ScanSummaryService.ScanSummaryOwner.ForUser(2), series, default);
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

    private sealed class QuitsAtOnce : BackgroundService
    {
        protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
    }
}
