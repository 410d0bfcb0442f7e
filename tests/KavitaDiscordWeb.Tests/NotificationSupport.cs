using System.Net.Http.Json;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using StandIns;

namespace KavitaDiscordWeb.Tests;

/// <summary>
/// The Discord stand-in on an in-memory server: the program's HTTP clients are handed its handler, so
/// the discord.com webhook URLs the settings pages accept reach it without a network.
/// </summary>
public sealed class DiscordStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private DiscordStandIn(WebApplication app, DiscordWebhooks discord)
    {
        _app = app;
        Discord = discord;
    }

    public DiscordWebhooks Discord { get; }

    public static string Url(int webhookId) => $"https://discord.com/api/webhooks/{webhookId}/token{webhookId}";

    public static async Task<DiscordStandIn> StartAsync()
    {
        // An empty builder watches no configuration files, so the stand-in costs no file watchers.
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.Services.AddRouting();
        builder.WebHost.UseTestServer();
        var app = builder.Build();
        var discord = DiscordWebhooks.Map(app);
        await app.StartAsync();
        return new DiscordStandIn(app, discord);
    }

    /// <summary>The program with its HTTP clients pointed here (plus <paramref name="more"/> services).</summary>
    public AppFactory App(bool createKavitaDatabase = true, Action<IServiceCollection>? more = null) => new(createKavitaDatabase)
    {
        TestServices = services =>
        {
            services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => _app.GetTestServer().CreateHandler()));
            more?.Invoke(services);
        }
    };

    /// <summary>The messages that reached webhook <paramref name="webhookId"/>, waiting a little for background senders.</summary>
    public async Task<IReadOnlyList<DiscordMessage>> MessagesAsync(int webhookId, int atLeast = 1)
    {
        for (var i = 0; i < 100 && Discord.Messages.Count(m => m.WebhookId == webhookId.ToString()) < atLeast; i++)
        {
            await Task.Delay(50);
        }

        return Discord.Messages.Where(m => m.WebhookId == webhookId.ToString()).ToList();
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

public static class NotificationSupport
{
    /// <summary>Writes the app database before the program first starts, so start-up work sees the rows.</summary>
    public static async Task SeedAppDbAsync(this AppFactory factory, Action<AppDbContext> seed)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(factory.AppDatabasePath)!);
        var options = new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite("Data Source=" + factory.AppDatabasePath + ";Pooling=false")
            .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning))
            .Options;
        await using var db = new AppDbContext(options);
        await db.Database.MigrateAsync();
        seed(db);
        await db.SaveChangesAsync();
    }

    /// <summary>Posts a JSON body to a page handler the way the page's script does, with the token read from <paramref name="tokenPage"/>.</summary>
    public static async Task<HttpResponseMessage> SendJsonAsync(this HttpClient client, string url, string tokenPage, object body)
    {
        var token = await client.TokenAsync(tokenPage);
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
        request.Headers.Add("RequestVerificationToken", token);
        return await client.SendAsync(request);
    }

    /// <summary>Sets the Kavita and app links, without which readers wait on the setup page.</summary>
    public static async Task SetLinksAsync(this AppFactory factory)
    {
        await factory.SetSettingAsync(ApplicationSetting.AppBaseUrlKey, "http://127.0.0.1:5000/");
        await factory.SetSettingAsync(ApplicationSetting.KavitaBaseUrlKey, "http://127.0.0.1:5001/");
    }

    /// <summary>Runs SQL on a stand-in SQLite file (Kavita's database, a MangaBaka dump).</summary>
    public static void Sql(string databasePath, string sql)
    {
        using var connection = new SqliteConnection("Data Source=" + databasePath + ";Pooling=false");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
