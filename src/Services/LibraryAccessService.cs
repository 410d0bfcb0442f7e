/*
 * Works out which Kavita libraries and series a user may see, and runs reading-progress and
 * popularity queries inside that set. GetAccessibleLibrariesAsync returns every library to admins
 * and only granted ones to everyone else. ResolveScopeAsync narrows that list with the Safe Mode
 * filter, counts the series left and packages the result as a LibraryAccessScope. The query
 * methods take library ids and return an empty result without querying when given none. Popularity
 * matching needs a scope whose LibrariesById covers every library in its Libraries, which
 * ResolveScopeAsync guarantees by building both from one list.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;
using System.Text;

namespace KavitaDiscordWeb.Services;

public class LibraryAccessService
{
    private readonly KavitaDbContext _kavitaContext;
    private readonly KavitaAdminService _kavitaAdminService;
    private readonly SafeModeService _safeModeService;
    private readonly ILogger<LibraryAccessService> _logger;

    public LibraryAccessService(
        KavitaDbContext kavitaContext,
        KavitaAdminService kavitaAdminService,
        SafeModeService safeModeService,
        ILogger<LibraryAccessService> logger)
    {
        _kavitaContext = kavitaContext;
        _kavitaAdminService = kavitaAdminService;
        _safeModeService = safeModeService;
        _logger = logger;
    }

    public async Task<IReadOnlyList<Library>> GetAccessibleLibrariesAsync(
        int userId,
        CancellationToken cancellationToken = default)
    {
        // The admin flag decides whether grants are consulted at all; the full library table is
        // loaded in both cases.
        var isAdmin = await _kavitaAdminService.IsAdminUserAsync(userId, default);
        var libraries = await _kavitaContext.Libraries
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        if (isAdmin)
            return libraries;

        // For non-admins, only libraries with a matching grant row survive, so a user with no
        // grant rows gets an empty list.
        var grantedLibraryIds = await _kavitaContext.AppUserLibraries
            .AsNoTracking()
            .Where(access => access.UserId == userId)
            .Select(access => access.LibraryId)
            .ToListAsync(cancellationToken);
        // Duplicate grant rows for one library collapse here, so each library appears at most once
        // in the result.
        var grantedSet = grantedLibraryIds.ToHashSet();
        return libraries
            .Where(library => grantedSet.Contains(library.Id))
            .ToList();
    }

    public async Task<LibraryAccessScope> ResolveScopeAsync(
        int userId,
        CancellationToken cancellationToken = default)
    {
        var grantedLibraries = await GetAccessibleLibrariesAsync(userId, cancellationToken);
        var libraries = grantedLibraries.ToList();
        // The count is taken before Safe Mode filtering so the log can show how many granted
        // libraries were hidden, e.g. 3 of 5 visible.
        var grantedCount = libraries.Count;
        var safeMode = await _safeModeService.CreateFilterAsync(userId, cancellationToken);
        if (safeMode.IsActive)
            libraries = libraries.Where(library => safeMode.IsLibraryVisible(library.Id)).ToList();
        // The dictionary and the id set are built from the filtered list, so all three views in
        // the scope hold exactly the same libraries.
        var librariesById = libraries.ToDictionary(library => library.Id);
        var libraryIds = librariesById.Keys.ToHashSet();
        // When nothing is visible, the series count is 0 and no database query runs.
        var seriesCount = libraryIds.Count == 0
            ? 0
            : await _kavitaContext.Series
                .AsNoTracking()
                .CountAsync(series => libraryIds.Contains(series.LibraryId), cancellationToken);

        _logger.LogDebug(
            "Resolved library scope for user {UserId}: {LibraryCount} of {GrantedLibraryCount} granted libraries visible ({LibraryIds}), {SeriesCount} series, Safe Mode {SafeModeState}",
            userId, libraries.Count, grantedCount, string.Join(",", libraryIds), seriesCount, safeMode.IsActive ? "on" : "off");

        return new LibraryAccessScope(libraries, librariesById, libraryIds, seriesCount, safeMode);
    }

    public async Task<IReadOnlyList<int>> GetRecentlyReadSeriesIdsAsync(
        int userId,
        IReadOnlyCollection<int> libraryIds,
        int cap,
        CancellationToken cancellationToken = default)
    {
        // A non-positive cap or an empty library set yields an empty list without touching the
        // database.
        if (libraryIds.Count == 0 || cap <= 0)
            return Array.Empty<int>();

        var libraryIdList = libraryIds.ToList();
        // Progress rows with pages read are grouped per series and ranked by their newest
        // LastModified. For example, if series 7 has rows at t1 and t3, series 9 has a row at t2,
        // and cap is 1, the result is [7].
        return await _kavitaContext.AppUserProgresses
            .AsNoTracking()
            .Where(progress => progress.AppUserId == userId
                && progress.PagesRead > 0
                && libraryIdList.Contains(progress.Series.LibraryId))
            .GroupBy(progress => progress.SeriesId)
            .Select(group => new { SeriesId = group.Key, LastRead = group.Max(progress => progress.LastModified) })
            .OrderByDescending(item => item.LastRead)
            .Take(cap)
            .Select(item => item.SeriesId)
            .ToListAsync(cancellationToken);
    }

    public async Task<HashSet<int>> GetStartedSeriesIdsAsync(
        int userId,
        IReadOnlyCollection<int> libraryIds,
        CancellationToken cancellationToken = default)
    {
        if (libraryIds.Count == 0)
            return new HashSet<int>();

        var libraryIdList = libraryIds.ToList();
        // Distinct runs in the query, so a series with many chapter progress rows is returned
        // once; rows with zero pages read do not count as started.
        var startedSeriesIds = await _kavitaContext.AppUserProgresses
            .AsNoTracking()
            .Where(progress => progress.AppUserId == userId
                && progress.PagesRead > 0
                && libraryIdList.Contains(progress.Series.LibraryId))
            .Select(progress => progress.SeriesId)
            .Distinct()
            .ToListAsync(cancellationToken);
        return startedSeriesIds.ToHashSet();
    }

    /// <summary>
    /// Returns the ids of every series in the given libraries.
    /// </summary>
    public async Task<IReadOnlyList<int>> GetAccessibleSeriesIdsAsync(
        IReadOnlyCollection<int> libraryIds,
        CancellationToken cancellationToken = default)
    {
        if (libraryIds.Count == 0)
            return Array.Empty<int>();

        var libraryIdList = libraryIds.ToList();
        return await _kavitaContext.Series
            .AsNoTracking()
            .Where(series => libraryIdList.Contains(series.LibraryId))
            .Select(series => series.Id)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Matches popularity entries against the Kavita series reachable under the (already
    /// Safe-Mode-filtered) scope and returns the MangaBaka ids of entries that land in a
    /// compatible library.
    /// </summary>
    public async Task<HashSet<int>> GetCompatiblePopularityMatchesAsync(
        IReadOnlyCollection<DiscoverPopularityEntry> entries,
        LibraryAccessScope scope,
        CancellationToken cancellationToken = default)
    {
        if (entries.Count == 0 || scope.LibraryIds.Count == 0)
            return new HashSet<int>();

        // When several entries share a MangaBaka id, the first one wins for id-based matching.
        var entriesByMbId = entries
            .GroupBy(entry => entry.MangaBakaSeriesId)
            .ToDictionary(group => group.Key, group => group.First());
        // Entries whose titles normalize to null cannot match by name. An array is kept because
        // different entries can share a normalized title.
        var entriesByNormalized = entries
            .Select(entry => new { Entry = entry, NormalizedTitle = NormalizeForKavitaSearch(entry.Title) })
            .Where(item => item.NormalizedTitle is not null)
            .GroupBy(item => item.NormalizedTitle!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(item => item.Entry).ToArray(), StringComparer.Ordinal);
        var mangaBakaIds = entriesByMbId.Keys.ToList();
        var normalizedTitles = entriesByNormalized.Keys.ToList();
        // A library passes this coarse filter if it suits the type of any entry at all; each match
        // is checked against its own entry's type below.
        var compatibleLibraryIds = scope.Libraries
            .Where(library => entries.Any(entry =>
                KavitaLibraryTypes.IsCompatibleWithMangaBakaSeriesType(library.Type, entry.Type)))
            .Select(library => library.Id)
            .ToList();
        if (compatibleLibraryIds.Count == 0)
            return new HashSet<int>();

        // Fetch only the matched keys: a per-library fetch is unbounded for large manga libraries.
        var matchedSeries = await _kavitaContext.Series
            .AsNoTracking()
            .Where(series => compatibleLibraryIds.Contains(series.LibraryId)
                && ((series.MangaBakaId > 0 && mangaBakaIds.Contains(series.MangaBakaId))
                    || (series.NormalizedName != null && normalizedTitles.Contains(series.NormalizedName))))
            .Select(series => new { series.LibraryId, series.MangaBakaId, series.NormalizedName })
            .ToListAsync(cancellationToken);

        var matched = new HashSet<int>();
        foreach (var item in matchedSeries)
        {
            // This indexer throws if the scope's dictionary lacks a library listed in
            // scope.Libraries.
            var library = scope.LibrariesById[item.LibraryId];
            // A series with a positive MangaBaka id is matched only by that id. Even if it was
            // fetched because of its name, it never falls through to name matching.
            if (item.MangaBakaId > 0 && entriesByMbId.TryGetValue(item.MangaBakaId, out var byMangaBaka)
                && KavitaLibraryTypes.IsCompatibleWithMangaBakaSeriesType(library.Type, byMangaBaka.Type))
                matched.Add(byMangaBaka.MangaBakaSeriesId);
            // Name matching applies only to series without a MangaBaka id.
            if (item.MangaBakaId <= 0
                && item.NormalizedName is not null
                && entriesByNormalized.TryGetValue(item.NormalizedName, out var byName))
            {
                // Every entry sharing the normalized name and fitting the library type is
                // credited. For example, two entries titled "Berserk" with different types can
                // both match one series if the library accepts both types.
                foreach (var entry in byName.Where(entry =>
                    KavitaLibraryTypes.IsCompatibleWithMangaBakaSeriesType(library.Type, entry.Type)))
                {
                    matched.Add(entry.MangaBakaSeriesId);
                }
            }
        }

        return matched;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased with invariant culture, so "One-Piece!" becomes
    /// "onepiece". Null, blank or symbol-only input such as "!!!" returns null.
    /// </summary>
    internal static string? NormalizeForKavitaSearch(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        var builder = new StringBuilder(rawValue.Length);
        foreach (var character in rawValue)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        return builder.Length == 0 ? null : builder.ToString();
    }
}
