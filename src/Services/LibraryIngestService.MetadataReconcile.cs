/*
 * Loads one ingest row together with the active inventory series of its library, which are offered
 * as destination candidates. It also refreshes MangaBaka titles on rows that are not yet imported,
 * one metadata lookup per library. When a row plans a new series folder still named after the old
 * title, its proposed name and destination paths move to the new title. Changes are saved once at
 * the end.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using SharpCompress.Archives;
using SharpCompress.Common;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    public static class IngestWorklistGrouping
    {
        public const string Folder = "folder";
        public const string Series = "series";
        public const string Destination = "destination";
    }

    /// <summary>
    /// Reads without change tracking and throws InvalidOperationException when no row has the given
    /// id.
    /// </summary>
    private async Task<(LibraryIngestItem Item, IReadOnlyList<InventoryDestinationCandidate> DestinationCandidates)> GetIngestItemDetailsAsync(
        int ingestItemId,
        CancellationToken cancellationToken = default)
    {
        var item = await _appContext.LibraryIngestItems
            .AsNoTracking()
            .Include(current => current.LibraryIngestFolderMapping)
            .FirstOrDefaultAsync(current => current.Id == ingestItemId, cancellationToken)
            ?? throw new InvalidOperationException($"Ingest row #{ingestItemId} was not found.");

        var libraryId = item.LibraryIngestFolderMapping.LibraryId;
        // A library id of 0 returns an empty candidate list and skips the inventory query.
        if (libraryId == 0)
        {
            return (item, Array.Empty<InventoryDestinationCandidate>());
        }

        var destinationCandidates = await _appContext.LibraryInventorySeries
            .AsNoTracking()
            .Where(row => row.IsActive && row.LibraryPathMapping.LibraryId == libraryId)
            .Select(row => new InventoryDestinationCandidate(
                row.Id,
                row.LibraryPathMapping.LibraryId,
                row.DisplayName,
                row.RelativePath,
                row.FullPath,
                row.KavitaSeriesId,
                row.HasKavitaMatch ? row.DisplayName : null,
                row.MangaBakaSeriesId))
            .ToListAsync(cancellationToken);

        return (item, destinationCandidates);
    }

    public async Task<int> ReconcileMetadataForLibrariesAsync(
        IReadOnlyCollection<int> libraryIds,
        CancellationToken cancellationToken = default)
    {
        if (libraryIds.Count == 0)
        {
            return 0;
        }

        // These rows are tracked, so edits below are persisted by the single SaveChangesAsync.
        // Grouping by library gives one metadata call per library.
        var rows = await _appContext.LibraryIngestItems
            .Include(item => item.LibraryIngestFolderMapping)
            .Where(item => libraryIds.Contains(item.LibraryIngestFolderMapping.LibraryId)
                && item.Status != "imported"
                && item.MangaBakaSeriesId != null)
            .GroupBy(item => item.LibraryIngestFolderMapping.LibraryId)
            .ToListAsync(cancellationToken);

        var updates = 0;
        foreach (var group in rows)
        {
            // Duplicate series ids are removed so each is requested once.
            var ids = group.Select(item => item.MangaBakaSeriesId!.Value).Distinct().ToArray();
            var match = await _mangaBakaMetadataService.GetSeriesByIdsAsync(ids, group.Key, cancellationToken);
            foreach (var item in group)
            {
                // The comparison is ordinal, so a change in letter case alone still counts as an
                // update.
                if (match.TryGetValue(item.MangaBakaSeriesId!.Value, out var metadata)
                    && !string.IsNullOrWhiteSpace(metadata.Title)
                    && !string.Equals(item.MangaBakaTitle, metadata.Title, StringComparison.Ordinal))
                {
                    var oldTitle = item.MangaBakaTitle;
                    item.MangaBakaTitle = metadata.Title;
                    updates++;

                    // A proposed name that no longer equals the old title is left as it is. For
                    // example, with old title "Foo", new title "Bar" and path /lib/Foo, the row
                    // becomes "Bar" at /lib/ plus the sanitized "Bar".
                    if (item.RequiresNewSeriesFolder
                        && string.Equals(item.ProposedSeriesName, oldTitle, StringComparison.Ordinal))
                    {
                        var sanitized = SanitizeFolderSegment(metadata.Title);
                        if (!string.IsNullOrWhiteSpace(sanitized))
                        {
                            var parent = Path.GetDirectoryName(item.DestinationFullPath);
                            item.ProposedSeriesName = metadata.Title;
                            item.DestinationRelativePath = sanitized;
                            // With no parent directory, the full path stays the same even though
                            // the relative path changes.
                            item.DestinationFullPath = string.IsNullOrWhiteSpace(parent)
                                ? item.DestinationFullPath
                                : Path.Combine(parent, sanitized);
                        }
                    }
                }
            }
        }

        if (updates > 0)
        {
            await _appContext.SaveChangesAsync(cancellationToken);
        }

        // The count is of title changes, not folder renames.
        return updates;
    }
}
