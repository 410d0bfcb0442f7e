using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using StandIns;

namespace KavitaDiscordWeb.Tests;

/// <summary>
/// The program as Program.cs joins it, on a temp folder of its own: a fresh app database and a Kavita
/// stand-in database with an admin ("admin") and a reader ("reader") and the sample rows.
/// </summary>
public sealed class AppFactory : WebApplicationFactory<Program>
{
    public const string AdminPassword = "Admin123!";
    public const string ReaderPassword = "Reader123!";

    public string Folder { get; } = Directory.CreateTempSubdirectory("kdw-test-").FullName;
    public string KavitaDatabasePath => Path.Combine(Folder, "kavita", "kavita.db");
    public string AppDatabasePath => Path.Combine(Folder, "data", "app.db");

    /// <summary>Configuration the program starts with, on top of its appsettings.json.</summary>
    public Dictionary<string, string?> Settings { get; } = new()
    {
        // No test reaches MangaBaka's download addresses unless it points them at a stand-in.
        [KavitaDiscordWeb.Services.MangaBakaMetadataService.DownloadUrlConfigKey] = "",
        [KavitaDiscordWeb.Services.MangaBakaMetadataService.ChecksumUrlConfigKey] = "",
        [KavitaDiscordWeb.Services.MangaBakaApiClient.BaseUrlConfigKey] = "",
    };

    /// <summary>Changes to the program's services for one test, e.g. an HTTP handler that reaches a stand-in.</summary>
    public Action<IServiceCollection>? TestServices { get; init; }

    static AppFactory()
    {
        // A test run starts many hosts: their file watchers poll rather than each taking one of the
        // machine's few inotify instances.
        Environment.SetEnvironmentVariable("DOTNET_USE_POLLING_FILE_WATCHER", "true");
    }

    public AppFactory(bool createKavitaDatabase = true)
    {
        if (createKavitaDatabase)
        {
            KavitaDb.Create(KavitaDatabasePath,
                [new KavitaAccount("admin", AdminPassword, IsAdmin: true), new KavitaAccount("reader", ReaderPassword)],
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-kavita.sql")));
        }
    }

    /// <summary>Runs <paramref name="work"/> on a scope of the running program.</summary>
    public async Task<T> WithScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider);
    }

    /// <summary>Runs <paramref name="work"/> against the program's app database.</summary>
    public Task<T> WithAppDbAsync<T>(Func<AppDbContext, Task<T>> work) =>
        WithScopeAsync(provider => work(provider.GetRequiredService<AppDbContext>()));

    /// <summary>Stores an ApplicationSettings row the way the admin pages do.</summary>
    public Task SetSettingAsync(string key, string? value) => WithAppDbAsync(async db =>
    {
        var row = await db.ApplicationSettings.FirstOrDefaultAsync(s => s.Key == key);
        if (row is null)
        {
            db.ApplicationSettings.Add(new ApplicationSetting { Key = key, Value = value, CreatedAt = DateTime.UtcNow });
        }
        else
        {
            row.Value = value;
        }
        return await db.SaveChangesAsync();
    });

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:AppConnection", "Data Source=" + AppDatabasePath);
        builder.UseSetting("KavitaDb", KavitaDatabasePath);
        foreach (var (key, value) in Settings)
        {
            builder.UseSetting(key, value);
        }

        if (TestServices is not null)
        {
            builder.ConfigureTestServices(TestServices);
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
