/*
 * Builds the ingest decision queue and the per-folder item lists behind it. GetDecisionQueueAsync
 * takes the folder worklist and keeps only the folders that need attention. It loads their items
 * in one query through LoadNeedsYouFolderItemsAsync and passes them to IngestDecisionQueueBuilder,
 * then pairs each resulting decision with its browse items. GetFolderItemsAsync returns a single
 * top folder of one mapping and can preview a different naming mode. Both paths use MapBrowseRows
 * to turn projected rows into IngestBrowseItem records, and the remaining helpers build group
 * keys, normalize the group-by value and read a jitter threshold setting.
 */
using System.Data;
using Microsoft.AspNetCore.Http;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    public async Task<IngestDecisionQueuePage> GetDecisionQueueAsync(
        int? libraryId,
        CancellationToken cancellationToken = default)
    {
        // Asks for every pending, blocked and failed folder in a single page: a page size of
        // int.MaxValue returns all groups, and grouping by folder gives each group a TopFolder for
        // the lookups below.
        var worklistQuery = new IngestFolderWorklistQuery(
            SearchTerm: null,
            LibraryId: libraryId,
            IncludeMatched: false,
            IncludePending: true,
            IncludeBlocked: true,
            IncludeFailed: true,
            IncludeImported: false,
            GroupBy: "folder",
            PageNumber: 1,
            PageSize: int.MaxValue);

        var worklist = await GetFolderWorklistAsync(worklistQuery, cancellationToken);
        // Folders with a NeedsYouCount of zero are dropped here, so they never produce decisions.
        var needsYouFolders = worklist.Groups.Where(g => g.NeedsYouCount > 0).ToList();

        // The same library map and naming resolver are passed to the item loader, so every queued
        // item is named with one context.
        var (libraries, _, namingModeFor) = await BuildBrowseNamingContextAsync(cancellationToken);

        var folderItemsByKey = await LoadNeedsYouFolderItemsAsync(
            needsYouFolders.Select(folder => (folder.MappingId, folder.TopFolder)).ToList(),
            worklistQuery,
            libraries,
            namingModeFor,
            cancellationToken);

        var foldersByKey = new Dictionary<(int, string), IReadOnlyList<IngestBrowseItem>>();
        var sourceItems = new List<IngestDecisionQueueBuilder.DecisionSourceItem>();

        foreach (var folder in needsYouFolders)
        {
            // A worklist folder with no loaded rows contributes an empty list instead of a
            // missing-key error.
            var folderItems = folderItemsByKey.GetValueOrDefault((folder.MappingId, folder.TopFolder), Array.Empty<IngestBrowseItem>());
            // Keeps only the four statuses that need a decision, and drops any other status the
            // loader returned.
            var folderNeedsYou = folderItems
                .Where(item => item.Status is "pending-match" or "pending-review" or "blocked" or "failed")
                .ToList();

            // The filtered items are kept by (mapping, folder) so each decision below can be
            // resolved back to full IngestBrowseItem records.
            foldersByKey[(folder.MappingId, folder.TopFolder)] = folderNeedsYou;

            // TopFolder comes from the worklist group; the loader only files rows under the folder
            // segment that matches this key, so the two agree.
            sourceItems.AddRange(folderNeedsYou.Select(item => new IngestDecisionQueueBuilder.DecisionSourceItem(
                ItemId: item.ItemId,
                MappingId: item.MappingId,
                LibraryId: item.LibraryId,
                LibraryName: item.LibraryName,
                TopFolder: folder.TopFolder,
                FileName: item.FileName,
                ParsedTitle: item.ParsedTitle,
                NormalizedParsedTitle: item.NormalizedParsedTitle,
                Status: item.Status,
                MatchMethod: item.MatchMethod,
                ProposedSeriesName: item.ProposedSeriesName,
                RequiresNewSeriesFolder: item.RequiresNewSeriesFolder,
                ParsedKind: item.ParsedKind,
                FailureMessage: item.Message)));
        }

        // The builder groups the source items into decisions, each carrying MappingId, TopFolder,
        // ItemIds and DecisionKey, which the loop below uses.
        var decisions = IngestDecisionQueueBuilder.Build(sourceItems);
        var itemsByDecisionKey = new Dictionary<string, IReadOnlyList<IngestBrowseItem>>();

        foreach (var decision in decisions)
        {
            // A hash set keeps each ItemId membership check constant-time. Because keys are exact
            // (mapping, folder) pairs, at most one folder entry matches, and items keep that
            // folder's order rather than the order of ItemIds.
            var itemIdSet = decision.ItemIds.ToHashSet();
            var decisionItems = foldersByKey
                .Where(kvp => kvp.Key.Item1 == decision.MappingId && kvp.Key.Item2 == decision.TopFolder)
                .SelectMany(kvp => kvp.Value)
                .Where(item => itemIdSet.Contains(item.ItemId))
                .ToList();

            // If two decisions share a DecisionKey, the later one replaces the earlier entry.
            itemsByDecisionKey[decision.DecisionKey] = decisionItems;
        }

        return new IngestDecisionQueuePage(decisions, itemsByDecisionKey);
    }

    /// <summary>
    /// The s:, d:, f: and l: prefixes keep keys of different kinds apart even when their text is
    /// the same. Only folder keys carry a non-empty top folder. Any groupBy other than series or
    /// destination takes the folder path.
    /// </summary>
    private static LibraryIngestService.FolderGroupKey BuildGroupKey(LibraryIngestService.FolderRollupRow row, string groupBy)
    {
        if (groupBy == "series")
        {
            var seriesKey = !string.IsNullOrWhiteSpace(row.ResolvedSeriesName) ? row.ResolvedSeriesName! : "(unmatched)";
            return new LibraryIngestService.FolderGroupKey(row.MappingId, "s:" + seriesKey, seriesKey, "series", string.Empty);
        }

        if (groupBy == "destination")
        {
            var destKey = !string.IsNullOrWhiteSpace(row.DestinationRelativePath) ? row.DestinationRelativePath! : "(unresolved)";
            return new LibraryIngestService.FolderGroupKey(row.MappingId, "d:" + destKey, destKey, "destination", string.Empty);
        }

        var topFolder = GetTopFolderSegment(row.RelativePath);
        if (!string.IsNullOrEmpty(topFolder))
        {
            return new LibraryIngestService.FolderGroupKey(row.MappingId, "f:" + topFolder, topFolder, "folder", topFolder);
        }

        // Rows with no top folder are grouped by resolved series name, or under "(loose files)"
        // when it is blank; for example, a blank name gives "l:(loose files)".
        var looseKey = !string.IsNullOrWhiteSpace(row.ResolvedSeriesName) ? row.ResolvedSeriesName! : "(loose files)";
        return new LibraryIngestService.FolderGroupKey(row.MappingId, "l:" + looseKey, looseKey, "loose", string.Empty);
    }

    /// <summary>
    /// Rows are scoped by mapping id alone: null is passed as the library filter, so
    /// query.LibraryId has no effect here.
    /// </summary>
    public async Task<(IReadOnlyList<IngestBrowseItem> Items, string NamingMode)> GetFolderItemsAsync(
        int mappingId,
        string topFolderPath,
        IngestFolderWorklistQuery query,
        CancellationToken cancellationToken = default,
        string? namingModeOverride = null)
    {
        var (libraries, _, namingModeFor) = await BuildBrowseNamingContextAsync(cancellationToken);
        // A valid override replaces the resolver for every mapping, so both the previewed names
        // and the returned mode use it. A null or invalid override keeps each mapping's configured
        // mode.
        if (LibraryIngestNamingMode.IsValid(namingModeOverride))
        {
            var previewMode = namingModeOverride!;
            namingModeFor = _ => previewMode;
        }

        var queryable = ApplyBrowseFilters(
                _appContext.LibraryIngestItems.AsNoTracking()
                    .Where(item => item.LibraryIngestFolderMappingId == mappingId),
                null,
                string.IsNullOrWhiteSpace(query.SearchTerm) ? null : query.SearchTerm.Trim(),
                false);

        queryable = ApplyStatusFilters(
            queryable,
            query.IncludeMatched,
            query.IncludePending,
            query.IncludeBlocked,
            query.IncludeFailed,
            query.IncludeImported);

        // The whole mapping is loaded and then narrowed by top folder in memory, because
        // GetTopFolderSegment runs on the materialized rows. The RelativePath/FileName order
        // carries through the filter.
        var rows = await queryable
            .OrderBy(item => item.RelativePath)
            .ThenBy(item => item.FileName)
            .Select(BrowseRowSelector)
            .ToListAsync(cancellationToken);

        // The ordinal comparison makes the folder match exact and case-sensitive.
        var folderRows = rows
            .Where(row => string.Equals(GetTopFolderSegment(row.RelativePath), topFolderPath, StringComparison.Ordinal))
            .ToList();

        return (MapBrowseRows(folderRows, libraries, namingModeFor), namingModeFor(mappingId));
    }

    /// <summary>
    /// Returns entries only for requested (mapping, folder) keys that actually have matching rows,
    /// so callers must handle keys that are absent.
    /// </summary>
    private async Task<Dictionary<(int MappingId, string TopFolder), IReadOnlyList<IngestBrowseItem>>> LoadNeedsYouFolderItemsAsync(
        IReadOnlyCollection<(int MappingId, string TopFolder)> folderKeys,
        IngestFolderWorklistQuery query,
        Dictionary<int, IngestLibraryOption> libraries,
        Func<int, string> namingModeFor,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<(int, string), IReadOnlyList<IngestBrowseItem>>();
        // With no keys, returns an empty dictionary without querying.
        if (folderKeys.Count == 0)
        {
            return result;
        }

        // One query covers all distinct mappings, using the caller's library, search and status
        // filters. Rows from folders that were not requested are discarded afterwards.
        var mappingIds = folderKeys.Select(k => k.MappingId).Distinct().ToList();

        var queryable = ApplyStatusFilters(
            ApplyBrowseFilters(
                _appContext.LibraryIngestItems.AsNoTracking()
                    .Where(item => mappingIds.Contains(item.LibraryIngestFolderMappingId)),
                query.LibraryId,
                string.IsNullOrWhiteSpace(query.SearchTerm) ? null : query.SearchTerm.Trim(),
                false),
            query.IncludeMatched,
            query.IncludePending,
            query.IncludeBlocked,
            query.IncludeFailed,
            query.IncludeImported);

        var rows = await queryable
            .OrderBy(item => item.RelativePath)
            .ThenBy(item => item.FileName)
            .Select(BrowseRowSelector)
            .ToListAsync(cancellationToken);

        var targetKeySet = folderKeys.ToHashSet();

        // Grouping by mapping pairs each row's folder with its own mapping, so a folder name that
        // appears in two mappings is kept only where it was requested.
        foreach (var mappingGroup in rows.GroupBy(row => row.LibraryIngestFolderMappingId))
        {
            var mappingRows = mappingGroup.ToList();
            var byFolder = new Dictionary<string, List<IngestBrowseRowData>>();
            foreach (var row in mappingRows)
            {
                var folder = GetTopFolderSegment(row.RelativePath);
                // Rows with an empty top folder, meaning loose files, never enter the result.
                if (string.IsNullOrEmpty(folder) || !targetKeySet.Contains((mappingGroup.Key, folder)))
                {
                    continue;
                }

                if (!byFolder.TryGetValue(folder, out var list))
                {
                    list = [];
                    byFolder[folder] = list;
                }

                list.Add(row);
            }

            // Each folder's rows are mapped in query order, by RelativePath and then FileName.
            foreach (var (folder, folderRows) in byFolder)
            {
                result[(mappingGroup.Key, folder)] = MapBrowseRows(folderRows, libraries, namingModeFor);
            }
        }

        return result;
    }

    private List<IngestBrowseItem> MapBrowseRows(
        IReadOnlyList<IngestBrowseRowData> rows,
        IReadOnlyDictionary<int, IngestLibraryOption> libraries,
        Func<int, string> namingModeFor)
    {
        return rows.Select(row =>
        {
            var namingMode = namingModeFor(row.LibraryIngestFolderMappingId);
            // The series segment prefers the matched Kavita name, then the proposed name, then the
            // parsed title; for example, a null match with proposed "X" gives "X".
            var effectiveSeriesSegment = row.MatchedKavitaSeriesName
                ?? row.ProposedSeriesName
                ?? row.ParsedTitle;

            // Only container archives get an embedded preview and a naming pattern. Other rows get
            // an empty preview and a null pattern.
            var embeddedPreview = row.IsContainerArchive
                ? BuildContainerEmbeddedPreview(
                    row.EmbeddedEntryNamesJson,
                    row.EmbeddedParseOverridesJson,
                    effectiveSeriesSegment,
                    namingMode)
                : Array.Empty<ContainerEmbeddedFile>();
            var containerNamingPattern = row.IsContainerArchive
                ? LibraryIngestFileNaming.BuildContainerNamingPattern(
                    effectiveSeriesSegment,
                    namingMode,
                    embeddedPreview.Count > 0 ? embeddedPreview[0].RawName : null)
                : null;

            // Containers never get a proposed file name. For other rows the stored name is used
            // unless it is blank, in which case it is built with the mapping's naming mode.
            var proposedFileName = row.IsContainerArchive
                ? null
                : string.IsNullOrWhiteSpace(row.ProposedFileName)
                    ? BuildProposedFileName(row, namingMode)
                    : row.ProposedFileName;

            return new IngestBrowseItem(
                row.ItemId,
                row.LibraryIngestFolderMappingId,
                row.LibraryId,
                libraries.GetValueOrDefault(row.LibraryId)?.LibraryName ?? $"Library {row.LibraryId}",
                row.SourcePath,
                row.FileName,
                row.RelativePath,
                row.FullPath,
                row.ParsedTitle,
                row.NormalizedParsedTitle,
                row.ParsedVolume,
                row.ParsedChapter,
                row.ParsedChapterEnd,
                row.ParsedDecimal,
                row.ParsedPart,
                row.ParsedVersion,
                row.ParsedKind,
                row.ParsedChapterTitle,
                row.ParsedVolumeTitle,
                row.ParsedYear,
                row.ParsedGroup,
                row.ParsedFlags,
                row.IsOneShot,
                row.Status,
                row.MatchedKavitaSeriesId,
                row.MatchedKavitaSeriesName,
                row.HasMangaBakaMatch,
                row.MangaBakaSeriesId,
                row.MangaBakaTitle,
                row.MangaBakaStatus,
                row.MatchMethod,
                row.MatchConfidence,
                row.RequiresNewSeriesFolder,
                row.ProposedSeriesName,
                proposedFileName,
                row.DestinationRelativePath,
                row.DestinationFullPath,
                row.MatchedAtUtc,
                row.ImportedAtUtc,
                row.LastSeenAtUtc,
                row.LastScannedAtUtc,
                row.FailureMessage,
                row.IsContainerArchive,
                row.EmbeddedFileCount,
                containerNamingPattern,
                embeddedPreview);
        }).ToList();
    }

    /// <summary>
    /// Trims and lower-cases the input. Anything unrecognized, including null, becomes "folder";
    /// for example, " Series " gives "series".
    /// </summary>
    private static string NormalizeGroupBy(string? groupBy) =>
        groupBy?.Trim().ToLowerInvariant() switch
        {
            "series" => "series",
            "destination" => "destination",
            _ => "folder"
        };

    /// <summary>
    /// A missing, non-numeric, zero or negative setting gives 3; for example, "0" gives 3 and "5"
    /// gives 5.
    /// </summary>
    private async Task<int> GetFolderJitterThresholdAsync(CancellationToken cancellationToken)
    {
        var rawValue = await _appContext.ApplicationSettings.AsNoTracking()
            .Where(setting => setting.Key == "library_ingest_folder_jitter_threshold")
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);

        return int.TryParse(rawValue, out var threshold) && threshold > 0 ? threshold : 3;
    }
}
