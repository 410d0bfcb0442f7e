/*
 * Turns stored ingest items into the folder views of the ingest browser: a per-folder page of file
 * groups and a paged worklist of folders that need attention. LoadLibrariesAsync turns library
 * status rows into options keyed by library id. BuildFolderBrowsePagesAsync uses such a dictionary
 * to filter and sort a folder's files in the database, then group them in memory by mapping, top
 * folder and relative directory. LoadFolderWorklistAsync rolls the file rows up into folder groups
 * for its totals and its page. Both folder paths derive a top folder from the mapping's source
 * path and the first segment of each relative path.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Cronos;
using HtmlSanitizerLib = Ganss.Xss.HtmlSanitizer;
using KavitaDiscordWeb.Configuration;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Filters;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Models.ViewModels;
using KavitaDiscordWeb.Options;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SharpCompress.Readers;
using SkiaSharp;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    /// <summary>
    /// Returns one option per requested library that has a status row. Ids without a status row are
    /// simply absent from the result, so callers must look them up with GetValueOrDefault or
    /// TryGetValue.
    /// </summary>
    private async Task<Dictionary<int, IngestLibraryOption>> LoadLibrariesAsync(IEnumerable<int> libraryIds, CancellationToken cancellationToken)
    {
        // Ids of zero or below are dropped and duplicates collapsed, so the database filter below
        // only sees distinct positive ids.
        var ids = libraryIds
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        // With no usable id the database is not queried at all.
        if (ids.Count == 0)
            return new Dictionary<int, IngestLibraryOption>();

        var statuses = await _appContext.KavitaLibraryStatuses
            .AsNoTracking()
            .Where(status => ids.Contains(status.KavitaLibraryId))
            .ToListAsync(cancellationToken);

        // A blank or whitespace library name falls back to a generated label, e.g. id 7 becomes
        // "Library 7"; other names are trimmed, and the naming mode is normalized before use.
        return statuses.ToDictionary(
            status => status.KavitaLibraryId,
            status => new IngestLibraryOption(
                status.KavitaLibraryId,
                string.IsNullOrWhiteSpace(status.KavitaLibraryName)
                    ? "Library " + status.KavitaLibraryId
                    : status.KavitaLibraryName.Trim(),
                KavitaLibraryNaming.Normalize(status.NamingMode)));
    }

    /// <summary>
    /// The result is keyed by (mapping id, top folder path), with at most query.PageSize items per
    /// key. Folder groups whose library has no entry in the libraries dictionary are left out
    /// entirely.
    /// </summary>
    private async Task<Dictionary<(int LibraryIngestFolderMappingId, string TopFolderPath), IReadOnlyList<IngestBrowseItem>>> BuildFolderBrowsePagesAsync(
        IReadOnlyCollection<(int LibraryIngestFolderMappingId, string TopFolderPath)> folderKeys,
        IngestFolderWorklistQuery query,
        Dictionary<int, IngestLibraryOption> libraries,
        Func<int, string> namingModeFor,
        CancellationToken cancellationToken)
    {
        // These sets restrict the database query to the requested mappings and top folders; a file
        // matches only if both its mapping and its derived top folder are among the keys.
        var mappingIds = folderKeys.Select(row => row.LibraryIngestFolderMappingId).ToHashSet();
        var folderPaths = folderKeys.Select(row => row.TopFolderPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Both filter values are trimmed and lowercased here, and the stored values are lowercased
        // in the query, so "Ready " matches a stored "READY".
        var normalizedReview = string.IsNullOrWhiteSpace(query.ReviewFilter)
            ? null
            : query.ReviewFilter.Trim().ToLowerInvariant();
        var normalizedConfidence = string.IsNullOrWhiteSpace(query.ConfidenceFilter)
            ? null
            : query.ConfidenceFilter.Trim().ToLowerInvariant();

        // The top folder is the mapping's source path plus the first segment of the relative path.
        // For example, source "/in" with "Saga/v1.cbz" gives "/in/Saga", while a file with no
        // slash, "v1.cbz", gives "/in/.". Directory rows and rows missing either path are excluded
        // before this is computed.
        var itemsQuery = _appContext.LibraryIngestItems
            .AsNoTracking()
            .Include(item => item.LibraryIngestFolderMapping)
            .Where(item => mappingIds.Contains(item.LibraryIngestFolderMappingId))
            .Where(item => item.IsDirectory == false)
            .Where(item => item.LibraryIngestFolderMapping!.SourcePath != null &&
                           item.RelativePath != null)
            .Select(item => new
            {
                Item = item,
                TopFolderPath = item.LibraryIngestFolderMapping!.SourcePath + "/" +
                                (item.RelativePath!.IndexOf('/') >= 0
                                    ? item.RelativePath.Substring(0, item.RelativePath.IndexOf('/'))
                                    : "."),
                LibraryId = item.LibraryIngestFolderMapping.LibraryId
            })
            .Where(x => folderPaths.Contains(x.TopFolderPath))
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(normalizedReview))
            itemsQuery = itemsQuery.Where(x => x.Item.Status != null && x.Item.Status.ToLower() == normalizedReview);

        if (!string.IsNullOrWhiteSpace(normalizedConfidence))
            itemsQuery = itemsQuery.Where(x => x.Item.UiConfidenceBand != null &&
                                               x.Item.UiConfidenceBand.ToLower() == normalizedConfidence);

        // The search term matches the relative path, the parsed title or the proposed series name;
        // any one of the three is enough.
        if (!string.IsNullOrWhiteSpace(query.SearchTerm))
        {
            var search = query.SearchTerm.Trim();
            itemsQuery = itemsQuery.Where(x =>
                (x.Item.RelativePath != null && x.Item.RelativePath.Contains(search)) ||
                (x.Item.ParsedTitle != null && x.Item.ParsedTitle.Contains(search)) ||
                (x.Item.ProposedSeriesName != null && x.Item.ProposedSeriesName.Contains(search)));
        }

        // Unrecognized sort values fall through to the newest-first default. The series sort uses
        // the first non-null of proposed series name, parsed title and relative path.
        var normalizedSort = NormalizeSort(query.SortBy);
        var sorted = normalizedSort switch
        {
            "name_asc" => itemsQuery.OrderBy(x => x.Item.RelativePath),
            "name_desc" => itemsQuery.OrderByDescending(x => x.Item.RelativePath),
            "series_asc" => itemsQuery.OrderBy(x => x.Item.ProposedSeriesName ?? x.Item.ParsedTitle ?? x.Item.RelativePath),
            "series_desc" => itemsQuery.OrderByDescending(x => x.Item.ProposedSeriesName ?? x.Item.ParsedTitle ?? x.Item.RelativePath),
            "confidence_desc" => itemsQuery.OrderByDescending(x => x.Item.UiConfidenceScore),
            "confidence_asc" => itemsQuery.OrderBy(x => x.Item.UiConfidenceScore),
            "destination_asc" => itemsQuery.OrderBy(x => x.Item.DestinationRelativePath),
            "destination_desc" => itemsQuery.OrderByDescending(x => x.Item.DestinationRelativePath),
            "created_desc" => itemsQuery.OrderByDescending(x => x.Item.CreatedAt),
            "created_asc" => itemsQuery.OrderBy(x => x.Item.CreatedAt),
            _ => itemsQuery.OrderByDescending(x => x.Item.CreatedAt)
        };

        // The sort runs in the database, and grouping below happens in memory, so the items inside
        // each group keep this sorted order.
        var rows = await sorted
            .Select(x => new IngestBrowseRowData(
                x.Item.LibraryIngestFolderMappingId,
                x.TopFolderPath,
                x.Item.Id,
                x.Item.RelativePath,
                x.Item.Status,
                x.Item.Error,
                x.Item.ProposedSeriesName,
                x.Item.ParsedTitle,
                x.Item.DestinationRelativePath,
                x.Item.MatchedKavitaSeriesName,
                x.Item.MatchedKavitaSeriesId,
                x.Item.RequiresNewSeriesFolder,
                x.Item.UiConfidenceBand,
                x.Item.UiConfidenceScore,
                x.Item.UiReviewStatus,
                x.Item.NormalizedParsedTitle,
                x.Item.LibraryIngestFolderMapping!.LibraryId,
                x.Item.RelativeDirectory ?? ""))
            .ToListAsync(cancellationToken);

        // Groups are ordered by relative directory, ignoring case. Ties are broken by the relative
        // path of each group's first row, which is the first row in the chosen sort order.
        var grouped = rows
            .GroupBy(row => new IngestBrowseRowKey(row.LibraryIngestFolderMappingId, row.TopFolderPath, row.RelativeDirectory))
            .OrderBy(group => group.Key.RelativeDirectory, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.First().RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => new IngestBrowseGroupData(
                group.Key.LibraryIngestFolderMappingId,
                group.Key.TopFolderPath,
                group.Key.RelativeDirectory,
                group.Select(row => new IngestItemPreview(
                        row.ItemId,
                        row.RelativePath,
                        row.Status,
                        row.Error,
                        row.ProposedSeriesName,
                        row.ParsedTitle,
                        row.DestinationRelativePath,
                        row.MatchedKavitaSeriesName,
                        row.MatchedKavitaSeriesId,
                        row.RequiresNewSeriesFolder,
                        row.UiConfidenceBand,
                        row.UiConfidenceScore,
                        row.UiReviewStatus))
                    .ToList())
            )
            .ToList();

        var convertedItems = new List<IngestBrowseItem>();
        // The library id for each mapping is taken from its first row; every row of a mapping
        // reads it through the same mapping record.
        var libraryIdByMapping = rows
            .GroupBy(row => row.LibraryIngestFolderMappingId)
            .ToDictionary(mappingRows => mappingRows.Key, mappingRows => mappingRows.First().LibraryId);
        foreach (var group in grouped)
        {
            // A mapping missing from the lookup yields library id 0, which LoadLibrariesAsync
            // never puts in its result, so such a group is skipped.
            var libraryId = libraryIdByMapping.GetValueOrDefault(group.LibraryIngestFolderMappingId);
            var option = libraries.GetValueOrDefault(libraryId);
            if (option == null) continue;

            var namingMode = namingModeFor(libraryId);
            // Display titles are computed per group with the library's naming mode and are keyed
            // by item id; they are used for the preview text below and are also passed into the
            // browse item.
            var displayTitles = BuildEffectiveDisplayTitles(group.LibraryIngestFolderMappingId, group.Items, namingMode);
            var groupDisplayName = BuildDirectoryGroupDisplayName(group.RelativeDirectory);

            // Only files needing a new series folder in one of three statuses count here; a file
            // needing one but already in any other status is not counted.
            var requiresNewCount = group.Items.Count(item => item.RequiresNewSeriesFolder == true &&
                                                             (item.Status == "ready" ||
                                                              item.Status == "invalid_destination" ||
                                                              item.Status == "needs_metadata"));
            // A ready file with no confidence band is treated as "review", so it counts as
            // borderline; only a ready file in the "high" band is excluded.
            var borderlineCount = group.Items.Count(item =>
            {
                if (item.Status != "ready") return false;
                var band = (item.UiConfidenceBand ?? "review").ToLowerInvariant();
                return band != "high";
            });
            // Shows at most the first two ready files in sort order, joined by " · ". A file
            // without a display title falls back to its relative path.
            var previewSample = string.Join(" · ", group.Items
                .Where(item => item.Status == "ready")
                .Take(2)
                .Select(item => displayTitles.GetValueOrDefault(item.ItemId) ?? item.RelativePath));

            // The id joins mapping, top folder and relative directory, e.g.
            // "folder:3:/in/Saga:Saga/Vol1". The boolean argument is true only when the top folder
            // is non-blank and equals the relative directory, ignoring case.
            convertedItems.Add(new IngestBrowseItem(
                "folder:" + group.LibraryIngestFolderMappingId.ToString() + ":" + group.TopFolderPath + ":" + group.RelativeDirectory,
                group.LibraryIngestFolderMappingId,
                group.RelativeDirectory,
                group.TopFolderPath,
                group.RelativeDirectory,
                groupDisplayName,
                "folder",
                IngestItemPresentation.Create("folder", libraryId, group.TopFolderPath),
                group.Items.Count,
                "folder",
                "folder",
                0,
                "folder",
                "folder",
                0,
                "folder",
                "folder",
                0,
                "folder",
                0,
                !string.IsNullOrWhiteSpace(group.TopFolderPath) &&
                string.Equals(
                    group.RelativeDirectory,
                    group.TopFolderPath,
                    StringComparison.OrdinalIgnoreCase),
                null,
                null,
                requiresNewCount,
                borderlineCount,
                group.Items.Min(item => item.ItemId),
                group.Items,
                displayTitles,
                group.Items
                    .Where(item => item.Status == "ready")
                    .Select(item => displayTitles.GetValueOrDefault(item.ItemId) ?? item.RelativePath)
                    .FirstOrDefault(),
                previewSample,
                option,
                namingMode
            ));
        }

        // Items are regrouped by mapping and resolved top path, and each group is cut to
        // query.PageSize. That size is not clamped here, so a zero or negative size gives empty
        // lists.
        return convertedItems
            .GroupBy(item => (item.LibraryIngestFolderMappingId!.Value, ResolveFolderTopPath(item)))
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<IngestBrowseItem>)group.Take(query.PageSize).ToList());
    }

    public async Task<IngestFolderWorklistPage> LoadFolderWorklistAsync(IngestFolderWorklistQuery query, CancellationToken cancellationToken)
    {
        // Page number is at least 1 and page size is kept within 1 to 200, so the Skip below never
        // goes negative.
        var pageNumber = Math.Max(1, query.PageNumber);
        var pageSize = Math.Clamp(query.PageSize, 1, 200);
        var groupBy = NormalizeGroupBy(query.GroupBy);
        var jitterThreshold = await GetFolderJitterThresholdAsync(cancellationToken);
        var (libraries, libraryOptions, namingModeFor) = await BuildBrowseNamingContextAsync(cancellationToken);

        var filtered = ApplyBrowseFilters(
            _appContext.LibraryIngestItems.AsNoTracking(),
            query.LibraryId,
            string.IsNullOrWhiteSpace(query.SearchTerm) ? null : query.SearchTerm.Trim(),
            false);

        // The series name falls back from the matched series to the proposed one to the parsed
        // title.
        var rows = await filtered
            .Select(item => new FolderRollupRow(
                item.LibraryIngestFolderMappingId,
                item.LibraryIngestFolderMapping!.LibraryId,
                item.LibraryIngestFolderMapping!.SourcePath!,
                item.RelativePath!,
                item.Status,
                item.NormalizedParsedTitle,
                item.MatchedKavitaSeriesName ?? item.ProposedSeriesName ?? item.ParsedTitle,
                item.DestinationRelativePath,
                item.RequiresNewSeriesFolder,
                item.MatchedKavitaSeriesId))
            .ToListAsync(cancellationToken);

        var mappingIds = rows.Select(row => row.MappingId).Distinct().ToList();
        // Folder series maps are fetched only when there are rows. They are keyed by mapping id
        // and top folder path, the same pair the folder groups use.
        var folderMapByKey = mappingIds.Count == 0
            ? new Dictionary<(int MappingId, string TopFolderPath), LibraryIngestFolderSeriesMap>()
            : await _appContext.LibraryIngestFolderSeriesMaps
                .AsNoTracking()
                .Where(map => mappingIds.Contains(map.LibraryIngestFolderMappingId))
                .ToDictionaryAsync(map => new ValueTuple<int, string>(map.LibraryIngestFolderMappingId, map.TopFolderPath), cancellationToken);

        // Imported files are left out of the folder totals, so a folder whose files have all been
        // imported does not count.
        var simpleItems = rows
            .Where(row => row.Status != "imported")
            .ToList();

        var allGroups = simpleItems
            .GroupBy(row => new FolderGroupKey(row.MappingId, ResolveTopFolderPath(row.RelativePath, row.SourcePath)))
            .Select(group => BuildFolderGroup(group, folderMapByKey))
            .ToList();

        // These totals cover every folder with non-imported files, not just the attention folders
        // that are paged below.
        var totalFolders = allGroups.Count;
        var readyFolders = allGroups.Count(folder => folder.IsReady);
        var needsYouFolders = allGroups.Count(folder => folder.NeedsYouCount > 0);
        var mixedFolders = allGroups.Count(folder => folder.IsMixed);

        // A file needs attention when it is ready but has no matched series id, or when its status
        // is needs_metadata, invalid_destination or source_missing.
        var needsAttentionItems = rows
            .Where(row => row.Status == "ready" && row.MatchedKavitaSeriesId == null ||
                          row.Status is "needs_metadata" or "invalid_destination" or "source_missing")
            .ToList();

        // Folders with files needing the user come first, then mixed folders, then the rest, each
        // tier sorted by display name ignoring case.
        var filteredGroups = needsAttentionItems
            .GroupBy(row => new FolderGroupKey(row.MappingId, ResolveTopFolderPath(row.RelativePath, row.SourcePath)))
            .Select(group => BuildFolderGroup(group, folderMapByKey))
            .OrderByDescending(folder => folder.NeedsYouCount > 0)
            .ThenByDescending(folder => folder.IsMixed)
            .ThenBy(folder => folder.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var totalAttentionFolders = filteredGroups.Count;
        var needsAttentionCount = needsAttentionItems.Count;

        // With page 3 and size 50, folders 101 to 150 of the sorted list are returned. A page past
        // the end gives an empty list while the totals stay unchanged.
        var folderPage = filteredGroups
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToList();

        return new IngestFolderWorklistPage(
            folderPage,
            libraryOptions,
            totalAttentionFolders,
            readyFolders,
            needsYouFolders,
            mixedFolders,
            needsAttentionCount,
            totalFolders,
            jitterThreshold,
            pageNumber,
            pageSize);
    }
}
