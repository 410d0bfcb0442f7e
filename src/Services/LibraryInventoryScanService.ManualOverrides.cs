/*
 * Two admin actions pin one inventory row to a hand-picked external series, one for Comics.org and
 * one for MangaBaka, in the same steps. Each loads the row and checks that the chosen ID exists
 * through the matching metadata service. It then stamps the override fields and applies the match
 * as resolved. When the row is linked to a Kavita series, the resolver override and the inventory
 * save run inside one database transaction, so they commit together.
 */
using Cronos;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.MetadataProviders;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace KavitaDiscordWeb.Services;

public partial class LibraryInventoryScanService
{
    /// <summary>
    /// Throws InvalidOperationException before changing anything if the row or the Comics.org ID is
    /// missing.
    /// </summary>
    public async Task SetManualComicsOrgOverrideAsync(
        int inventorySeriesId,
        int manualComicsOrgSeriesId,
        int userId,
        CancellationToken cancellationToken = default)
    {
        var inventorySeries = await _appContext.LibraryInventorySeries
            .FirstOrDefaultAsync(series => series.Id == inventorySeriesId, cancellationToken);
        if (inventorySeries == null)
        {
            throw new InvalidOperationException("That inventory row no longer exists.");
        }

        var comicsOrgSeries = await _comicsOrgMetadataService.GetSeriesByIdsAsync([manualComicsOrgSeriesId], false, cancellationToken);
        // The lookup returns a dictionary keyed by ID, so a missing key means the ID is unknown.
        if (!comicsOrgSeries.TryGetValue(manualComicsOrgSeriesId, out var selectedComicsOrgSeries))
        {
            throw new InvalidOperationException($"Comics.org series ID {manualComicsOrgSeriesId} was not found in the configured database.");
        }

        // One timestamp is shared by the override fields and the applied match, so both record the
        // same moment.
        var manualOverrideAtUtc = DateTime.UtcNow;
        inventorySeries.HasManualComicsOrgOverride = true;
        inventorySeries.ManualComicsOrgSeriesId = manualComicsOrgSeriesId;
        inventorySeries.ManualComicsOrgOverrideAtUtc = manualOverrideAtUtc;
        inventorySeries.ManualComicsOrgOverrideByUserId = userId;
        // The match method records the admin label with the ID in brackets, so ID 4521 gives the
        // label followed by " (4521)".
        ApplyResolvedComicsOrgMatch(inventorySeries, selectedComicsOrgSeries, $"{AdminOverrideMatchMethod} ({selectedComicsOrgSeries.Id})", manualOverrideAtUtc);

        // A null or non-positive Kavita ID means the row has no Kavita link, so only the inventory
        // row is saved.
        if (inventorySeries.KavitaSeriesId is int kavitaSeriesId && kavitaSeriesId > 0)
        {
            // If the resolver call or the save throws, the transaction is disposed without a
            // commit, which rolls back both writes.
            await using var transaction = await _appContext.Database.BeginTransactionAsync(cancellationToken);
            await _comicsOrgResolver.SetOverrideAsync(kavitaSeriesId, manualComicsOrgSeriesId, userId, cancellationToken, false);
            await _appContext.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return;
        }

        await _appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Works like the Comics.org version, using the MangaBaka service, fields and resolver.
    /// </summary>
    public async Task SetManualMangaBakaOverrideAsync(
        int inventorySeriesId,
        int manualMangaBakaSeriesId,
        int userId,
        CancellationToken cancellationToken = default)
    {
        var inventorySeries = await _appContext.LibraryInventorySeries
            .FirstOrDefaultAsync(series => series.Id == inventorySeriesId, cancellationToken);
        if (inventorySeries == null)
        {
            throw new InvalidOperationException("That inventory row no longer exists.");
        }

        var mangaBakaSeries = await _mangaBakaMetadataService.GetSeriesByIdsAsync([manualMangaBakaSeriesId], cancellationToken: cancellationToken);
        if (!mangaBakaSeries.TryGetValue(manualMangaBakaSeriesId, out var selectedMangaBakaSeries))
        {
            throw new InvalidOperationException($"MangaBaka series ID {manualMangaBakaSeriesId} was not found in the configured database.");
        }

        var manualOverrideAtUtc = DateTime.UtcNow;
        inventorySeries.HasManualMangaBakaOverride = true;
        inventorySeries.ManualMangaBakaSeriesId = manualMangaBakaSeriesId;
        inventorySeries.ManualMangaBakaOverrideAtUtc = manualOverrideAtUtc;
        inventorySeries.ManualMangaBakaOverrideByUserId = userId;
        ApplyResolvedMangaBakaMatch(inventorySeries, selectedMangaBakaSeries, $"{AdminOverrideMatchMethod} ({selectedMangaBakaSeries.Id})", manualOverrideAtUtc);

        // The same rule applies: both writes go in one transaction only when a positive Kavita
        // series ID exists.
        if (inventorySeries.KavitaSeriesId is int kavitaSeriesId && kavitaSeriesId > 0)
        {
            await using var transaction = await _appContext.Database.BeginTransactionAsync(cancellationToken);
            await _mangaBakaResolver.SetOverrideAsync(kavitaSeriesId, manualMangaBakaSeriesId, userId, cancellationToken, false);
            await _appContext.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return;
        }

        // An unlinked row is saved directly, without a transaction or a resolver call.
        await _appContext.SaveChangesAsync(cancellationToken);
    }
}
