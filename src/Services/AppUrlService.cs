/*
 * Reads the stored base URL setting and turns it into an absolute URI with no query or fragment
 * and with a trailing slash. The two builder methods then extend that URI with relative paths, and
 * callers pass the base they fetched into either one.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public class AppUrlService
{
    private readonly AppDbContext _appContext;

    public AppUrlService(AppDbContext appContext)
    {
        _appContext = appContext;
    }

    public async Task<Uri?> GetAppBaseUriAsync(CancellationToken cancellationToken = default)
    {
        var value = await _appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == "app_base_url")
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);

        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out var absoluteUri))
        {
            return null;
        }

        var builder = new UriBuilder(absoluteUri)
        {
            Query = string.Empty,
            Fragment = string.Empty
        };

        if (!builder.Path.EndsWith("/", StringComparison.Ordinal))
        {
            builder.Path += "/";
        }

        return builder.Uri;
    }

    public string? BuildScanSummaryUrl(Uri? appBaseUri, string token)
    {
        if (appBaseUri == null || string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        return new Uri(appBaseUri, $"ScanSummary/{token}").ToString();
    }

    public static string? BuildOidcRedirectUri(Uri? appBaseUri)
    {
        // Trimming the leading slash keeps the path relative, so it lands under any base path
        // rather than at the host root.
        return appBaseUri == null ? null : new Uri(appBaseUri, "/signin-oidc".TrimStart('/')).ToString();
    }
}
