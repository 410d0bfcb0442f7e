using KavitaDiscordWeb.Data;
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
        var builder = WebApplication.CreateBuilder();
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

    /// <summary>Runs SQL on the Kavita stand-in database, as Kavita would when it scans.</summary>
    public static void KavitaSql(this AppFactory factory, string sql) => Sql(factory.KavitaDatabasePath, sql);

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
