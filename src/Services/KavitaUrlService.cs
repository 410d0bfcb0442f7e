/*
 * Reads the stored Kavita base URL setting and builds links to Kavita series pages from it;
 * callers get the base from GetKavitaBaseUriAsync and pass it to BuildSeriesUrl, which returns
 * null when no usable base exists.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public class KavitaUrlService(AppDbContext appContext)
{
    public async Task<Uri?> GetKavitaBaseUriAsync(CancellationToken cancellationToken = default)
    {
        var value = await appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == "kavita_base_url")
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);

        // A missing, blank or relative setting yields null, so no links are built.
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var baseUri = new UriBuilder(uri) { Query = string.Empty, Fragment = string.Empty };
        if (!baseUri.Path.EndsWith("/", StringComparison.Ordinal))
        {
            baseUri.Path += "/";
        }

        return baseUri.Uri;
    }

    public string? BuildSeriesUrl(Uri? kavitaBaseUri, int libraryId, int seriesId)
    {
        if (kavitaBaseUri is null)
        {
            return null;
        }

        return new Uri(kavitaBaseUri, $"library/{libraryId}/series/{seriesId}").ToString();
    }
}
