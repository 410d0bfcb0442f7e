/*
 * Rolls ingest rows up into folder-level summaries, narrows ingest-item queries by library, search
 * text, new-series flag and status, and re-resolves one editable row to a series match.
 * LoadEditableItemContextAsync supplies the row, its folder mapping and the library's match
 * context, which ResolveSingleItemAsync and the series-resolution helpers then consume.
 * ResolveSingleItemAsync tries strategies in a fixed order and returns the first non-null result:
 * the admin folder-to-series map, a MangaBaka prefix lookup, an exact match enriched with
 * MangaBaka data, then a plain MangaBaka lookup. UpsertTitleAliasAsync stages alias changes on the
 * shared _appContext without saving them.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public partial class LibraryIngestService
{
    /// <summary>
    /// Summarises one group of rollup rows; groupRows must be non-empty because the first row is
    /// read unguarded.
    /// </summary>
    private static IngestFolderGroup BuildFolderGroup(
FolderGroupKey key,
IReadOnlyList<FolderRollupRow> groupRows,
string groupBy,
int jitterThreshold,
IReadOnlyDictionary<int, IngestLibraryOption> libraries,
IReadOnlyDictionary<(int MappingId, string TopFolder), LibraryIngestFolderSeriesMap> folderMapByKey)
{
// Library id and source path come from the first row only, so the group is reported under that
// row's library and path.
var first = groupRows[0];

// Counts distinct non-blank normalized titles ignoring case, e.g. "Bleach", "bleach" and "Naruto"
// give 2.
var seriesNameCount = groupRows
  .Select(row => row.NormalizedParsedTitle)
  .Where(title => !string.IsNullOrWhiteSpace(title))
  .Distinct(StringComparer.OrdinalIgnoreCase)
  .Count();
// Only "folder" and "loose" groups can raise the alert; with a threshold of 1, two distinct titles
// trigger it.
var jitterAlert = (key.GroupKind is "folder" or "loose") && seriesNameCount > jitterThreshold;

// Picks the most frequent non-blank resolved name, ignoring case; on a tie the name seen first
// wins because OrderByDescending is stable, and no names yields null.
var commonSeriesName = groupRows
  .Select(row => row.ResolvedSeriesName)
  .Where(name => !string.IsNullOrWhiteSpace(name))
  .GroupBy(name => name!, StringComparer.OrdinalIgnoreCase)
  .OrderByDescending(grouped => grouped.Count())
  .Select(grouped => grouped.Key)
  .FirstOrDefault();

var commonDestinationPath = groupRows
  .Select(row => row.DestinationRelativePath)
  .Where(path => !string.IsNullOrWhiteSpace(path))
  .GroupBy(path => path!, StringComparer.OrdinalIgnoreCase)
  .OrderByDescending(grouped => grouped.Count())
  .Select(grouped => grouped.Key)
  .FirstOrDefault();

// The cast to int? makes an empty sequence yield null rather than series id 0.
var commonMatchedSeriesId = groupRows
  .Where(row => row.MatchedKavitaSeriesId.HasValue)
  .GroupBy(row => row.MatchedKavitaSeriesId!.Value)
  .OrderByDescending(grouped => grouped.Count())
  .Select(grouped => (int?)grouped.Key)
  .FirstOrDefault();

LibraryIngestFolderSeriesMap? folderMap = null;
// Only "folder" groups look up an admin folder map; other kinds always report no map.
if (key.GroupKind == "folder")
{
  folderMapByKey.TryGetValue((key.MappingId, key.TopFolder), out folderMap);
}

// The pending count merges "pending-match" and "pending-review"; a library missing from the
// dictionary is shown as "Library {id}".
return new IngestFolderGroup(
  key.MappingId,
  first.LibraryId,
  libraries.GetValueOrDefault(first.LibraryId)?.LibraryName ?? $"Library {first.LibraryId}",
  first.SourcePath,
  key.GroupKey,
  key.DisplayName,
  key.GroupKind,
  key.TopFolder,
  groupRows.Count,
  groupRows.Count(row => row.Status == "matched"),
  groupRows.Count(row => row.Status == "pending-match" || row.Status == "pending-review"),
  groupRows.Count(row => row.Status == "blocked"),
  groupRows.Count(row => row.Status == "failed"),
  groupRows.Count(row => row.Status == "imported"),
  seriesNameCount,
  jitterAlert,
  commonSeriesName,
  commonDestinationPath,
  groupRows.Any(row => row.RequiresNewSeriesFolder),
  folderMap is not null,
  folderMap?.SeriesName,
  commonMatchedSeriesId);
}

private static IQueryable<LibraryIngestItem> ApplyBrowseFilters(
  IQueryable<LibraryIngestItem> query,
  int? libraryId,
  string? searchTerm,
  bool onlyNewSeriesCandidates)
{
// The pattern skips null, zero and negative ids, which all mean every library.
if (libraryId is > 0)
{
  query = query.Where(item => item.LibraryIngestFolderMapping.LibraryId == libraryId.Value);
}

// Whitespace-only search text adds no filter; nullable columns are null-checked before Contains is
// applied to them.
if (!string.IsNullOrWhiteSpace(searchTerm))
{
  query = query.Where(item =>
    item.FileName.Contains(searchTerm) ||
    item.RelativePath.Contains(searchTerm) ||
    (item.ParsedTitle != null && item.ParsedTitle.Contains(searchTerm)) ||
    (item.NormalizedParsedTitle != null && item.NormalizedParsedTitle.Contains(searchTerm)) ||
    (item.ProposedSeriesName != null && item.ProposedSeriesName.Contains(searchTerm)) ||
    (item.MatchedKavitaSeriesName != null && item.MatchedKavitaSeriesName.Contains(searchTerm)) ||
    (item.MangaBakaTitle != null && item.MangaBakaTitle.Contains(searchTerm)) ||
    item.LibraryIngestFolderMapping.SourcePath.Contains(searchTerm));
}

if (onlyNewSeriesCandidates)
{
  query = query.Where(item => item.RequiresNewSeriesFolder);
}

return query;
}

/// <summary>
/// With all five flags set the query is returned untouched, which also keeps rows whose status is
/// none of the five known values; any narrower selection drops such rows, and all flags off returns
/// no rows.
/// </summary>
private static IQueryable<LibraryIngestItem> ApplyStatusFilters(
  IQueryable<LibraryIngestItem> query,
  bool includeMatched,
  bool includePending,
  bool includeBlocked,
  bool includeFailed,
  bool includeImported)
{
if (includeMatched &&
  includePending &&
  includeBlocked &&
  includeFailed &&
  includeImported)
{
  return query;
}

return query.Where(item =>
  (includeMatched && item.Status == "matched") ||
  (includePending && (item.Status == "pending-match" || item.Status == "pending-review")) ||
  (includeBlocked && item.Status == "blocked") ||
  (includeFailed && item.Status == "failed") ||
  (includeImported && item.Status == "imported"));
}

/// <summary>
/// In-memory counterpart of ApplyStatusFilters that must list the same statuses; unlike it, even
/// with every flag set an unknown or null status never matches.
/// </summary>
private static bool MatchesStatusFilter(
  string? status,
  bool includeMatched,
  bool includePending,
  bool includeBlocked,
  bool includeFailed,
  bool includeImported)
{
return
  (includeMatched && status == "matched") ||
  (includePending && (status == "pending-match" || status == "pending-review")) ||
  (includeBlocked && status == "blocked") ||
  (includeFailed && status == "failed") ||
  (includeImported && status == "imported");
}

/// <summary>
/// Loads a row with its folder mapping and refuses missing rows and rows whose status is "imported"
/// in any letter case.
/// </summary>
private async Task<(LibraryIngestItem Item, LibraryIngestFolderMapping Mapping, ResolvedLibraryMatchContext Context)> LoadEditableItemContextAsync(
int ingestItemId,
CancellationToken cancellationToken)
{
LibraryIngestItem? item = await _appContext.LibraryIngestItems
  .Include(current => current.LibraryIngestFolderMapping)
  .FirstOrDefaultAsync(current => current.Id == ingestItemId, cancellationToken);

if (item is null)
{
  throw new InvalidOperationException($"Ingest row #{ingestItemId} was not found.");
}

if (string.Equals(item.Status, "imported", StringComparison.OrdinalIgnoreCase))
{
  throw new InvalidOperationException("Imported ingest rows cannot be edited from review.");
}

LibraryIngestFolderMapping mapping = item.LibraryIngestFolderMapping;
// The context is built for this one mapping and looked up by its library id; a missing entry is an
// error.
Dictionary<int, ResolvedLibraryMatchContext> contexts = await BuildMatchContextsAsync(new[] { mapping }, cancellationToken);
if (!contexts.TryGetValue(mapping.LibraryId, out ResolvedLibraryMatchContext? context))
{
  throw new InvalidOperationException($"Could not load the matching context for library {mapping.LibraryId}.");
}

return (item, mapping, context);
}

private async Task<MatchResolution> ResolveSingleItemAsync(
LibraryIngestItem item,
LibraryIngestFolderMapping mapping,
ResolvedLibraryMatchContext context,
CancellationToken cancellationToken)
{
// Clears earlier match results first so nothing from a previous resolution survives if a later
// strategy returns early.
ResetMatchState(item);

// An admin folder map takes priority over every automatic match.
MatchResolution? folderMapResolution = TryResolveFolderSeriesMap(item, mapping, context);
if (folderMapResolution is not null)
{
  return folderMapResolution;
}

// When the item yields no prefix titles the MangaBaka service is not called and an empty lookup is
// used.
IReadOnlyList<string> parsedPrefixLookupTitles = BuildCorePrefixLookupTitles([item]);
IReadOnlyDictionary<string, IReadOnlyList<MangaBakaMetadataService.SeriesMetadataMatch>> parsedMetadataByPrefixTitle = parsedPrefixLookupTitles.Count == 0
? new Dictionary<string, IReadOnlyList<MangaBakaMetadataService.SeriesMetadataMatch>>()
: await _mangaBakaMetadataService.FindByNormalizedTitlesAsync(parsedPrefixLookupTitles, mapping.LibraryId, cancellationToken);
MatchResolution? parsedPrefixMetadataResolution = TryResolveDictionaryPrefix(item, mapping, context, parsedMetadataByPrefixTitle);

if (parsedPrefixMetadataResolution is not null)
{
  return parsedPrefixMetadataResolution;
}

MatchResolution? exactResolution = TryResolveExactMatch(item, mapping, context);
if (exactResolution is not null)
{
  // Without a normalized title there is nothing to search MangaBaka with, so the exact match is
  // returned as is.
  if (string.IsNullOrWhiteSpace(item.NormalizedParsedTitle))
  {
    return exactResolution;
  }

  // -1 is only the key used to read this single item's result back from the returned dictionary;
  // hints come from the exactly matched series.
  MangaBakaMetadataService.SeriesMetadataLookupItem exactLookupItem = BuildMangaBakaLookupItem(
    -1,
    item,
    mapping,
    GetMangaBakaHints(context, exactResolution.KavitaSeriesId));
  Dictionary<int, MangaBakaMetadataService.SeriesMetadataMatch> exactMetadataMatches = await _mangaBakaMetadataService.FindMatchesAsync([exactLookupItem], cancellationToken);
  return EnrichWithMangaBaka(exactResolution, exactMetadataMatches.GetValueOrDefault(-1));
}

if (string.IsNullOrWhiteSpace(item.NormalizedParsedTitle))
{
  return CreatePendingResolution("No parseable title was found in the file name.");
}

// No series is known here, so the lookup runs without hints and ResolveMangaBakaMatch decides the
// outcome.
MangaBakaMetadataService.SeriesMetadataLookupItem fallbackLookupItem = BuildMangaBakaLookupItem(
  -1,
  item,
  mapping,
  default);
Dictionary<int, MangaBakaMetadataService.SeriesMetadataMatch> fallbackMatches = await _mangaBakaMetadataService.FindMatchesAsync([fallbackLookupItem], cancellationToken);
return ResolveMangaBakaMatch(item, mapping, context, fallbackMatches.GetValueOrDefault(-1));
}

/// <summary>
/// Used for admin-chosen series ids; unlike TryCreateExistingSeriesResolution it throws when the id
/// is not in this library's context.
/// </summary>
private MatchResolution CreateManualSeriesResolution(LibraryIngestFolderMapping mapping, ResolvedLibraryMatchContext context, int kavitaSeriesId)
{
  MatchResolution? existingResolution = TryCreateExistingSeriesResolution(mapping, context, kavitaSeriesId);
  if (existingResolution is not null)
  {
    return existingResolution;
  }

  throw new InvalidOperationException($"Kavita series #{kavitaSeriesId} was not found in library {context.LibraryName}.");
}

private MatchResolution? TryCreateExistingSeriesResolution(LibraryIngestFolderMapping mapping, ResolvedLibraryMatchContext context, int kavitaSeriesId)
{
  // Take(2) is enough to tell one inventory candidate from several; only a single, unambiguous
  // candidate is used, otherwise the saved series list is tried.
  List<InventoryDestinationCandidate> inventoryCandidateMatches = context.InventoryCandidates
  .Where(candidate => candidate.KavitaSeriesId == kavitaSeriesId)
  .Take(2)
  .ToList();
  if (inventoryCandidateMatches.Count == 1)
  {
    return CreateInventoryResolution(
    inventoryCandidateMatches[0],
    mangaBakaMatch: null,
    AdminOverrideMatchMethod,
    AdminAliasSource);
  }

  KavitaSeriesCandidate? savedSeries = context.SeriesCandidates.FirstOrDefault(candidate => candidate.Series.Id == kavitaSeriesId);
  return savedSeries is null
  ? null
  : CreateSeriesResolution(mapping, savedSeries, mangaBakaMatch: null, matchMethod: AdminOverrideMatchMethod, matchConfidence: AdminAliasSource);
}

private MatchResolution? TryResolveFolderSeriesMap(
  LibraryIngestItem item,
  LibraryIngestFolderMapping mapping,
  ResolvedLibraryMatchContext context)
{
// No top folder or no map for (mapping id, top folder) returns null so the automatic strategies
// run.
string topFolder = GetTopFolderSegment(item.RelativePath);
if (string.IsNullOrEmpty(topFolder) ||
  !context.FolderSeriesMapByKey.TryGetValue((mapping.Id, topFolder), out LibraryIngestFolderSeriesMap? folderMap))
{
  return null;
}

// A mapped series id that is absent from the context falls through to a new-series proposal under
// the map's name.
if (folderMap.KavitaSeriesId is int kavitaSeriesId)
{
  MatchResolution? existingResolution = TryCreateExistingSeriesResolution(mapping, context, kavitaSeriesId);
  if (existingResolution is not null)
  {
    return existingResolution;
  }
}

// Overwrites the parsed titles so later steps and any saved alias use the admin folder name
// instead of the file-name parse.
item.ParsedTitle = folderMap.SeriesName;
item.NormalizedParsedTitle = NormalizeLookupName(folderMap.SeriesName);
return CreateNewSeriesResolution(mapping, context, mangaBakaMatch: null, proposedSeriesName: folderMap.SeriesName, matchConfidence: AdminAliasSource);
}

/// <summary>
/// Inserts or updates the alias keyed by library id and the trimmed normalized title; a blank title
/// throws before any query.
/// </summary>
private async Task UpsertTitleAliasAsync(
  LibraryIngestItem item,
  int libraryId,
  int kavitaSeriesId,
  string kavitaSeriesName,
  int userId,
  CancellationToken cancellationToken)
{
string? normalizedTitle = item.NormalizedParsedTitle?.Trim();
if (string.IsNullOrWhiteSpace(normalizedTitle))
{
  throw new InvalidOperationException("A normalized parsed title is required before saving an ingest alias.");
}

LibraryIngestTitleAlias? alias = await _appContext.LibraryIngestTitleAliases
  .FirstOrDefaultAsync(current => current.LibraryId == libraryId && current.NormalizedTitle == normalizedTitle, cancellationToken);

// One timestamp is shared so a new alias gets equal created and updated times.
DateTime timestamp = DateTime.UtcNow;
if (alias is null)
{
  alias = new LibraryIngestTitleAlias
  {
  LibraryId = libraryId,
  NormalizedTitle = normalizedTitle,
  CreatedAtUtc = timestamp
  };
  // The alias is only tracked by the context; the caller must save changes for it to persist.
  _appContext.LibraryIngestTitleAliases.Add(alias);
}

// Without a parsed title, the file name minus its extension serves as the raw example.
alias.RawTitleExample = item.ParsedTitle ?? Path.GetFileNameWithoutExtension(item.FileName);
alias.KavitaSeriesId = kavitaSeriesId;
alias.KavitaSeriesName = kavitaSeriesName;
alias.Source = AdminAliasSource;
alias.Confidence = "high";
alias.UpdatedAtUtc = timestamp;
alias.UpdatedByUserId = userId;
}
}
