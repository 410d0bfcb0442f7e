/*
 * Tests of the first-run setup wizard and of the admin links page, each on a fresh AppFactory. The
 * wizard test posts every step to a /Setup handler and reads the stored values back as JSON from
 * the Current handler. It then completes setup and checks that the reader stops being redirected,
 * while admin-only endpoints stay closed to them. The links test checks that a database path is
 * refused unless it points at a Kavita database.
 */
using System.Net;
using System.Text.Json;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Tests;

public class SetupTests
{
    [Fact]
    public async Task The_setup_wizard_saves_every_step_shows_it_back_and_lets_readers_in_once_complete()
    {
        using var factory = new AppFactory();
        var dump = MangaBakaTests.WriteSampleDump(factory);
        var reader = await factory.ReaderAsync();
        // Until setup is complete, a reader is redirected to /SetupPending instead of being
        // served.
        Assert.Equal("/SetupPending", (await reader.GetAsync("/Index")).Headers.Location?.OriginalString);

        var admin = await factory.AdminAsync();
        Assert.Contains("id=\"setup-wizard\"", await admin.GetStringAsync("/Index"));
        // Every wizard step posts to the /Setup page, with its handler name in the query string.
        Task<HttpResponseMessage> PostAsync(string handler, params (string, string)[] fields) =>
            admin.PostFormAsync("/Setup?handler=" + handler, "/Index", fields);

        // A URL with no scheme is refused with 400 Bad Request and an error naming the field.
        var badUrl = await PostAsync("SaveLinks", ("KavitaBaseUrl", "kavita.local"), ("AppBaseUrl", "https://app.example.org"));
        Assert.Equal(HttpStatusCode.BadRequest, badUrl.StatusCode);
        Assert.Contains("Kavita base URL: URL must be a valid absolute http or https URL.", await badUrl.Content.ReadAsStringAsync());

        Assert.True((await PostAsync("SaveLinks", ("KavitaBaseUrl", "https://kavita.example.org"), ("AppBaseUrl", "https://app.example.org/x?y=1"))).IsSuccessStatusCode);
        // An empty achievement webhook URL is accepted.
        Assert.True((await PostAsync("SaveWebhooks", ("ServerMessageWebhookUrl", "https://discord.com/api/webhooks/1/abc"), ("ServerAchievementWebhookUrl", ""))).IsSuccessStatusCode);
        Assert.True((await PostAsync("SaveMangaBaka", ("MangaBakaManagementMode", "manual"), ("MangaBakaSeriesDatabasePath", dump), ("MangaBakaAutomaticDownloadsEnabled", "false"))).IsSuccessStatusCode);
        // Indexed field names let the form bind to the LibraryPathMappings list.
        Assert.True((await PostAsync("SaveLibraryPaths",
            ("LibraryPathMappings[0].LibraryId", "1"), ("LibraryPathMappings[0].SelectedFolderPathId", "1"),
            ("LibraryPathMappings[0].LocalPath", factory.Folder), ("LibraryPathMappings[0].IsEnabled", "true"))).IsSuccessStatusCode);

        using var current = JsonDocument.Parse(await admin.GetStringAsync("/Setup?handler=Current"));
        var root = current.RootElement;
        Assert.Equal("https://kavita.example.org/", root.GetProperty("kavitaBaseUrl").GetString());
        Assert.Equal("https://app.example.org/x/", root.GetProperty("appBaseUrl").GetString());
        Assert.Equal("https://discord.com/api/webhooks/1/abc", root.GetProperty("serverMessageWebhookUrl").GetString());
        Assert.Equal("manual", root.GetProperty("mangaBakaManagementMode").GetString());
        Assert.Equal(dump, root.GetProperty("mangaBakaSeriesDatabasePath").GetString());
        var manga = root.GetProperty("libraries").EnumerateArray().Single(library => library.GetProperty("libraryId").GetInt32() == 1);
        // TrimEnd makes the comparison hold whether or not the stored path ends in a slash.
        Assert.Equal(factory.Folder, manga.GetProperty("localPath").GetString()?.TrimEnd('/'));

        // Complete takes no fields, and afterwards the admin home no longer renders the wizard.
        Assert.True((await PostAsync("Complete")).IsSuccessStatusCode);
        Assert.DoesNotContain("id=\"setup-wizard\"", await admin.GetStringAsync("/Index"));
        Assert.Equal(HttpStatusCode.OK, (await reader.GetAsync("/Index")).StatusCode);
        // The Current handler answers non-admins with 403, while /Server/Links sends a reader to
        // /Settings instead.
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.GetAsync("/Setup?handler=Current")).StatusCode);
        Assert.Equal("/Settings", (await reader.GetAsync("/Server/Links")).Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task Links_are_saved_and_a_database_path_that_is_not_kavitas_is_refused()
    {
        using var factory = new AppFactory();
        var admin = await factory.AdminAsync();
        // The sample dump is a real database file but not a Kavita one, so it serves as the wrong
        // kind of path.
        var notKavita = MangaBakaTests.WriteSampleDump(factory);

        var refused = await admin.PostFormAsync("/Server/Links", "/Server/Links",
            ("KavitaBaseUrl", "https://kavita.example.org"), ("AppBaseUrl", "https://app.example.org"), ("KavitaDatabasePath", notKavita));
        Assert.Contains("doesn&#x27;t look like a Kavita database", await refused.Content.ReadAsStringAsync());
        // The whole form is refused, so even the valid base URL is not stored.
        Assert.Null(await factory.WithAppDbAsync(db => db.ApplicationSettings.Where(s => s.Key == "kavita_base_url").Select(s => s.Value).FirstOrDefaultAsync()));

        var copy = Path.Combine(factory.Folder, "kavita-copy.db");
        // A copy of the factory's own Kavita database passes the check.
        File.Copy(factory.KavitaDatabasePath, copy);
        var saved = await admin.PostFormAsync("/Server/Links", "/Server/Links",
            ("KavitaBaseUrl", "https://kavita.example.org"), ("AppBaseUrl", "https://app.example.org"), ("KavitaDatabasePath", copy));
        var page = await saved.Content.ReadAsStringAsync();
        // A new database path only takes effect after a restart, which the saved page tells the
        // admin.
        Assert.Contains("Restart Marginalia for the new Kavita database path", page);
        var reloaded = await admin.GetStringAsync("/Server/Links");
        // The reloaded form shows the stored URL with its added trailing slash.
        Assert.Contains("value=\"https://kavita.example.org/\"", reloaded);
        Assert.Contains($"value=\"{copy}\"", reloaded);
    }
}
