/*
 * Builds a paged worklist of ingest items not yet imported, rolled up into groups, and provides
 * helpers that load library options and destination suggestions for one item.
 * GetFolderWorklistAsync reads raw rows through a SQL query on the context's connection. It then
 * filters them in memory by library, search term and status, derives flags for each row, and
 * buckets rows by the key BuildGroupKey returns. Loose groups are folded into a near-identical
 * group of the same mapping before the result is merged, sorted and paged.
 * LoadSuggestionContextAsync loads one item with its mapping, queries _mangaBakaMetadataService
 * for an option and turns that into destination candidates, followed by fallbacks drawn from
 * inventory.
 */
using System.Data;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

// Another version's members of LibraryIngestService, kept out of the build (see README): they read
// tables, columns and status names this version does not have (KavitaLibraries, item.LibraryId,
// IngestConstants, MangaBaka library and metadata-option lookups).
public partial class LibraryIngestService
{
    public async Task<IngestFolderWorklistPage> GetFolderWorklistAsync(
        IngestFolderWorklistQuery query,
        CancellationToken cancellationToken = default)
    {
        // The grouping mode is normalized once so that every row is keyed the same way. The
        // threshold is the edit distance allowed later when loose groups are compared with other
        // groups.
        var groupBy = NormalizeGroupBy(query.GroupBy);
        var jitterThreshold = await GetFolderJitterThresholdAsync(cancellationToken);

        // TopFolder is the RelativePath text before its first '/', or empty when the path has no
        // slash. For example, 'Series A/vol1.cbz' gives 'Series A' and 'vol1.cbz' gives ''.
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

        // The context's own connection is reused, and it is opened only when it is not already
        // open.
        await using var connection = _appContext.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // The status is passed as a parameter rather than spliced into the SQL text.
        command.Parameters.Add(new SqliteParameter("@importedStatus", IngestConstants.ItemStatusImported));

        var rawRows = new List<FolderRollupRow>();
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                // Columns are read by ordinal, so this order must match the SELECT list. Null
                // Status, RelativePath, LibraryName and TopFolder become empty strings, a null
                // LibraryId becomes 0, and the other text columns stay null.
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

        // A row passes when its status belongs to any enabled bucket. The pending bucket covers
        // both uncertain and user-ignored items, and a status that is in no enabled bucket is
        // dropped.
        bool MatchesFilter(FolderRollupRow r)
        {
            if (query.IncludeMatched && r.Status == IngestConstants.ItemStatusLibraryMatched) return true;
            if (query.IncludePending && (r.Status == IngestConstants.ItemStatusPendingUncertain || r.Status == IngestConstants.ItemStatusIgnoredByUser)) return true;
            if (query.IncludeBlocked && r.Status == IngestConstants.ItemStatusBlockedNew) return true;
            if (query.IncludeFailed && r.Status == IngestConstants.ItemStatusError) return true;
            return query.IncludeImported && r.Status == IngestConstants.ItemStatusImported;
        }

        // Library and search narrow the rows before the status filter; a null or non-positive
        // library id and a blank term mean no restriction.
        var searchTerm = string.IsNullOrWhiteSpace(query.SearchTerm) ? null : query.SearchTerm.Trim();
        // The search uses string.Contains, an ordinal, case-sensitive substring match, against the
        // path and three title fields. A null title never matches.
        var statusFiltered = rawRows
            .Where(r => query.LibraryId is not > 0 || r.LibraryId == query.LibraryId)
            .Where(r => searchTerm is null
                || r.RelativePath.Contains(searchTerm)
                || r.ParsedTitle?.Contains(searchTerm) == true
                || r.ProposedSeriesName?.Contains(searchTerm) == true
                || r.MatchedKavitaSeriesName?.Contains(searchTerm) == true)
            .Where(MatchesFilter)
            .ToList();

        // Each row is rebuilt with derived flags. NeedsYou is true for the four statuses that wait
        // on a user decision.
        var rollupRows = statusFiltered.Select(r =>
        {
            bool needsYou = r.Status is (IngestConstants.ItemStatusPendingUncertain or IngestConstants.ItemStatusBlockedNew or IngestConstants.ItemStatusError or IngestConstants.ItemStatusIgnoredByUser);
            // A row counts as already existing if it has any one of several signals: a matched
            // series name or one of the strong match methods. Any single signal is enough.
            bool alreadyExists = !string.IsNullOrWhiteSpace(r.MatchedKavitaSeriesName)
                || string.Equals(r.MatchMethod, IngestConstants.MatchMethodExactSeriesName, StringComparison.Ordinal)
                || string.Equals(r.MatchMethod, IngestConstants.MatchMethodStrongSeriesName, StringComparison.Ordinal)
                || string.Equals(r.MatchMethod, IngestConstants.MatchMethodReviewedLibraryMatch, StringComparison.Ordinal)
                || string.Equals(r.MatchMethod, IngestConstants.MatchMethodMangaBakaAutoExact, StringComparison.Ordinal);
            // The series name is the first non-blank of the proposed, matched and parsed titles,
            // and null when all three are blank.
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

        // Rows go into buckets by the key BuildGroupKey derives for the chosen mode. Rows with
        // equal keys share one list in read order, so every list has at least one member.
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

        // Each bucket becomes one group, and LibraryId and LibraryName are taken from its first
        // member. AlreadyMatchedCount counts the matched status, while AlreadyExistsCount and the
        // percentage use the AlreadyExists flag. For example, 3 flagged members out of 4 gives
        // 75.0.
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

        // Groups whose key starts with 'l:' are the loose ones, and only the other groups can
        // absorb them.
        var nonLoose = allGroups.Where(g => !g.GroupKey.StartsWith("l:", StringComparison.Ordinal)).ToList();
        var looseGroups = allGroups.Where(g => g.GroupKey.StartsWith("l:", StringComparison.Ordinal)).ToList();

        var absorbedInto = new Dictionary<(int MappingId, string GroupKey), (string GroupKey, string GroupName)>();
        // Each loose group is compared with the other groups of its own mapping, using titles
        // passed through both normalizers. The first group within the jitter threshold wins and
        // the search stops there, so a loose group joins at most one group. A group whose name
        // IsNoise flags is never a target.
        foreach (var loose in looseGroups)
        {
            var looseDisplayTitle = NormalizeTitle(FraktTitleNormalizer.Normalize(loose.GroupName));
            foreach (var major in nonLoose.Where(major => major.MappingId == loose.MappingId))
            {
                if (IncomingReleaseNormalization.IsNoise(major.GroupName)) continue;
                var majorDisplayTitle = NormalizeTitle(FraktTitleNormalizer.Normalize(major.GroupName));
                if (LevenshteinEquals(looseDisplayTitle, majorDisplayTitle, jitterThreshold))
                {
                    absorbedInto[(loose.MappingId, loose.GroupKey)] = (major.GroupKey, major.GroupName);
                    break;
                }
            }
        }

        // A group that was not absorbed keeps its own key and name, so it forms its own top-level
        // bucket.
        string TopLevelKeyFor(IngestFolderGroup g) =>
            absorbedInto.TryGetValue((g.MappingId, g.GroupKey), out var m) ? m.GroupKey : g.GroupKey;

        string TopLevelNameFor(IngestFolderGroup g) =>
            absorbedInto.TryGetValue((g.MappingId, g.GroupKey), out var m) ? m.GroupName : g.GroupName;

        // Buckets are keyed by top-level key together with mapping. An absorbed loose group
        // therefore joins its target's bucket, while the same key under another mapping stays
        // separate.
        var mergedTopLevel = allGroups
            .GroupBy(g => (TopLevel: TopLevelKeyFor(g), MappingId: g.MappingId))
            .Select(bucket =>
            {
                var members = bucket.ToList();
                // The folder, series or destination member supplies the top folder and kind, so a
                // loose member that sorts first does not turn the merged group into a loose one.
                var first = members.FirstOrDefault(m => !m.GroupKey.StartsWith("l:", StringComparison.Ordinal)) ?? members[0];
                // Counts are summed across the merged members, and the percentage is recomputed
                // from those sums rather than averaged. For example, 2 of 2 plus 0 of 6 gives
                // 25.0, not 50.0.
                int total = members.Sum(m => m.TotalCount);
                int matched = members.Sum(m => m.AlreadyMatchedCount);
                int ignored = members.Sum(m => m.IgnoredCount);
                int uncertain = members.Sum(m => m.UncertainCount);
                int blocked = members.Sum(m => m.BlockedCount);
                int failed = members.Sum(m => m.FailedCount);
                int imported = members.Sum(m => m.ImportedCount);
                int alreadyMatched = members.Sum(m => m.AlreadyExistsCount);
                int needsYou = members.Sum(m => m.NeedsYouCount);
                double pct = total > 0 ? 100.0 * alreadyMatched / total : 0.0;
                // The display name is the top-level name that carries the most items. On a tie,
                // the name whose smallest member key sorts first, ignoring case, wins.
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

        // Groups are collected by LibraryId, then flattened into one list ordered by library name
        // and then group name, both ignoring case.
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
        var groups = byLibrary.Values
            .SelectMany(list =>
            {
                var sorted = list.OrderBy(g => g.GroupName, StringComparer.OrdinalIgnoreCase).ToList();
                return sorted;
            })
            .OrderBy(g => g.LibraryName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.GroupName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A page or page size below 1 is raised to 1. The skip is computed as a long and capped at
        // int.MaxValue, so page 3 with size 50 skips 100, and a huge page returns an empty list
        // instead of overflowing.
        var page = Math.Max(1, query.Page);
        var pageSize = Math.Max(1, query.PageSize);
        var skip = (int)Math.Min(int.MaxValue, (long)(page - 1) * pageSize);
        var pagedGroups = groups.Skip(skip).Take(pageSize).ToList();

        // The total is the group count before paging, so callers can work out how many pages
        // exist.
        return new IngestFolderWorklistPage(pagedGroups, groups.Count, page, pageSize);
    }

    /// <summary>
    /// Loads every library row ordered by name and returns three things. The first is a map keyed
    /// by LibraryId, and ToDictionary throws if two rows share one. The second is the options that
    /// pass CanAssignForming, sorted by name ignoring case. The third is a function that resolves a
    /// mapping's naming mode.
    /// </summary>
    private async Task<(Dictionary<int, IngestLibraryOption> Libraries, List<IngestLibraryOption> LibraryOptions, Func<int, string> NamingModeFor)> BuildBrowseNamingContextAsync(CancellationToken cancellationToken)
    {
        var libraryRows = await _appContext.KavitaLibraries.AsNoTracking().OrderBy(x => x.Name).ToListAsync(cancellationToken);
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

        // A mapping id with no row, or a stored mode that fails IsValid, falls back to
        // KavitaDefault.
        string namingModeFor(int mappingId) =>
            namingModeByMappingId.TryGetValue(mappingId, out var mode)
                && LibraryIngestNamingMode.IsValid(mode)
                ? mode!
                : LibraryIngestNamingMode.KavitaDefault;

        return (libraries, functionalLibraryOptions, namingModeFor);
    }

/// <summary>
/// Returns an empty map without calling the service when no ids are given. Otherwise it keeps the
/// available libraries whose LibraryId is among the distinct ids, so an id the service does not
/// list is simply absent from the result.
/// </summary>
private async Task<Dictionary<int, IngestLibraryOption>> GetLibrariesByIdAsync(
  IEnumerable<int> libraryIds,
  CancellationToken cancellationToken)
{
var distinctIds = libraryIds.Distinct().ToArray();
if (distinctIds.Length == 0)
{
  return [];
}

var options = await _mangaBakaMetadataService.GetAvailableLibrariesAsync(cancellationToken);
return options
  .Where(option => distinctIds.Contains(option.LibraryId))
  .ToDictionary(option => option.LibraryId, option => option);
}

/// <summary>
/// Gathers what a suggestion view needs for one item: the item with its folder mapping, and
/// destination candidates led by the metadata option's series and followed by inventory fallbacks.
/// </summary>
private async Task<(LibraryIngestItem Item, IReadOnlyList<InventoryDestinationCandidate> Candidates)> LoadSuggestionContextAsync(int ingestItemId, CancellationToken cancellationToken)
{
LibraryIngestItem? item = await _appContext.LibraryIngestItems
  .Include(current => current.LibraryIngestFolderMapping)
  .FirstOrDefaultAsync(current => current.Id == ingestItemId, cancellationToken);

// A missing item returns a null item and no candidates, so callers must check the item before
// using it.
if (item is null)
{
  return (null!, []);
}

LibraryIngestFolderMapping mapping = item.LibraryIngestFolderMapping;
Dictionary<int, IngestLibraryOption> libraries = await GetLibrariesByIdAsync([mapping.LibraryId], cancellationToken);
// The lookup item is keyed by item.Id, which is why both result maps are read by item.Id below.
MangaBakaMetadataService.SeriesMetadataLookupItem metadataLookupItem = BuildMangaBakaLookupItem(
item.Id,
item,
mapping,
null,
null);
// An item without a normalized parsed title skips both service calls and gets empty maps. The
// options query asks for a single option in the mapping's library.
Dictionary<int, MangaBakaMetadataService.SeriesMetadataMatch> metadataMatches = item.NormalizedParsedTitle is null
? []
: await _mangaBakaMetadataService.FindMatchesAsync([metadataLookupItem], cancellationToken);
Dictionary<int, MangaBakaMetadataService.SeriesMetadataOption> metadataOptionsByIngestItemId = item.NormalizedParsedTitle is null
? []
: await _mangaBakaMetadataService.FindMetadataOptionsAsync(
  [metadataLookupItem],
  new MangaBakaMetadataService.SeriesMetadataOptionsQuery(mapping.LibraryId, CurrentPage: 1, PageSize: 1),
  cancellationToken);

// Confidence is scored against the parsed title, or against the file name without its extension
// when the title is blank.
string currentTitle = !string.IsNullOrWhiteSpace(item.ParsedTitle)
? item.ParsedTitle!
: Path.GetFileNameWithoutExtension(item.FileName);
metadataMatches.TryGetValue(item.Id, out MangaBakaMetadataService.SeriesMetadataMatch? metadataMatch);
metadataOptionsByIngestItemId.TryGetValue(item.Id, out MangaBakaMetadataService.SeriesMetadataOption? metadataOption);
List<KavitaSeriesCandidate> candidates = [];
// A candidate is added only when the option carries a series id and its library is in the loaded
// map. Its confidence is the better of the series-name score and the alternative-names score,
// rounded to four places, so 0.87654 and 0.9 give 0.9.
if (metadataOption?.SeriesId is int kavitaSeriesId &&
libraries.TryGetValue(metadataOption.LibraryId, out IngestLibraryOption? option))
{
candidates.Add(new KavitaSeriesCandidate(
  kavitaSeriesId,
  metadataOption.KavitaSeriesName,
  Math.Round(Math.Max(
    CalculateNameConfidence(metadataOption.KavitaSeriesName, currentTitle),
    CalculateNameListConfidence(metadataOption.AlternativeNames, currentTitle)), 4),
  option));
}

// Inventory is queried only for the option's series id, and only when there is one.
IReadOnlyList<InventoryDestinationCandidate> inventoryCandidates = metadataOption?.SeriesId is null
? []
: await LoadInventoryDestinationCandidatesAsync([metadataOption.SeriesId.Value], cancellationToken);
// Direct candidates come first. BuildFallbackDestinationCandidates then adds inventory entries,
// and it is given the direct list.
IReadOnlyList<InventoryDestinationCandidate> candidateViews = [
.. candidates.Select(candidate => new InventoryDestinationCandidate(
  candidate.Series.Id,
  candidate.Series.Name,
  candidate.Option.LibraryName,
  candidate.Confidence,
  candidate.Series.Name,
  candidate.Series.Id)),
.. BuildFallbackDestinationCandidates(inventoryCandidates, candidates)
];

return (item, candidateViews);
}
}
