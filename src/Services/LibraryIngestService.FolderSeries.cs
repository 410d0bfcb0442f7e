/*
 * Backs reviewer actions on ingest items and folders, and the paged browse view. It can apply a
 * chosen MangaBaka series to one item, save or remove an alias that names a whole top-level folder
 * as one series, and skip a folder by blocking its items and adding per-library skip rules. Folder
 * actions pick out items by the first segment of their relative path, compared ordinally, and skip
 * items already marked imported. Every write goes through the shared _appContext.
 * UpsertFolderSeriesMapAsync only stages changes, so its caller must call SaveChangesAsync
 * afterwards.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Cronos;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    /// <summary>
    /// Destinations are tried in a fixed order: a single existing series linked to the MangaBaka
    /// id, then a single inventory candidate that has a Kavita series id, then a new series folder
    /// if the mapping allows one. Otherwise it throws.
    /// </summary>
    public async Task ApplyMangaBakaSuggestionAsync(int ingestItemId, int mangaBakaSeriesId, int userId, CancellationToken cancellationToken = default)
    {
        var (item, mapping, context) = await LoadEditableItemContextAsync(ingestItemId, cancellationToken);
        // The id is looked up within the mapping's library. If the returned dictionary has no key
        // for the id, the item is left unchanged and the method throws.
        var resolvedById = await _mangaBakaMetadataService.GetSeriesByIdsAsync([mangaBakaSeriesId], mapping.LibraryId, cancellationToken);
        if (!resolvedById.TryGetValue(mangaBakaSeriesId, out var matchedSeries))
        {
            throw new InvalidOperationException($"MangaBaka series #{mangaBakaSeriesId} was not found in the local database.");
        }

        // The with expression gives a copy that records the reviewer as the match source. The same
        // match-method text is passed to the resolution builders below.
        matchedSeries = matchedSeries with { MatchMethod = "Reviewer confirmed suggestion" };
        MatchResolution resolution;
        // The id must be carried by exactly one series. With two or more there is no single
        // target, so control falls through to the inventory and new-series branches.
        if (context.SeriesCandidatesByMangaBakaId.TryGetValue(mangaBakaSeriesId, out var linkedSeries) && linkedSeries.Count == 1)
        {
            resolution = CreateSeriesResolution(mapping, linkedSeries[0], matchedSeries, "Reviewer confirmed suggestion", "high");
        }
        else if (context.InventoryCandidatesByMangaBakaId.TryGetValue(mangaBakaSeriesId, out var inventoryCandidates)
            && inventoryCandidates.Count(candidate => candidate.KavitaSeriesId.HasValue) == 1)
        {
            // Inventory destination with linked Kavita series: use the linked Kavita series directly
            // instead of creating a pending-series record for it.
            var inventoryCandidate = inventoryCandidates.First(candidate => candidate.KavitaSeriesId.HasValue);
            resolution = CreateInventoryResolution(inventoryCandidate, matchedSeries, "Reviewer confirmed suggestion", "high");
        }
        else if (!mapping.AllowCreateNewSeriesFolders)
        {
            // This throws only when no single existing destination was found and the mapping
            // forbids creating series folders.
            throw new InvalidOperationException("This ingest mapping cannot create new series folders, and no existing series carries that MangaBaka id.");
        }
        else
        {
            // The new series is named after the matched MangaBaka title.
            resolution = CreateNewSeriesResolution(mapping, context, matchedSeries, matchedSeries.Title, "high");
        }

        // Order matters here: parsing and resolution update the item first, and
        // BuildProposedFileName then reads those updated fields.
        ApplyDictionaryParse(item, matchedSeries.Title);
        ApplyResolution(item, resolution, DateTime.UtcNow);
        item.ProposedFileName = BuildProposedFileName(item, await GetEffectiveNamingModeAsync(mapping, cancellationToken));
        // One save commits the parse, the resolution and the file name together.
        await _appContext.SaveChangesAsync(cancellationToken);
    }

    // --- Per-folder series aliases ---
    //
    // A folder alias answers the question the per-file override cannot: "this folder of scans
    // is really series X" when the individual titles are too varied to parse consistently.
    // The map keys on (mapping, top folder path) and may point at a real Kavita series or carry
    // a name-only destination.

    private async Task UpsertFolderSeriesMapAsync(int mappingId, string topFolderPath, string seriesName, int? kavitaSeriesId, int userId, CancellationToken cancellationToken)
    {
        // An alias is keyed by the pair of mapping id and top folder path, so each folder of a
        // mapping has at most one row found here.
        var existing = await _appContext.LibraryIngestFolderSeriesMaps.FirstOrDefaultAsync(
            current => current.LibraryIngestFolderMappingId == mappingId && current.TopFolderPath == topFolderPath,
            cancellationToken);
        var now = DateTime.UtcNow;
        // Source and CreatedAtUtc are set only on insert, so an update keeps the row's original
        // source and creation time.
        if (existing is null)
        {
            existing = new LibraryIngestFolderSeriesMap
            {
                LibraryIngestFolderMappingId = mappingId,
                TopFolderPath = topFolderPath,
                Source = AdminAliasSource,
                CreatedAtUtc = now
            };
            _appContext.LibraryIngestFolderSeriesMaps.Add(existing);
        }

        // Name and Kavita id are overwritten on every call. Passing a null kavitaSeriesId
        // therefore clears an earlier Kavita link and leaves a name-only alias.
        existing.SeriesName = seriesName;
        existing.KavitaSeriesId = kavitaSeriesId;
        existing.UpdatedAtUtc = now;
        existing.UpdatedByUserId = userId;
    }

    /// <summary>
    /// Returns false when no alias exists for the folder, and true after the row is deleted and
    /// saved.
    /// </summary>
    public async Task<bool> RemoveFolderSeriesMapAsync(int mappingId, string topFolderPath, CancellationToken cancellationToken = default)
    {
        var existing = await _appContext.LibraryIngestFolderSeriesMaps.FirstOrDefaultAsync(
            current => current.LibraryIngestFolderMappingId == mappingId && current.TopFolderPath == topFolderPath,
            cancellationToken);
        if (existing is null)
        {
            return false;
        }

        _appContext.LibraryIngestFolderSeriesMaps.Remove(existing);
        await _appContext.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Adopts what the reviewer already chose for a folder's visible items as the folder alias.
    /// Matched items with a Kavita id win over pending-series names.
    /// </summary>
    public async Task<string> SaveFolderSeriesAliasAsync(int mappingId, string topFolderPath, int userId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(topFolderPath))
        {
            throw new InvalidOperationException("A top-level folder is required to save a folder alias.");
        }

        // Mapping and status are filtered in the database. The top-folder test runs in memory
        // after ToListAsync, so every non-imported item of the mapping is loaded. Example: "Series
        // A/ch01.cbz" belongs to folder "Series A", while the root file "ch01.cbz" has an empty
        // top folder and never matches, because an empty folder path was rejected above.
        var folderItems = (await _appContext.LibraryIngestItems.Where(item =>
                    item.LibraryIngestFolderMappingId == mappingId
                    && item.Status != "imported")
                .ToListAsync(cancellationToken))
            .Where(item => string.Equals(GetTopFolderSegment(item.RelativePath), topFolderPath, StringComparison.Ordinal))
            .ToList();
        if (folderItems.Count == 0)
        {
            throw new InvalidOperationException("This folder has no reviewable files to save an alias for.");
        }

        // The Kavita series matched by the most items wins. Example: three items matched to id 7
        // and one matched to id 9 give id 7. OrderByDescending is stable, so on a tie the group
        // met first in the loaded list wins.
        var matchedGroup = folderItems
            .Where(item => item.MatchedKavitaSeriesId.HasValue && !string.IsNullOrWhiteSpace(item.MatchedKavitaSeriesName))
            .GroupBy(item => item.MatchedKavitaSeriesId!.Value)
            .OrderByDescending(group => group.Count())
            .FirstOrDefault();
        string seriesName;
        int? kavitaSeriesId;
        if (matchedGroup is not null)
        {
            kavitaSeriesId = matchedGroup.Key;
            seriesName = matchedGroup.First().MatchedKavitaSeriesName!;
        }
        else
        {
            // Pending-only folder: name alias, no association. Prefer an already-proposed
            // series name, then any parsed title in the folder.
            kavitaSeriesId = null;
            // ParsedTitle is used only when ProposedSeriesName is null. An item whose proposed
            // name is empty or whitespace is skipped entirely rather than falling back to its
            // parsed title.
            seriesName = folderItems.Select(item => item.ProposedSeriesName ?? item.ParsedTitle)
                .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(seriesName))
            {
                throw new InvalidOperationException("Could not determine a series name for this folder yet — route it to a series first.");
            }
        }

        // The upsert stages the row and the save that follows commits it. The returned name is the
        // one stored in the alias.
        await UpsertFolderSeriesMapAsync(mappingId, topFolderPath, seriesName, kavitaSeriesId, userId, cancellationToken);
        await _appContext.SaveChangesAsync(cancellationToken);
        return seriesName;
    }

    /// <summary>
    /// Skips an entire folder: blocks its unimported items and records a per-library skip rule
    /// for each distinct title.
    /// </summary>
    public async Task<int> SkipFolderAsync(int mappingId, string topFolderPath, int userId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(topFolderPath))
        {
            throw new InvalidOperationException("A top-level folder is required to skip a folder.");
        }

        // The mapping is loaded only to get its library id, because skip rules are scoped per
        // library.
        var mapping = await _appContext.LibraryIngestFolderMappings.FirstOrDefaultAsync(current => current.Id == mappingId, cancellationToken);
        if (mapping is null)
        {
            throw new InvalidOperationException($"Ingest mapping #{mappingId} was not found.");
        }

        var folderItems = (await _appContext.LibraryIngestItems.Where(item =>
                    item.LibraryIngestFolderMappingId == mappingId
                    && item.Status != "imported")
                .ToListAsync(cancellationToken))
            .Where(item => string.Equals(GetTopFolderSegment(item.RelativePath), topFolderPath, StringComparison.Ordinal))
            .ToList();
        if (folderItems.Count == 0)
        {
            throw new InvalidOperationException("This folder has no reviewable files to skip.");
        }

        var libraryId = mapping.LibraryId;
        // Distinct normalized titles in this folder; each gets its own rule.
        var titlesToSkip = folderItems
            .Where(item => !string.IsNullOrWhiteSpace(item.NormalizedParsedTitle))
            .GroupBy(item => item.NormalizedParsedTitle)
            .Select(group => (Normalized: group.Key, Raw: group.First().ParsedTitle))
            .ToList();
        foreach (var title in titlesToSkip)
        {
            // One query runs per title. Titles are already distinct, so this call cannot add two
            // rules for the same library and title.
            var existingRule = await _appContext.LibraryIngestSeriesSkipRules.FirstOrDefaultAsync(
                rule => rule.LibraryId == libraryId && rule.NormalizedTitle == title.Normalized,
                cancellationToken);
            if (existingRule is null)
            {
                _appContext.LibraryIngestSeriesSkipRules.Add(new LibraryIngestSeriesSkipRule
                {
                    LibraryId = libraryId,
                    NormalizedTitle = title.Normalized,
                    RawTitleExample = title.Raw,
                    CreatedAtUtc = DateTime.UtcNow
                });
            }
        }

        var blocked = 0;
        // Every loaded folder item is blocked, so the returned count equals the number of items in
        // the folder.
        foreach (var item in folderItems)
        {
            item.Status = "blocked";
            item.FailureMessage = "Folder skipped by admin.";
            blocked++;
        }

        // The new skip rules and the status changes are committed in one save.
        await _appContext.SaveChangesAsync(cancellationToken);
        return blocked;
    }

    /// <summary>First path segment under the scan root, or empty for root-level files.</summary>
    private static string GetTopFolderSegment(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return string.Empty;
        }

        // Both slash kinds split the path, and empty or whitespace segments are dropped. Example:
        // "A // b.cbz" becomes ["A", "b.cbz"] and gives "A". A single segment means a root-level
        // file and gives an empty string.
        var segments = relativePath.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return segments.Length > 1 ? segments[0] : string.Empty;
    }

    public async Task<IngestBrowsePage> GetBrowsePageAsync(IngestBrowseQuery query, CancellationToken cancellationToken = default)
    {
        // A page number below 1 becomes 1, and the page size is forced into the range 1 to 200.
        // Example: a size of 0 becomes 1 and a size of 500 becomes 200.
        var pageNumber = Math.Max(1, query.PageNumber);
        var pageSize = Math.Clamp(query.PageSize, 1, 200);
        var searchTerm = string.IsNullOrWhiteSpace(query.SearchTerm) ? null : query.SearchTerm.Trim();

        var (libraries, libraryOptions, NamingModeFor) = await BuildBrowseNamingContextAsync(cancellationToken);

        var itemQuery = ApplyBrowseFilters(
            _appContext.LibraryIngestItems.AsNoTracking(),
            query.LibraryId,
            searchTerm,
            query.OnlyNewSeriesCandidates);

        // The status tallies run on the query before status filters are applied. They reflect the
        // library, search and new-series filters but ignore the Include flags. Pending counts both
        // pending-match and pending-review.
        var matchedCount = await itemQuery.CountAsync(item => item.Status == "matched", cancellationToken);
        var pendingCount = await itemQuery.CountAsync(item => item.Status == "pending-match" || item.Status == "pending-review", cancellationToken);
        var blockedCount = await itemQuery.CountAsync(item => item.Status == "blocked", cancellationToken);
        var failedCount = await itemQuery.CountAsync(item => item.Status == "failed", cancellationToken);
        var importedCount = await itemQuery.CountAsync(item => item.Status == "imported", cancellationToken);

        var filteredQuery = ApplyStatusFilters(
            itemQuery,
            query.IncludeMatched,
            query.IncludePending,
            query.IncludeBlocked,
            query.IncludeFailed,
            query.IncludeImported);

        // This total comes after the status filters and drives paging. A page past the end returns
        // no rows but still reports the total.
        var totalCount = await filteredQuery.CountAsync(cancellationToken);
        // The page query is skipped when nothing matches. Rows are ordered newest scan first, with
        // file name breaking ties. Example: page 3 with size 50 skips 100 rows.
        var pageData = totalCount == 0
            ? new List<IngestBrowseRowData>()
            : await filteredQuery
                .OrderByDescending(item => item.LastScannedAtUtc)
                .ThenBy(item => item.FileName)
                .Skip((pageNumber - 1) * pageSize)
                .Take(pageSize)
                .Select(BrowseRowSelector)
                .ToListAsync(cancellationToken);

        // Rows are mapped using the library data and the naming-mode value loaded above.
        var pageItems = MapBrowseRows(pageData, libraries, NamingModeFor);

        return new IngestBrowsePage(
            pageItems,
            libraryOptions,
            totalCount,
            matchedCount,
            pendingCount,
            blockedCount,
            failedCount,
            importedCount,
            pageNumber,
            pageSize);
    }
}
