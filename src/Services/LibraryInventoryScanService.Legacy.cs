/*
 * Lets admins browse scanned inventory series and pin, clear or reset a MangaBaka match for each
 * series. GetInventoryBrowsePageAsync filters rows in the database query, optionally resolves each
 * row's match state, then filters by match state and pages in memory. The three override methods
 * share one LibraryInventoryMetadataIdMap row per inventory series. Apply writes a UserLinked map
 * with Pending approval, clear writes a NoMatch map with ForceNoMatch, and reset blanks the review
 * fields. Reset deactivates the map only when it held a cleared match. Each override method ends
 * with a single SaveChangesAsync.
 */
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services.MetadataProviders;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

// Another version's members of LibraryInventoryScanService, kept out of the build (see README):
// they read inventory columns this version does not have (LibraryId, NormalizedName, Library)
// and a metadata id map table with its MangaBaka match scorer that this version lacks.
public partial class LibraryInventoryScanService
{
    public async Task<InventoryBrowsePage> GetInventoryBrowsePageAsync(InventoryBrowseQuery query, CancellationToken cancellationToken = default)
    {
        // Match state is looked up only when at least one of the two match filters is on. With
        // both off, no lookup is made and every row is passed on with a null match.
        var hydrateMatches = query.IncludeMatched || query.IncludeUnmatched;
        // Library names come from the Kavita database in one query. A library with no name falls
        // back to "Library {Id}", e.g. "Library 3".
        var libraryNameById = await _kavitaContext.Libraries
            .AsNoTracking()
            .ToDictionaryAsync(
                library => library.Id,
                library => library.Name ?? $"Library {library.Id}",
                cancellationToken);
        var providerByLibraryId = await BuildProviderByLibraryIdAsync(cancellationToken);

        // The filters below are added to the query before it runs, so the database applies them.
        var scopedRows = _appContext.LibraryInventorySeries
            .AsNoTracking();

        if (query.LibraryId.HasValue)
        {
            scopedRows = scopedRows.Where(series => series.LibraryId == query.LibraryId.Value);
        }

        if (!query.IncludeInactive)
        {
            scopedRows = scopedRows.Where(series => series.IsActive);
        }

        // The search text is trimmed and matched as a substring of the display name, normalized
        // name, relative path or full path. A blank search adds no filter.
        if (!string.IsNullOrWhiteSpace(query.Query))
        {
            var trimmedQuery = query.Query.Trim();
            scopedRows = scopedRows.Where(series =>
                series.DisplayName.Contains(trimmedQuery) ||
                series.NormalizedName.Contains(trimmedQuery) ||
                series.RelativePath.Contains(trimmedQuery) ||
                series.FullPath.Contains(trimmedQuery));
        }

        // Every row that passes the database filters is loaded here, and the match filtering and
        // paging below run in memory.
        IReadOnlyList<InventoryBrowseRowData> rows = await scopedRows.Select(ProjectRowData).ToListAsync(cancellationToken);

        Dictionary<int, ProviderSeriesMatch>? matchesByRowId;
        if (hydrateMatches)
        {
            matchesByRowId = await ResolveMatchStateAsync(
                rows.Select(row => new CandidateRow(row.Id, row.LibraryId, row.KavitaSeriesId)).ToList(),
                providerByLibraryId,
                hydrate: true,
                cancellationToken);
        }
        else
        {
            matchesByRowId = null;
        }

        List<InventoryBrowseItem> items = [];
        foreach (var row in rows)
        {
            providerByLibraryId.TryGetValue(row.LibraryId, out var provider);
            ProviderSeriesMatch? match = null;
            // With no match lookup, matchesByRowId is null, so match stays null and hasMatch
            // becomes false.
            matchesByRowId?.TryGetValue(row.Id, out match);

            var hasMatch = match?.HasMatch ?? false;
            // Rows are dropped by match state before counting, so totalCount and the page count
            // reflect the match filters.
            if (!IncludesMatchState(query, hasMatch))
            {
                continue;
            }

            items.Add(BuildBrowseItem(row, libraryNameById, provider, match));
        }

        // Worked example: 45 items with PageSize 20 give 3 pages. Page 5 is clamped to 3, which
        // skips 40 items and takes the last 5. A PageSize of 0 is treated as 1, and an empty
        // result still reports one page.
        var totalCount = items.Count;
        var pageSize = Math.Max(query.PageSize, 1);
        var totalPages = Math.Max((int)Math.Ceiling(totalCount / (double)pageSize), 1);
        var page = Math.Clamp(query.Page, 1, totalPages);
        // Sorting by library name and then display name happens before Skip and Take, so each page
        // is a slice of the same order.
        var pagedItems = items
            .OrderBy(item => item.LibraryName)
            .ThenBy(item => item.DisplayName)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToList();

        return new InventoryBrowsePage(pagedItems, totalCount, page, pageSize, totalPages);
    }

