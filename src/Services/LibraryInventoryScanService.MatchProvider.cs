/*
 * Finds the metadata provider and the matched Kavita series id that a match override on one
 * inventory row needs. It reads the row's library id and series id from the app database, reads
 * that library's type from the Kavita database, then asks the provider registry for the active
 * provider. Each missing piece stops the lookup with an InvalidOperationException carrying a
 * message meant for the user.
 */
using System.Text.Json;
using System.Security.Cryptography;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.MetadataProviders;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public partial class LibraryInventoryScanService
{
  public async Task<(IMetadataMatchProvider Provider, int KavitaSeriesId)> ResolveMatchProviderForInventorySeriesAsync(
    int inventorySeriesId,
    CancellationToken cancellationToken)
  {
    // The library id is projected as int?, so a missing row and a row with no library both end up
    // as a null library id and fail the check below.
    var series = await _appContext.LibraryInventorySeries
      .AsNoTracking()
      .Where(series => series.Id == inventorySeriesId)
      .Select(series => new
      {
        LibraryId = (int?)series.LibraryPathMapping.LibraryId,
        series.KavitaSeriesId
      })
      .FirstOrDefaultAsync(cancellationToken);

    if (series?.LibraryId is not { } libraryId)
    {
      throw new InvalidOperationException("That inventory row no longer exists.");
    }

    // A stored id of zero or less counts as unmatched, the same as null.
    if (series.KavitaSeriesId is not { } matchedSeriesIdValue || matchedSeriesIdValue <= 0)
    {
      throw new InvalidOperationException(
        "This folder isn't matched to a Kavita series yet, so there's no series to attach a metadata override to. Run a Kavita scan first.");
    }

    var libraryType = await _kavitaContext.Libraries
      .AsNoTracking()
      .Where(library => library.Id == libraryId)
      .Select(library => (int?)library.Type)
      .FirstOrDefaultAsync(cancellationToken);

    // A library not found in Kavita gives a null type, which is passed on as -1.
    var provider = await _providerRegistry.GetActiveForLibraryAsync(libraryId, libraryType ?? -1, cancellationToken)
      ?? throw new InvalidOperationException("This library type has no metadata provider, so matches can't be overridden.");

    return (provider, matchedSeriesIdValue);
  }
}
