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
        // PageSize int.MaxValue together with page 1 returns every group in a single page. Only
        // pending, blocked and failed statuses are fetched, because matched and imported items
        // never need a decision.
        var worklistQuery = new IngestFolderWorklistQuery(
            SearchTerm: null,
            LibraryId: libraryId,
            IncludeMatched: false,
            IncludePending: true,
            IncludeBlocked: true,
            IncludeFailed: true,
            IncludeImported: false,
            GroupBy: "folder",
            Page: 1,
            PageSize: int.MaxValue);

        var worklist = await GetFolderWorklistAsync(worklistQuery, cancellationToken);
        // Grouping by folder means each group carries a MappingId and TopFolder pair. That pair is
        // used as the lookup key for loading items. Loose groups have an empty TopFolder and get
        // no items.
        var needsYouFolders = worklist.Groups.Where(g => g.NeedsYouCount > 0).ToList();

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
            var folderItems = folderItemsByKey.GetValueOrDefault((folder.MappingId, folder.TopFolder), Array.Empty<IngestBrowseItem>());
            // This filters on browse status strings, which are separate from the raw database
            // status constants used in the rollup. Items whose browse status is not in this list
            // are left out of the queue.
            var folderNeedsYou = folderItems
                .Where(item => item.Status is "pending-match" or "pending-review" or "blocked" or "failed")
                .ToList();

            foldersByKey[(folder.MappingId, folder.TopFolder)] = folderNeedsYou;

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
                Message: item.Message)));
        }

        var decisions = IngestDecisionQueueBuilder.Build(sourceItems);
        var itemsByDecisionKey = new Dictionary<string, IReadOnlyList<IngestBrowseItem>>();

        foreach (var decision in decisions)
        {
            var itemIdSet = decision.ItemIds.ToHashSet();
            // Items are looked up by the decision's mapping and folder, then limited to the
            // decision's item IDs. A decision whose IDs are not in that folder ends up with an
            // empty list.
            var decisionItems = foldersByKey
                .Where(kvp => kvp.Key.Item1 == decision.MappingId && kvp.Key.Item2 == decision.TopFolder)
                .SelectMany(kvp => kvp.Value)
                .Where(item => itemIdSet.Contains(item.ItemId))
                .ToList();

            // DecisionKey is assumed to be unique. If two decisions share a key, the later one
            // replaces the earlier list.
            itemsByDecisionKey[decision.DecisionKey] = decisionItems;
        }

        return new IngestDecisionQueuePage(decisions, itemsByDecisionKey);
    }

    public async Task<IngestFolderWorklistPage> GetFolderWorklistAsync(
        IngestFolderWorklistQuery query,
        CancellationToken cancellationToken = default)
    {
        var groupBy = NormalizeGroupBy(query.GroupBy);
        var jitterThreshold = await GetFolderJitterThresholdAsync(cancellationToken);

        const string sql = """
                           SELECT item.Id AS ItemId, item.LibraryIngestFolderMappingId AS MappingId, item.Status AS Status,
                                  item.MatchMethod AS MatchMethod, item.ParsedTitle AS ParsedTitle, item.ParsedKind AS ParsedKind,
                                  item.ProposedSeriesName AS ProposedSeriesName, item.MatchedKavitaSeriesName AS MatchedKavitaSeriesName,
                                  item.DestinationRelativePath AS DestinationRelativePath, item.RelativePath AS RelativePath,
                                  item.FullPath AS FullPath, item.ImportedAtUtc AS ImportedAtUtc, item.LibraryId AS LibraryId,
                                  mapping.LibraryName AS LibraryName,
                                  CASE WHEN instr(item.RelativePath, '/') > 0 THEN substr(item.RelativePath, 1, instr(item.RelativePath, '/') - 1) ELSE '' END AS TopFolder
                           FROM LibraryIngestItems item
                           INNER JOIN LibraryIngestFolderMappings mapping ON mapping.Id = item.LibraryIngestFolderMappingId
                           WHERE item.Status <> @importedStatus
                           """;

        // The connection belongs to the DbContext but is disposed here at the end of the method.
        // It is only opened when it is not already open.
        await using var connection = _appContext.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.Add(new SqliteParameter("@importedStatus", IngestConstants.ItemStatusImported));

        var rawRows = new List<FolderRollupRow>();
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                rawRows.Add(new FolderRollupRow(
                    ItemId: reader.GetInt32(0),
                    MappingId: reader.GetInt32(1),
                    Status: reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    MatchMethod: reader.IsDBNull(3) ? null : reader.GetString(3),
                    ParsedTitle: reader.IsDBNull(4) ? null : reader.GetString(4),
                    ParsedKind: reader.IsDBNull(5) ? null : reader.GetString(5),
                    ProposedSeriesName: reader.IsDBNull(6) ? null : reader.GetString(6),
                    MatchedKavitaSeriesName: reader.IsDBNull(7) ? null : reader.GetString(7),
                    DestinationRelativePath: reader.IsDBNull(8) ? null : reader.GetString(8),
                    RelativePath: reader.IsDBNull(9) ? string.Empty : reader.GetString(9),
                    FullPath: reader.IsDBNull(10) ? null : reader.GetString(10),
                    ImportedAtUtc: reader.IsDBNull(11) ? null : reader.GetString(11),
                    LibraryId: reader.IsDBNull(12) ? 0 : reader.GetInt32(12),
                    LibraryName: reader.IsDBNull(13) ? string.Empty : reader.GetString(13),
                    TopFolder: reader.IsDBNull(14) ? string.Empty : reader.GetString(14)));
            }
        }

        bool MatchesFilter(FolderRollupRow r)
        {
            if (query.IncludeMatched && r.Status == IngestConstants.ItemStatusLibraryMatched) return true;
            // "Pending" covers both the uncertain status and items the user chose to ignore. Both
            // also count toward NeedsYou.
            if (query.IncludePending && (r.Status == IngestConstants.ItemStatusPendingUncertain || r.Status == IngestConstants.ItemStatusIgnoredByUser)) return true;
            if (query.IncludeBlocked && r.Status == IngestConstants.ItemStatusBlockedNew) return true;
            if (query.IncludeFailed && r.Status == IngestConstants.ItemStatusError) return true;
            return query.IncludeImported && r.Status == IngestConstants.ItemStatusImported;
        }

        var statusFiltered = rawRows.Where(MatchesFilter).ToList();

        var rollupRows = statusFiltered.Select(r =>
        {
            bool needsYou = r.Status is (IngestConstants.ItemStatusPendingUncertain or IngestConstants.ItemStatusBlockedNew or IngestConstants.ItemStatusError or IngestConstants.ItemStatusIgnoredByUser);
            // A row counts as already existing if it has any one of several signals: a matched
            // series name, one of the strong match methods, or a non-empty library name. Any
            // single signal is enough.
            bool alreadyExists = !string.IsNullOrWhiteSpace(r.MatchedKavitaSeriesName)
                || string.Equals(r.MatchMethod, IngestConstants.MatchMethodExactSeriesName, StringComparison.Ordinal)
                || string.Equals(r.MatchMethod, IngestConstants.MatchMethodStrongSeriesName, StringComparison.Ordinal)
                || string.Equals(r.MatchMethod, IngestConstants.MatchMethodReviewedLibraryMatch, StringComparison.Ordinal)
                || string.Equals(r.MatchMethod, IngestConstants.MatchMethodMangaBakaAutoExact, StringComparison.Ordinal)
                || !string.IsNullOrWhiteSpace(r.LibraryName);
            // Precedence is proposed name, then matched library name, then parsed title. Blank
            // strings are skipped just as nulls are, so a whitespace-only proposal falls through.
            string? resolvedSeriesName = !string.IsNullOrWhiteSpace(r.ProposedSeriesName) ? r.ProposedSeriesName
                : !string.IsNullOrWhiteSpace(r.MatchedKavitaSeriesName) ? r.MatchedKavitaSeriesName
                : !string.IsNullOrWhiteSpace(r.ParsedTitle) ? r.ParsedTitle
                : null;
            return new FolderRollupRow(
                ItemId: r.ItemId,
                MappingId: r.MappingId,
                Status: r.Status,
                MatchMethod: r.MatchMethod,
                ParsedTitle: r.ParsedTitle,
                ParsedKind: r.ParsedKind,
                ProposedSeriesName: r.ProposedSeriesName,
                MatchedKavitaSeriesName: r.MatchedKavitaSeriesName,
                DestinationRelativePath: r.DestinationRelativePath,
                RelativePath: r.RelativePath,
                FullPath: r.FullPath,
                ImportedAtUtc: r.ImportedAtUtc,
                LibraryId: r.LibraryId,
                LibraryName: r.LibraryName,
                NeedsYou: needsYou,
                AlreadyExists: alreadyExists,
                ResolvedSeriesName: resolvedSeriesName,
                TopFolder: r.TopFolder);
        }).ToList();

        var groupDict = new Dictionary<FolderGroupKey, List<FolderRollupRow>>();
        foreach (var row in rollupRows)
        {
            var key = BuildGroupKey(row, groupBy);
            if (!groupDict.TryGetValue(key, out var list))
            {
                list = [];
                groupDict[key] = list;
            }
            list.Add(row);
        }

        var allGroups = groupDict.Select(kvp =>
        {
            var key = kvp.Key;
            var members = kvp.Value;
            var first = members[0];
            int total = members.Count;
            int matched = members.Count(m => m.Status == IngestConstants.ItemStatusLibraryMatched);
            int ignored = members.Count(m => m.Status == IngestConstants.ItemStatusIgnoredByUser);
            int uncertain = members.Count(m => m.Status == IngestConstants.ItemStatusPendingUncertain);
            int blocked = members.Count(m => m.Status == IngestConstants.ItemStatusBlockedNew);
            int failed = members.Count(m => m.Status == IngestConstants.ItemStatusError);
            int imported = members.Count(m => m.Status == IngestConstants.ItemStatusImported);
            int alreadyMatched = members.Count(m => m.AlreadyExists);
            int needsYou = members.Count(m => m.NeedsYou);
            // AlreadyExistsCount (any sign that the series is in the library) is a different count
            // from AlreadyMatchedCount (status LibraryMatched only). The percentage is built from
            // the former.
            double pct = total > 0 ? 100.0 * alreadyMatched / total : 0.0;

            return new IngestFolderGroup(
                MappingId: key.MappingId,
                LibraryId: first.LibraryId,
                LibraryName: first.LibraryName,
                GroupKey: key.GroupKeyValue,
                GroupName: key.GroupDisplayName,
                GroupBy: key.GroupByType,
                TopFolder: key.TopFolderValue,
                TotalCount: total,
                AlreadyMatchedCount: matched,
                IgnoredCount: ignored,
                UncertainCount: uncertain,
                BlockedCount: blocked,
                FailedCount: failed,
                ImportedCount: imported,
                AlreadyExistsCount: alreadyMatched,
                NeedsYouCount: needsYou,
                PercentAlreadyInLibrary: pct);
        }).ToList();

        // Loose groups (the "l:" prefix) are files with no top folder. They are kept apart so each
        // one can be folded into a folder, series or destination group whose title is close
        // enough.
        var nonLoose = allGroups.Where(g => !g.GroupKey.StartsWith("l:", StringComparison.Ordinal)).ToList();
        var looseGroups = allGroups.Where(g => g.GroupKey.StartsWith("l:", StringComparison.Ordinal)).ToList();

        var absorbedInto = new Dictionary<string, (string GroupKey, string GroupName)>();
        foreach (var loose in looseGroups)
        {
            // Both sides go through the same two normalizers, so only the wording left after
            // normalization decides the match. Punctuation or casing differences must not stop a
            // merge.
            var looseDisplayTitle = NormalizeTitle(FraktTitleNormalizer.Normalize(loose.GroupName));
            foreach (var major in nonLoose)
            {
                // Groups whose name counts as release noise are never used as merge targets.
                // Without this check, a loose file could be absorbed into a generic or meaningless
                // group.
                if (IncomingReleaseNormalization.IsNoise(major.GroupName)) continue;
                var majorDisplayTitle = NormalizeTitle(FraktTitleNormalizer.Normalize(major.GroupName));
                // The first major group within the edit-distance threshold wins and the search
                // stops. If several groups qualify, the result depends on the order of nonLoose,
                // which follows dictionary order.
                if (LevenshteinEquals(looseDisplayTitle, majorDisplayTitle, jitterThreshold))
                {
                    absorbedInto[loose.GroupKey] = (major.GroupKey, major.GroupName);
                    break;
                }
            }
        }

        string TopLevelKeyFor(IngestFolderGroup g) =>
            absorbedInto.TryGetValue(g.GroupKey, out var m) ? m.GroupKey : g.GroupKey;

        string TopLevelNameFor(IngestFolderGroup g) =>
            absorbedInto.TryGetValue(g.GroupKey, out var m) ? m.GroupName : g.GroupName;

        // Buckets are keyed on the top-level key together with MappingId. A loose group only
        // merges with a major group from the same mapping. Loose groups that matched nothing keep
        // their own key and stay as single-member buckets.
        var mergedTopLevel = allGroups
            .GroupBy(g => (TopLevel: TopLevelKeyFor(g), MappingId: g.MappingId))
            .Select(bucket =>
            {
                var members = bucket.ToList();
                var first = members[0];
                int total = members.Sum(m => m.TotalCount);
                int matched = members.Sum(m => m.AlreadyMatchedCount);
                int ignored = members.Sum(m => m.IgnoredCount);
                int uncertain = members.Sum(m => m.UncertainCount);
                int blocked = members.Sum(m => m.BlockedCount);
                int failed = members.Sum(m => m.FailedCount);
                int imported = members.Sum(m => m.ImportedCount);
                int alreadyMatched = members.Sum(m => m.AlreadyExistsCount);
                int needsYou = members.Sum(m => m.NeedsYouCount);
                // The percentage uses the summed AlreadyExists counts, not the Matched status
                // counts. For example, 3 existing items out of 12 gives 25.0. An empty group
                // reports 0 instead of dividing by zero.
                double pct = total > 0 ? 100.0 * alreadyMatched / total : 0.0;
                // The shown name is the member name with the most files. For example, if "Foo" has
                // 12 files and "foo!" has 3, "Foo" is used. Ties go to the name whose smallest
                // GroupKey sorts first, ignoring case.
                var nameByCount = members
                    .GroupBy(m => TopLevelNameFor(m))
                    .Select(sub => new
                    {
                        Name = sub.Key,
                        Total = sub.Sum(m => m.TotalCount),
                        FirstSeen = sub.Min(m => m.GroupKey)
                    })
                    .OrderByDescending(x => x.Total)
                    .ThenBy(x => x.FirstSeen, StringComparer.OrdinalIgnoreCase)
                    .First();
                var groupName = nameByCount.Name;
                var groupKey = bucket.Key.TopLevel;
                return new IngestFolderGroup(
                    MappingId: bucket.Key.MappingId,
                    LibraryId: first.LibraryId,
                    LibraryName: first.LibraryName,
                    GroupKey: groupKey,
                    GroupName: groupName,
                    GroupBy: first.GroupBy,
                    TopFolder: first.TopFolder,
                    TotalCount: total,
                    AlreadyMatchedCount: matched,
                    IgnoredCount: ignored,
                    UncertainCount: uncertain,
                    BlockedCount: blocked,
                    FailedCount: failed,
                    ImportedCount: imported,
                    AlreadyExistsCount: alreadyMatched,
                    NeedsYouCount: needsYou,
                    PercentAlreadyInLibrary: pct);
            })
            .ToList();

        var byLibrary = new Dictionary<int, List<IngestFolderGroup>>();
        foreach (var g in mergedTopLevel)
        {
            if (!byLibrary.TryGetValue(g.LibraryId, out var list))
            {
                list = [];
                byLibrary[g.LibraryId] = list;
            }
            list.Add(g);
        }
        // The per-library sort inside SelectMany is overridden by the outer OrderBy/ThenBy. The
        // final order is library name, then group name, both ignoring case.
        var groups = byLibrary.Values
            .SelectMany(list =>
            {
                var sorted = list.OrderBy(g => g.GroupName, StringComparer.OrdinalIgnoreCase).ToList();
                return sorted;
            })
            .OrderBy(g => g.LibraryName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.GroupName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Page and size are clamped to at least 1. The skip is computed in long and capped, so a
        // large page times a large size cannot overflow int. For example, page 3 with size 50
        // skips 100.
        var page = Math.Max(1, query.Page);
        var pageSize = Math.Max(1, query.PageSize);
        var skip = (int)Math.Min(int.MaxValue, (long)(page - 1) * pageSize);
        var pagedGroups = groups.Skip(skip).Take(pageSize).ToList();

        // The total is the count of all merged groups before paging. Callers use it to work out
        // the number of pages.
        return new IngestFolderWorklistPage(pagedGroups, groups.Count, page, pageSize);
    }

    /// <summary>
    /// The key prefixes "s:", "d:", "f:" and "l:" keep the namespaces apart, so a series called "X"
    /// never collides with a folder called "X". The merge step relies on the "l:" prefix.
    /// </summary>
    private static LibraryIngestService.FolderGroupKey BuildGroupKey(LibraryIngestService.FolderRollupRow row, string groupBy)
    {
        if (groupBy == "series")
        {
            // Blank series names fall into a single "(unmatched)" group for each mapping.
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

        // A file with no top folder is grouped by its resolved series name. Loose files of the
        // same series in one mapping share a group before the merge step runs.
        var looseKey = !string.IsNullOrWhiteSpace(row.ResolvedSeriesName) ? row.ResolvedSeriesName! : "(loose files)";
        return new LibraryIngestService.FolderGroupKey(row.MappingId, "l:" + looseKey, looseKey, "loose", string.Empty);
    }

    public async Task<(IReadOnlyList<IngestBrowseItem> Items, string NamingMode)> GetFolderItemsAsync(
        int mappingId,
        string topFolderPath,
        IngestFolderWorklistQuery query,
        CancellationToken cancellationToken = default,
        string? namingModeOverride = null)
    {
        var (libraries, _, namingModeFor) = await BuildBrowseNamingContextAsync(cancellationToken);
        // A valid override replaces the naming mode for every mapping, so the preview can show a
        // different mode without saving it. Invalid or null overrides are ignored.
        if (LibraryIngestNamingMode.IsValid(namingModeOverride))
        {
            var previewMode = namingModeOverride!;
            namingModeFor = _ => previewMode;
        }

        // LibraryId is not applied here. The mapping ID alone limits the rows.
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

        var rows = await queryable
            .OrderBy(item => item.RelativePath)
            .ThenBy(item => item.FileName)
            .Select(BrowseRowSelector)
            .ToListAsync(cancellationToken);

        // Folder filtering happens in memory after every row of the mapping is loaded, because the
        // top segment is computed by GetTopFolderSegment. The match is ordinal, so case must be
        // exact.
        var folderRows = rows
            .Where(row => string.Equals(GetTopFolderSegment(row.RelativePath), topFolderPath, StringComparison.Ordinal))
            .ToList();

        return (MapBrowseRows(folderRows, libraries, namingModeFor), namingModeFor(mappingId));
    }

    private async Task<Dictionary<(int MappingId, string TopFolder), IReadOnlyList<IngestBrowseItem>>> LoadNeedsYouFolderItemsAsync(
        IReadOnlyCollection<(int MappingId, string TopFolder)> folderKeys,
        IngestFolderWorklistQuery query,
        Dictionary<int, IngestLibraryOption> libraries,
        Func<int, string> namingModeFor,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<(int, string), IReadOnlyList<IngestBrowseItem>>();
        // An empty key list returns early, which avoids a query with an empty Contains list.
        if (folderKeys.Count == 0)
        {
            return result;
        }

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

        foreach (var mappingGroup in rows.GroupBy(row => row.LibraryIngestFolderMappingId))
        {
            var mappingRows = mappingGroup.ToList();
            var byFolder = new Dictionary<string, List<IngestBrowseRowData>>();
            foreach (var row in mappingRows)
            {
                var folder = GetTopFolderSegment(row.RelativePath);
                // Rows with no top folder, and folders not in the requested set, are skipped. A
                // shared mapping ID does not bring other folders' items in.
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

            foreach (var (folder, folderRows) in byFolder)
            {
                result[(mappingGroup.Key, folder)] = MapBrowseRows(folderRows, libraries, namingModeFor);
            }
        }

        return result;
    }

    private async Task<(Dictionary<int, IngestLibraryOption> Libraries, List<IngestLibraryOption> LibraryOptions, Func<int, string> NamingModeFor)> BuildBrowseNamingContextAsync(CancellationToken cancellationToken)
    {
        var libraryRows = await _appContext.KavitaLibraries.AsNoTracking().OrderBy(x => x.Name).ToListAsync(cancellationToken);
        // The dictionary is keyed by LibraryId, while the option is built from Id. ToDictionary
        // throws if two rows share a LibraryId.
        var libraries = libraryRows.ToDictionary(
            x => x.LibraryId,
            x => new IngestLibraryOption(x.Id, x.Name, x.ArchivePattern, x.RootFolderPath));

        var mappingSettings = await _appContext.LibraryIngestFolderMappings.AsNoTracking()
            .Select(x => new { x.Id, x.NamingMode })
            .ToListAsync(cancellationToken);
        var namingModeByMappingId = mappingSettings.ToDictionary(x => x.Id, x => x.NamingMode);

        var functionalLibraryOptions = libraryRows
            .Select(x => new IngestLibraryOption(x.Id, x.Name, x.ArchivePattern, x.RootFolderPath))
            .Where(x => x.CanAssignForming)
            .OrderBy(x => x.LibraryName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Unknown mappings, and mappings whose stored mode is not valid, fall back to the default
        // naming mode.
        string namingModeFor(int mappingId) =>
            namingModeByMappingId.TryGetValue(mappingId, out var mode)
                && LibraryIngestNamingMode.IsValid(mode)
                ? mode!
                : LibraryIngestNamingMode.KavitaDefault;

        return (libraries, functionalLibraryOptions, namingModeFor);
    }

    private List<IngestBrowseItem> MapBrowseRows(
        IReadOnlyList<IngestBrowseRowData> rows,
        IReadOnlyDictionary<int, IngestLibraryOption> libraries,
        Func<int, string> namingModeFor)
    {
        return rows.Select(row =>
        {
            var namingMode = namingModeFor(row.LibraryIngestFolderMappingId);
            // This order differs from ResolvedSeriesName in the rollup: the matched name comes
            // first here. Only null falls through, so an empty string is used as it is.
            var effectiveSeriesSegment = row.MatchedKavitaSeriesName
                ?? row.ProposedSeriesName
                ?? row.ParsedTitle;

            // Container archives get per-entry previews and a naming pattern instead of a single
            // proposed file name. Non-container rows never get a pattern or embedded entries.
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

            // A stored proposed file name takes precedence. One is only built when the stored
            // value is blank.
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

    private static string NormalizeGroupBy(string? groupBy) =>
        groupBy?.Trim().ToLowerInvariant() switch
        {
            "series" => "series",
            "destination" => "destination",
            _ => "folder"
        };

    private async Task<int> GetFolderJitterThresholdAsync(CancellationToken cancellationToken)
    {
        var rawValue = await _appContext.ApplicationSettings.AsNoTracking()
            .Where(setting => setting.Key == "library_ingest_folder_jitter_threshold")
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);

        // Missing, non-numeric, zero or negative settings fall back to a threshold of 3.
        return int.TryParse(rawValue, out var threshold) && threshold > 0 ? threshold : 3;
    }
}
