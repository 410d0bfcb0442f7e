using System.Net;
using System.Reflection;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using StandIns;

namespace KavitaDiscordWeb.Tests;

/// <summary>
/// The update-manifest and Discord stand-ins on one in-memory server that the program's HTTP clients
/// are handed; the manifest is a file the test rewrites.
/// </summary>
public sealed class ReleaseHostStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private ReleaseHostStandIn(WebApplication app, DiscordWebhooks discord, string manifestFile)
    {
        _app = app;
        Discord = discord;
        ManifestFile = manifestFile;
    }

    public DiscordWebhooks Discord { get; }
    public string ManifestFile { get; }

    public static async Task<ReleaseHostStandIn> StartAsync(string folder)
    {
        var manifestFile = Path.Combine(folder, "manifest.json");
        // Passes the manifest path as a command-line argument, and turns off configuration reload
        // so the host does not watch files.
        var builder = WebApplication.CreateBuilder(["--update-manifest", manifestFile, "--hostBuilder:reloadConfigOnChange=false"]);
        // The test server replaces the network listener, so the host is reachable only through
        // handlers from GetTestServer.
        builder.WebHost.UseTestServer();
        var app = builder.Build();
        var discord = DiscordWebhooks.Map(app);
        UpdateManifestHost.Map(app);
        await app.StartAsync();
        return new ReleaseHostStandIn(app, discord, manifestFile);
    }

    /// <summary>
    /// Overwrites the whole file on each call, so the next check sees only the latest published
    /// version. In the $$ raw string, {{...}} interpolates and single braces stay literal JSON.
    /// </summary>
    public void Publish(string version, bool security = false) => File.WriteAllText(ManifestFile,
        $$"""{ "latestVersion": "{{version}}", "security": {{(security ? "true" : "false")}}, "notesMarkdown": "## [{{version}}] — 2027-01-15\n### Added\n- Something new in {{version}}." }""");

    /// <summary>
    /// The program with its HTTP clients pointed here, reporting the version its project file gives
    /// (under the test host the entry assembly is not the program's).
    /// </summary>
    public AppFactory App() => new()
    {
        TestServices = services =>
        {
            services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => _app.GetTestServer().CreateHandler()));
            // The singleton supplies the version read from the program assembly, which the tests
            // expect to be 0.6.4.
            services.AddSingleton(UpdateTests.ProgramVersion());
        }
    };

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

public class UpdateTests
{
    /// <summary>
    /// Reads the informational version attribute from the assembly that holds Program.
    /// </summary>
    internal static AppVersionService ProgramVersion() =>
        new(typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion);

    private static string Banner(string html)
    {
        // Returns the text of the first ss-badge span, from just after its opening tag's '>' up to
        // the next </span>.
        var start = html.IndexOf("<span class=\"ss-badge", StringComparison.Ordinal);
        return html[(html.IndexOf('>', start) + 1)..html.IndexOf("</span>", start, StringComparison.Ordinal)];
    }

