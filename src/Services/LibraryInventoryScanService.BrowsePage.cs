/*
 * Builds one page of the library inventory browser. It loads library names and types for the
 * filter list and looks up the active metadata provider for each library. It then pulls
 * lightweight candidate rows from the filtered series query and resolves match state for all of
 * them, without results, so the match and manual-override filters can run in memory. Totals are
 * counted over the whole filtered set before paging. Only the page's rows are then loaded in full
 * and resolved again with results to build the items.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.MetadataProviders;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public partial class LibraryInventoryScanService
{
    public async Task<InventoryBrowsePage> GetInventoryBrowsePageAsync(InventoryBrowseQuery query, CancellationToken cancellationToken = default)
    {
        // Page size is forced into 25–100, so a request for 10 becomes 25 and one for 500 becomes
        // 100; a page number below 1 becomes 1.
        var pageSize = Math.Clamp(query.PageSize, 25, 100);
        var pageNumber = Math.Max(1, query.PageNumber);
        var filteredSeries = BuildInventoryBrowseQuery(query);
        var librariesForFilter = await _kavitaContext.Libraries
            .AsNoTracking()
            .OrderBy(library => library.Name)
            .Select(library => new
            {
                library.Id,
                Name = library.Name ?? $"Library {library.Id}",
                library.Type
            })
            .ToListAsync(cancellationToken);

        var libraryOptions = librariesForFilter
            .Select(library => new InventoryLibraryOption(library.Id, library.Name))
            .ToList();
        var libraryNamesById = librariesForFilter.ToDictionary(library => library.Id, library => library.Name);

        var providersByLibrary = await _providerRegistry.GetActiveForLibrariesAsync(
            librariesForFilter.ToDictionary(library => library.Id, library => library.Type),
            cancellationToken);

        var candidateRows = await filteredSeries
            .Select(series => new CandidateRow(
                series.Id,
                series.LibraryPathMapping.LibraryId,
                series.KavitaSeriesId,
                series.DisplayName))
            .ToListAsync(cancellationToken);

        // Match state is resolved for every candidate, not just the page, because the match
        // filters and the counts depend on it; includeResults false is passed on this pass.
        var matchByInventoryId = await ResolveMatchStateAsync(
            candidateRows,
            providersByLibrary,
            includeResults: false,
            cancellationToken);

        var filteredCandidateRows = new List<CandidateRow>(candidateRows.Count);
        foreach (var candidate in candidateRows)
        {
            // A series with no entry here gets a null state and is treated as unmatched and not
            // manual.
            matchByInventoryId.TryGetValue(candidate.InventorySeriesId, out var matchState);
            var isMatched = matchState?.HasMatch == true;
            var isManual = matchState?.HasManualOverride == true;
            if (query.OnlyManualOverrides && !isManual)
            {
                continue;
            }

            if (!IncludesMatchState(query, isMatched))
            {
                continue;
            }

            filteredCandidateRows.Add(candidate);
        }

        var totalFilteredItems = filteredCandidateRows.Count;
        // These counts span every filtered row, taken before Skip/Take, not only the rows shown on
        // this page.
        var matchedOnPage = filteredCandidateRows.Count(candidate => matchByInventoryId.TryGetValue(candidate.InventorySeriesId, out var s) && s.HasMatch);
        var manualOnPage = filteredCandidateRows.Count(candidate => matchByInventoryId.TryGetValue(candidate.InventorySeriesId, out var s) && s.HasManualOverride);

        // Manual overrides sort first, then rows sort by display name, with the id as a final
        // tie-breaker so paging stays stable. With page 3 and size 25, the first 50 rows are
        // skipped.
        var pagedCandidateRows = filteredCandidateRows
            .OrderByDescending(candidate => matchByInventoryId.TryGetValue(candidate.InventorySeriesId, out var s) && s.HasManualOverride)
            .ThenBy(candidate => candidate.DisplayName)
            .ThenBy(candidate => candidate.InventorySeriesId)
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToList();

        var pageIds = pagedCandidateRows.Select(candidate => candidate.InventorySeriesId).ToList();

        var rows = await _appContext.LibraryInventorySeries
            .AsNoTracking()
            .Include(series => series.LibraryPathMapping)
            .Where(series => pageIds.Contains(series.Id))
            .Select(LibraryInventoryScanService.ProjectRowData)
            .ToListAsync(cancellationToken);

        var rowsById = rows.ToDictionary(row => row.Id);
        var matchStateById = await ResolveMatchStateAsync(
            pagedCandidateRows,
            providersByLibrary,
            includeResults: true,
            cancellationToken);

        var items = new List<InventoryBrowseItem>(pagedCandidateRows.Count);
        foreach (var candidate in pagedCandidateRows)
        {
            // A candidate whose full row is not returned is skipped, so a page can hold fewer than
            // pageSize items while the totals still count it.
            if (!rowsById.TryGetValue(candidate.InventorySeriesId, out var row))
            {
                continue;
            }

            providersByLibrary.TryGetValue(candidate.LibraryId, out var provider);
            matchStateById.TryGetValue(candidate.InventorySeriesId, out var match);
            items.Add(BuildBrowseItem(row, libraryNamesById, provider, match));
        }

        // The unmatched count is derived as the filtered total minus the matched count.
        return new InventoryBrowsePage(
            items,
            libraryOptions,
            totalFilteredItems,
            matchedOnPage,
            totalFilteredItems - matchedOnPage,
            manualOnPage,
            pageNumber,
            pageSize);
    }
}
