/*
 * Undoes a user's manual metadata override on one stored inventory row and recomputes the
 * automatic match. There is one method for the Comics.org source and one for MangaBaka, and both
 * follow the same steps. Each loads the row by id, clears its four override fields, records the
 * configured database version and throws if that database is unavailable. It then applies either
 * the resolved match or a missing-match state. Rows linked to a positive Kavita series id also
 * have the resolver override reset, committed together with the row save in one transaction; other
 * rows are saved directly.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Tar;
using SharpCompress.Archives.Zip;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.MetadataProviders;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services
{
    public partial class LibraryInventoryScanService
    {
        /// <summary>
        /// Throws InvalidOperationException when the row no longer exists or the Comics.org
        /// database is unavailable; in both cases this method never reaches SaveChangesAsync.
        /// </summary>
        public async Task RecomputeManualComicsOrgOverrideAsync(int inventorySeriesId, CancellationToken cancellationToken)
        {
            var series = await _appContext.LibraryInventorySeries
                .FirstOrDefaultAsync(x => x.Id == inventorySeriesId, cancellationToken);
            if (series == null)
            {
                throw new InvalidOperationException("That inventory row no longer exists.");
            }

            // The override fields are cleared and the version is written before the availability
            // check, so a thrown error leaves these changes only on the tracked entity, unsaved by
            // this method.
            series.HasManualComicsOrgOverride = false;
            series.ManualComicsOrgSeriesId = null;
            series.ManualComicsOrgOverrideAtUtc = null;
            series.ManualComicsOrgOverrideByUserId = null;
            var comicsOrgState = await _comicsOrgMetadataService.GetConfiguredDatabaseStateAsync(cancellationToken);
            series.DatabaseVersion = comicsOrgState.DatabaseVersion;
            if (!comicsOrgState.IsAvailable)
            {
                throw new InvalidOperationException("The configured Comics.org database is not available, so automatic matching cannot be recomputed right now.");
            }

            // A null result means no automatic match was found, and the missing state is applied
            // with a null argument; a found match supplies its own MatchMethod, stamped with the
            // current UTC time.
            var metadataMatch = await ResolveAutomaticComicsOrgMatchForStoredRowAsync(series, cancellationToken);
            if (metadataMatch == null)
                ApplyMissingComicsOrgMatch(series, null);
            else
                ApplyResolvedComicsOrgMatch(series, metadataMatch, metadataMatch.MatchMethod, DateTime.UtcNow);

            // A missing, zero or negative Kavita series id skips the resolver reset.
            if (series.KavitaSeriesId.HasValue && series.KavitaSeriesId.Value > 0)
            {
                // CommitAsync runs only after both the resolver reset and the save complete; if
                // either throws, the await using disposes the uncommitted transaction.
                await using var transaction = await _appContext.Database.BeginTransactionAsync(cancellationToken);
                await _comicsOrgResolver.ResetOverrideAsync(series.KavitaSeriesId.Value, cancellationToken, false);
                await _appContext.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                return;
            }

            await _appContext.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Same flow as the Comics.org method, using the MangaBaka metadata service, automatic
        /// matcher, apply helpers and resolver.
        /// </summary>
        public async Task RecomputeManualMangaBakaOverrideAsync(int inventorySeriesId, CancellationToken cancellationToken)
        {
            var series = await _appContext.LibraryInventorySeries
                .FirstOrDefaultAsync(x => x.Id == inventorySeriesId, cancellationToken);
            if (series == null)
            {
                throw new InvalidOperationException("That inventory row no longer exists.");
            }

            series.HasManualMangaBakaOverride = false;
            series.ManualMangaBakaSeriesId = null;
            series.ManualMangaBakaOverrideAtUtc = null;
            series.ManualMangaBakaOverrideByUserId = null;
            var databaseState = await _mangaBakaMetadataService.GetConfiguredDatabaseStateAsync(cancellationToken);
            series.DatabaseVersion = databaseState.DatabaseVersion;
            if (!databaseState.IsAvailable)
            {
                throw new InvalidOperationException("The configured MangaBaka database is not available, so automatic matching cannot be recomputed right now.");
            }

            var metadataMatch = await ResolveAutomaticMatchForStoredRowAsync(series, cancellationToken);
            if (metadataMatch == null)
                ApplyMissingMangaBakaMatch(series, null);
            else
                ApplyResolvedMangaBakaMatch(series, metadataMatch, metadataMatch.MatchMethod, DateTime.UtcNow);

            if (series.KavitaSeriesId.HasValue && series.KavitaSeriesId.Value > 0)
            {
                await using var transaction = await _appContext.Database.BeginTransactionAsync(cancellationToken);
                await _mangaBakaResolver.ResetOverrideAsync(series.KavitaSeriesId.Value, cancellationToken, false);
                await _appContext.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                return;
            }

            // Rows without a Kavita link need only this single save, so no transaction is opened.
            await _appContext.SaveChangesAsync(cancellationToken);
        }
    }
}
