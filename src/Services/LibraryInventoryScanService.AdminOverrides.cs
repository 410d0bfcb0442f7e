/*
 * Records an administrator's decision that an inventory series has no ComicsOrg or MangaBaka
 * match. It flags the row as manually overridden, stamps who set it and when, and applies a
 * missing-match result. If the row is linked to a Kavita series, the matching resolver's
 * ClearOverrideAsync runs in the same database transaction as the row change; otherwise only the
 * row is saved.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Stores administrator-authored provider match overrides.
/// </summary>
public partial class LibraryInventoryScanService
{
        public async Task SaveAdminComicsOrgOverrideAsync(
            int inventorySeriesId,
            int userId,
            CancellationToken cancellationToken = default)
        {
            // A deleted or unknown inventory id throws before anything is changed.
            var inventorySeries = await _appContext.LibraryInventorySeries
                .FirstOrDefaultAsync(series => series.Id == inventorySeriesId, cancellationToken)
                ?? throw new InvalidOperationException("That inventory row no longer exists.");

            var now = DateTime.UtcNow;
            inventorySeries.HasManualComicsOrgOverride = true;
            // Setting the override flag with a null series id pins the row to "no match" rather
            // than to a specific series.
            inventorySeries.ManualComicsOrgSeriesId = null;
            inventorySeries.ManualComicsOrgOverrideAtUtc = now;
            inventorySeries.ManualComicsOrgOverrideByUserId = userId;
            LibraryInventoryScanService.ApplyMissingComicsOrgMatch(inventorySeries, AdminOverrideClearMatchMethod);

            // The pattern is true for null and for ids of zero or below, so, for example, a
            // KavitaSeriesId of 0 takes the row-only save path.
            if (inventorySeries.KavitaSeriesId is not > 0)
            {
                await _appContext.SaveChangesAsync(cancellationToken);
                return;
            }

            // This is the remaining direct-row success path from the manual override.
            await using var transaction = await _appContext.Database.BeginTransactionAsync(cancellationToken);
            // With saveChanges false, the resolver's edits stay pending in the shared context, so
            // the next SaveChangesAsync writes them together with the row edits inside the
            // transaction.
            await _comicsOrgResolver.ClearOverrideAsync(
                inventorySeries.KavitaSeriesId.Value,
                userId,
                cancellationToken,
                saveChanges: false);
            await _appContext.SaveChangesAsync(cancellationToken);
            // If an exception stops execution before this commit, disposing the transaction rolls
            // it back.
            await transaction.CommitAsync(cancellationToken);
        }

        /// <summary>
        /// Same steps as the ComicsOrg override, applied to the MangaBaka fields and resolver.
        /// </summary>
        public async Task SaveAdminMangaBakaOverrideAsync(
            int inventorySeriesId,
            int userId,
            CancellationToken cancellationToken = default)
        {
            var inventorySeries = await _appContext.LibraryInventorySeries
                .FirstOrDefaultAsync(series => series.Id == inventorySeriesId, cancellationToken)
                ?? throw new InvalidOperationException("That inventory row no longer exists.");

            var now = DateTime.UtcNow;
            inventorySeries.HasManualMangaBakaOverride = true;
            inventorySeries.ManualMangaBakaSeriesId = null;
            inventorySeries.ManualMangaBakaOverrideAtUtc = now;
            inventorySeries.ManualMangaBakaOverrideByUserId = userId;
            LibraryInventoryScanService.ApplyMissingMangaBakaMatch(inventorySeries, AdminOverrideClearMatchMethod);

            if (inventorySeries.KavitaSeriesId is not > 0)
            {
                await _appContext.SaveChangesAsync(cancellationToken);
                return;
            }

            // This is the remaining direct-row success path from the manual override.
            await using var transaction = await _appContext.Database.BeginTransactionAsync(cancellationToken);
            // The resolver does not save here, so the SaveChangesAsync that follows writes its
            // changes with the row inside the transaction.
            await _mangaBakaResolver.ClearOverrideAsync(
                inventorySeries.KavitaSeriesId.Value,
                userId,
                cancellationToken,
                saveChanges: false);
            await _appContext.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
}