    [Fact]
    public async Task The_update_check_job_tells_the_admins_webhook_about_a_newer_release_once()
    {
        var folder = Directory.CreateTempSubdirectory("kdw-release-").FullName;
        await using var releases = await ReleaseHostStandIn.StartAsync(folder);
        releases.Publish("0.7.0");
        using var factory = releases.App();
        var admin = await factory.AdminAsync();
        await factory.WithAppDbAsync(db =>
        {
            // Gives the admin (user 1) a message webhook with id 7, so its post can be picked out
            // of the recorded messages.
            db.NotificationSettings.Add(new NotificationSettings { UserId = 1, ServerMessageWebhookUrl = "https://discord.com/api/webhooks/7/token7", CreatedAt = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });

        // Runs the job identified by its cron setting key and returns its final state and message.
        var (state, message) = await admin.RunJobAsync(ApplicationSetting.UpdateNotificationCheckCronKey);
        Assert.Equal("succeeded", state);
        Assert.Equal("The latest release is 0.7.0; this server runs 0.6.4.", message);
        var sent = Assert.Single(releases.Discord.Messages, m => m.WebhookId == "7");
        Assert.Contains("⬆️ Update Available", sent.Titles);
        // Relaxed escaping keeps characters unescaped in the serialized payload, so the plain-text
        // search can match.
        Assert.Contains("Version 0.7.0 is available", sent.Payload.ToJsonString(new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));

        // A second run for the same release succeeds but posts nothing new, so webhook 7 still has
        // exactly one message.
        Assert.Equal("succeeded", (await admin.RunJobAsync(ApplicationSetting.UpdateNotificationCheckCronKey)).State);
        Assert.Single(releases.Discord.Messages, m => m.WebhookId == "7");
        Assert.Equal("Update available", Banner(await admin.GetStringAsync("/Server/About")));
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task Check_now_shows_the_banner_only_for_a_newer_release_and_mode_and_skips_change_it()
    {
        var folder = Directory.CreateTempSubdirectory("kdw-release-").FullName;
        await using var releases = await ReleaseHostStandIn.StartAsync(folder);
        using var factory = releases.App();
        var admin = await factory.AdminAsync();
        var about = await admin.GetStringAsync("/Server/About");
        // The About page shows the running version, and no check has happened yet.
        Assert.Contains("<span class=\"server-settings-stat-value\">0.6.4</span>", about);
        Assert.Equal("Not checked", Banner(about));
        // The application database is listed, but no timing appears until a check is requested.
        Assert.Contains("Application database", about);
        Assert.DoesNotContain("checked in", about);
        // Asking for the application-database check adds exactly one "checked in N.Ns" timing.
        var deep = await (await admin.PostFormAsync("/Server/About?handler=CheckDatabase", "/Server/About", ("key", "application-database"))).Content.ReadAsStringAsync();
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(deep, @"checked in \d+\.\ds"));
        // The old stats address redirects to About.
        Assert.Equal("/Server/About", (await admin.GetAsync("/Server/Stats")).Headers.Location?.OriginalString);

        // Publishing the running version makes the next check report "Up to date".
        releases.Publish("0.6.4");
        await admin.PostFormAsync("/Server/About?handler=CheckNow", "/Server/About");
        about = await admin.GetStringAsync("/Server/About");
        Assert.Equal("Up to date", Banner(about));
        Assert.Contains("You're on the latest release", about);

        releases.Publish("0.7.0");
        await admin.PostFormAsync("/Server/About?handler=CheckNow", "/Server/About");
        about = await admin.GetStringAsync("/Server/About");
        Assert.Equal("Update available", Banner(about));
        Assert.Contains("Something new in 0.7.0.", about);

        // Skipping version 0.7.0 and major 0 are both listed on the page, and ClearSkips removes
        // them.
        await admin.PostFormAsync("/Server/About?handler=SkipVersion", "/Server/About", ("version", "0.7.0"));
        await admin.PostFormAsync("/Server/About?handler=SkipMajor", "/Server/About", ("major", "0"));
        about = await admin.GetStringAsync("/Server/About");
        Assert.Contains("versions up to <strong>0.7.0</strong>", about);
        Assert.Contains("the <strong>0.x</strong> line", about);
        await admin.PostFormAsync("/Server/About?handler=ClearSkips", "/Server/About");
        Assert.DoesNotContain("versions up to", await admin.GetStringAsync("/Server/About"));

        // Mode Off changes the banner and removes the Check now button. A CheckNow post then only
        // reports that checks are off, so the deleted manifest is never requested.
        await admin.PostFormAsync("/Server/About?handler=SetMode", "/Server/About", ("mode", "Off"));
        about = await admin.GetStringAsync("/Server/About");
        Assert.Equal("Checks off", Banner(about));
        Assert.DoesNotContain("handler=CheckNow", about);
        File.Delete(releases.ManifestFile);
        await admin.PostFormAsync("/Server/About?handler=CheckNow", "/Server/About");
        Assert.Contains("Update checks are turned off. Turn them back on to check.", await admin.GetStringAsync("/Server/About"));

        // With checks back on and the manifest gone, the check fails: the banner returns to "Not
        // checked" with an unreachable-server message.
        await admin.PostFormAsync("/Server/About?handler=SetMode", "/Server/About", ("mode", "All"));
        await admin.PostFormAsync("/Server/About?handler=CheckNow", "/Server/About");
        about = await admin.GetStringAsync("/Server/About");
        Assert.Equal("Not checked", Banner(about));
        Assert.Contains("Couldn't reach the update server", about);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task The_changelog_of_this_version_is_offered_on_home_until_marked_seen()
    {
        var folder = Directory.CreateTempSubdirectory("kdw-release-").FullName;
        await using var releases = await ReleaseHostStandIn.StartAsync(folder);
        using var factory = releases.App();
        var reader = await factory.ReaderAsync();
        // Both base URLs are set so the reader gets past setup and reaches home.
        await factory.SetSettingAsync(ApplicationSetting.AppBaseUrlKey, "http://127.0.0.1:5140/");
        await factory.SetSettingAsync(ApplicationSetting.KavitaBaseUrlKey, "http://127.0.0.1:5141/");
        await factory.WithAppDbAsync(db =>
        {
            // The reader last saw the 0.6.3 changelog, older than the running 0.6.4, so home
            // offers What's new.
            db.UserProfiles.Add(new UserProfile { UserId = 2, ChangelogSeenVersion = "0.6.3", CreatedAt = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });

        var home = await reader.GetStringAsync("/");
        Assert.Contains("What's new", home);
        // Home shows the reader-facing entry, while the background jobs entry appears only on the
        // admin's About page.
        Assert.Contains("Share a bookmark with a link", home);
        Assert.DoesNotContain("Background jobs page", home);
        Assert.Contains("Background jobs page", await (await factory.AdminAsync()).GetStringAsync("/Server/About"));

        // MarkSeen answers with JSON {"ok":true}, and home stops offering the changelog.
        var seen = await reader.PostFormAsync("/Changelog?handler=MarkSeen", "/");
        Assert.Equal(HttpStatusCode.OK, seen.StatusCode);
        Assert.Equal("{\"ok\":true}", await seen.Content.ReadAsStringAsync());
        Assert.DoesNotContain("What's new", await reader.GetStringAsync("/"));
        Directory.Delete(folder, recursive: true);
    }
}