    /// <summary>
    /// Finds the metadata provider for an inventory row through its library's type. It throws when
    /// the row does not exist or when that type has no provider.
    /// </summary>
    private async Task<(IMetadataMatchProvider Provider, int LibraryId)> ResolveRowProviderAsync(
        int inventorySeriesId,
        CancellationToken cancellationToken)
    {
        var series = await _appContext.LibraryInventorySeries
            .Where(candidate => candidate.Id == inventorySeriesId)
            .Select(candidate => new
            {
                candidate.LibraryId,
                candidate.Library.LibraryType
            })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new InvalidOperationException($"Inventory series {inventorySeriesId} is not tracked.");

        var provider = _providerRegistry.ForLibraryType(series.LibraryType)
            ?? throw new InvalidOperationException("This library does not have a metadata provider.");

        return (provider, series.LibraryId);
    }

    public async Task ApplyManualMangaBakaOverrideAsync(
        int inventorySeriesId,
        int manualMangaBakaSeriesId,
        int userId,
        CancellationToken cancellationToken = default)
    {
        var series = await GetScanManagedSeriesAsync(inventorySeriesId, cancellationToken);

        // Rows with no Kavita series id, or with an id of zero or less, are refused before any
        // lookup is made.
        if (!series.KavitaSeriesId.HasValue || series.KavitaSeriesId <= 0)
        {
            throw new InvalidOperationException("Only Kavita series can be matched to MangaBaka.");
        }

        // Only the Kavita fields that the assessor and the map need are projected, and they are
        // read without tracking.
        var kavitaSeries = await _kavitaContext.Series
            .AsNoTracking()
            .Where(item => item.Id == series.KavitaSeriesId.Value)
            .Select(item => new
            {
                item.Id,
                item.LibraryId,
                item.Name,
                item.LocalizedName,
                item.NormalizedName,
                item.Format,
                item.FolderPath,
                item.OriginalName
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (kavitaSeries == null)
        {
            throw new InvalidOperationException("The selected Kavita series could not be found.");
        }

        var mangaBakaSeries = await _mangaBakaMetadataService.GetSeriesByIdAsync(manualMangaBakaSeriesId, cancellationToken);
        if (mangaBakaSeries == null)
        {
            throw new InvalidOperationException("The selected MangaBaka series could not be found.");
        }

        // The assessment decides the path. Low confidence skips ApplyMangaBakaMatchAsync, but the
        // choice is still recorded in the map below.
        var assessment = MangaBakaMatchAssessor.AssessManualMatch(kavitaSeries, mangaBakaSeries);
        var now = DateTime.UtcNow;

        string? warningMessage = null;
        if (assessment.Level == MangaBakaMatchConfidence.Low)
        {
            warningMessage = $"This MangaBaka manual choice looks dissimilar: {mangaBakaSeries.Title}.";
        }
        else
        {
            await ApplyMangaBakaMatchAsync(series, mangaBakaSeries, AdminOverrideMatchMethod, cancellationToken);
        }

        // There is one map row per inventory series. It is created when absent; otherwise it is
        // reactivated and its manual fields are cleared.
        var metadataMap = await _appContext.LibraryInventoryMetadataIdMaps
            .FirstOrDefaultAsync(item => item.LibraryInventorySeriesId == series.Id, cancellationToken);

        if (metadataMap == null)
        {
            metadataMap = new LibraryInventoryMetadataIdMap
            {
                LibraryInventorySeriesId = series.Id,
                CreatedAtUtc = now
            };
            _appContext.LibraryInventoryMetadataIdMaps.Add(metadataMap);
        }
        else
        {
            metadataMap.IsActive = true;
            metadataMap.ManualMangaBakaSeriesId = null;
            metadataMap.ManualMangaBakaTitle = null;
            metadataMap.ManualMangaBakaStatus = null;
            metadataMap.ManualMatchApprovalStatus = null;
        }

        // Titles are stored normalized, each with its own fallback order. The main title tries
        // Name, then OriginalName, then NormalizedName, while the normalized title tries
        // NormalizedName first.
        metadataMap.LibraryId = kavitaSeries.LibraryId;
        metadataMap.KavitaSeriesId = kavitaSeries.Id;
        metadataMap.KavitaSeriesTitle = MangaBakaMatchScorer.Normalize(kavitaSeries.Name ?? kavitaSeries.OriginalName ?? kavitaSeries.NormalizedName);
        metadataMap.KavitaSeriesLocalizedTitle = MangaBakaMatchScorer.Normalize(kavitaSeries.LocalizedName);
        metadataMap.KavitaSeriesNormalizedTitle = MangaBakaMatchScorer.Normalize(kavitaSeries.NormalizedName ?? kavitaSeries.Name ?? kavitaSeries.OriginalName);
        metadataMap.KavitaSeriesOriginalTitle = MangaBakaMatchScorer.Normalize(kavitaSeries.OriginalName);
        metadataMap.KavitaSeriesFormat = kavitaSeries.Format;
        metadataMap.KavitaSeriesFolderPath = kavitaSeries.FolderPath;
        metadataMap.MatchConfidence = assessment.Level;
        // Even an admin's choice is left at Pending approval, marked as a ManualOverride outcome
        // with a UserLinked relation.
        metadataMap.MatchApprovalStatus = MangaBakaMatchApprovalStatuses.Pending;
        metadataMap.MatchOutcome = MangaBakaMatchOutcomes.ManualOverride;
        metadataMap.AutomatedReviewStatus = "manual_override";
        metadataMap.AdminNote = assessment.Level == MangaBakaMatchConfidence.Low
            ? $"Admin selected MangaBaka {mangaBakaSeries.Title} despite a dissimilar comparison."
            : $"Admin selected MangaBaka {mangaBakaSeries.Title}.";
        metadataMap.Notes = assessment.ToStorageText();
        metadataMap.ReviewNotes = assessment.ToReviewText();
        metadataMap.LastReviewedAtUtc = now;
        metadataMap.RelationType = MangaBakaInventoryRelationType.UserLinked;
        metadataMap.UpdatedAtUtc = now;
        metadataMap.UpdatedByUserId = userId;

        // The map is saved before the warning is thrown. A Low-confidence choice is therefore
        // stored with its note, and the caller still gets an InvalidOperationException.
        await _appContext.SaveChangesAsync(cancellationToken);

        if (!string.IsNullOrWhiteSpace(warningMessage))
        {
            throw new InvalidOperationException(warningMessage);
        }
    }

    /// <summary>
    /// Forces a no-match for the series. When no map exists, one is created from the inventory
    /// row's library and Kavita ids.
    /// </summary>
    public async Task ClearManualMangaBakaOverrideAsync(
        int inventorySeriesId,
        int userId,
        CancellationToken cancellationToken = default)
    {
        var series = await GetScanManagedSeriesAsync(inventorySeriesId, cancellationToken);
        var metadataMap = await _appContext.LibraryInventoryMetadataIdMaps
            .FirstOrDefaultAsync(item => item.LibraryInventorySeriesId == series.Id, cancellationToken);

        if (metadataMap == null)
        {
            metadataMap = new LibraryInventoryMetadataIdMap
            {
                LibraryInventorySeriesId = series.Id,
                LibraryId = series.LibraryId,
                KavitaSeriesId = series.KavitaSeriesId,
                CreatedAtUtc = DateTime.UtcNow
            };

            _appContext.LibraryInventoryMetadataIdMaps.Add(metadataMap);
        }

        var now = DateTime.UtcNow;
        metadataMap.IsActive = true;

        metadataMap.ManualMangaBakaSeriesId = null;
        metadataMap.ManualMangaBakaTitle = null;
        metadataMap.ManualMangaBakaStatus = null;
        metadataMap.ManualMatchApprovalStatus = null;
        metadataMap.MatchConfidence = null;
        metadataMap.MatchApprovalStatus = MangaBakaMatchApprovalStatuses.ForceNoMatch;
        metadataMap.MatchOutcome = MangaBakaMatchOutcomes.ManualForcedNoMatch;
        metadataMap.AutomatedReviewStatus = "manual_forced_no_match";
        metadataMap.AdminNote = "Admin explicitly cleared any MangaBaka match for this series.";
        // Notes is built after AdminNote is set so that it includes that text, and ReviewNotes
        // copies it.
        metadataMap.Notes = $"MangaBaka approval: {MangaBakaMatchApprovalStatuses.ForceNoMatch}. {metadataMap.AdminNote}";
        metadataMap.ReviewNotes = metadataMap.Notes;
        metadataMap.LastReviewedAtUtc = now;
        metadataMap.RelationType = MangaBakaInventoryRelationType.NoMatch;
        // ManualTitleMap is cleared only here; the apply and reset methods leave it unchanged.
        metadataMap.ManualTitleMap = null;
        metadataMap.UpdatedAtUtc = now;
        metadataMap.UpdatedByUserId = userId;

        await _appContext.SaveChangesAsync(cancellationToken);
    }

    public async Task ResetManualMangaBakaOverrideAsync(
        int inventorySeriesId,
        CancellationToken cancellationToken = default)
    {
        // Reset looks the map up by inventory series id directly and does not load the inventory
        // row. When there is no map, there is nothing to reset.
        var metadataMap = await _appContext.LibraryInventoryMetadataIdMaps
            .FirstOrDefaultAsync(item => item.LibraryInventorySeriesId == inventorySeriesId, cancellationToken);

        if (metadataMap == null)
        {
            return;
        }

        // This is read before RelationType is nulled below. A map that Clear marked NoMatch is
        // deactivated, while a UserLinked map stays active with blank review fields.
        var wasClearedManualMatch = metadataMap.RelationType == MangaBakaInventoryRelationType.NoMatch;

        metadataMap.ManualMangaBakaSeriesId = null;
        metadataMap.ManualMangaBakaTitle = null;
        metadataMap.ManualMangaBakaStatus = null;
        metadataMap.MatchConfidence = MangaBakaMatchConfidence.None;
        metadataMap.ManualMatchApprovalStatus = null;
        metadataMap.MatchApprovalStatus = MangaBakaMatchApprovalStatuses.Pending;
        metadataMap.MatchOutcome = null;
        metadataMap.AutomatedReviewStatus = null;
        metadataMap.AdminNote = null;
        metadataMap.Notes = null;
        metadataMap.ReviewNotes = null;
        metadataMap.LastReviewedAtUtc = null;
        metadataMap.RelationType = null;
        if (wasClearedManualMatch)
        {
            metadataMap.IsActive = false;
        }

        await _appContext.SaveChangesAsync(cancellationToken);
    }
}
