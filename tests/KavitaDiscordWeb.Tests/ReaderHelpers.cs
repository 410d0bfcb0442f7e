using System.Net.Http.Json;
using System.Text.Json;
using KavitaDiscordWeb.Models;
using Microsoft.Data.Sqlite;

namespace KavitaDiscordWeb.Tests;

/// <summary>Steps the reader-page tests share: an app past setup, rows added to the Kavita stand-in, JSON handlers.</summary>
public static class ReaderHelpers
{
    /// <summary>The program with its links set, so readers pass the setup gate.</summary>
    public static async Task<AppFactory> ReadyAsync(Action<AppFactory>? configure = null)
    {
        var factory = new AppFactory();
        configure?.Invoke(factory);
        await factory.SetSettingAsync(ApplicationSetting.AppBaseUrlKey, "http://127.0.0.1:5000/");
        await factory.SetSettingAsync(ApplicationSetting.KavitaBaseUrlKey, "http://kavita.example.org/");
        return factory;
    }

    /// <summary>Adds rows to the Kavita stand-in database, as Kavita itself would while the program runs.</summary>
    public static void KavitaSql(this AppFactory factory, string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = new SqliteConnection($"Data Source={factory.KavitaDatabasePath};Pooling=false");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        command.ExecuteNonQuery();
    }

    /// <summary>Posts JSON to a page handler with the antiforgery header the page's script sends.</summary>
    public static async Task<JsonElement> PostJsonAsync(this HttpClient client, string url, string tokenPage, object body)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
        request.Headers.Add("RequestVerificationToken", await client.TokenAsync(tokenPage));
        var response = await client.SendAsync(request);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}
