/*
 * Helpers that make an HttpClient act like a browser against the test host. They create clients
 * that leave redirects visible, read the antiforgery token from a page's hidden field, post forms
 * with it, and sign in as the admin or reader account. Every form post first GETs its token page,
 * so the token and the client's cookies come from the same page view.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;

namespace KavitaDiscordWeb.Tests;

/// <summary>Browser-like steps: read a page's antiforgery token, post its forms, sign in.</summary>
public static partial class Http
{
    /// <summary>
    /// The pattern needs the attributes in exactly this order. With no match, Groups[1].Value is an
    /// empty string and the form goes out with an empty token.
    /// </summary>
    [GeneratedRegex("name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"")]
    private static partial Regex TokenPattern();

    /// <summary>
    /// AllowAutoRedirect = false lets tests assert the Redirect status and Location header instead
    /// of the page that follows.
    /// </summary>
    public static HttpClient Client(this AppFactory factory) =>
        factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public static async Task<string> TokenAsync(this HttpClient client, string page)
    {
        var html = await client.GetStringAsync(page);
        return TokenPattern().Match(html).Groups[1].Value;
    }

    /// <summary>Posts a form the way the page would, with the token read from <paramref name="tokenPage"/>.</summary>
    public static async Task<HttpResponseMessage> PostFormAsync(this HttpClient client, string url, string tokenPage, params (string Key, string Value)[] fields)
    {
        // The token page can differ from the URL posted to, as with a ?handler= URL whose form
        // lives on the plain page.
        var token = await client.TokenAsync(tokenPage);
        var content = new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))
            .Append(new("__RequestVerificationToken", token)));
        return await client.PostAsync(url, content);
    }

    public static Task<HttpResponseMessage> SignInAsync(this HttpClient client, string userName, string password) =>
        client.PostFormAsync("/Login", "/Login", ("Input.Username", userName), ("Input.Password", password), ("returnUrl", "/"));

    public static async Task<HttpClient> SignedInAsync(this AppFactory factory, string userName, string password)
    {
        var client = factory.Client();
        var response = await client.SignInAsync(userName, password);
        // A failed sign-in shows the form again instead of redirecting, so this assert stops the
        // test at once on a wrong password.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    public static Task<HttpClient> AdminAsync(this AppFactory factory) => factory.SignedInAsync("admin", AppFactory.AdminPassword);

    public static Task<HttpClient> ReaderAsync(this AppFactory factory) => factory.SignedInAsync("reader", AppFactory.ReaderPassword);
}
