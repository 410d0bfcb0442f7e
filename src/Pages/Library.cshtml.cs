/*
 * Loads an authorized page that shows a reader the libraries in their access scope, either as
 * shelves or as a paged search-and-browse grid. OnGetAsync first resolves the user's access scope
 * and returns with empty page data when the user is missing, resolution throws or the scope holds
 * no libraries. A search, a library id or view=all selects the browse grid: filters are
 * normalized, per-library counts are built, paging is handed to LibraryBrowseService, and the
 * method returns there. Otherwise it builds the continue-reading, recently-added and per-library
 * shelves, each in its own try block so one failed shelf leaves the rest in place.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Pages;

[Authorize]
public class LibraryModel : PageModel
{
    /// <summary>
    /// Largest number of cards on one per-library shelf once the safe-mode filter has run.
    /// </summary>
    private const int ShelfCardCap = 30;
    private const int RecentlyAddedCap = 20;
    private const int ContinueReadingCap = 20;
    // /Library renders a bounded, read-only search/browse projection.
    private const int BrowsePageSize = 60;
    /// <summary>
    /// Multiplies the query limits while safe mode is active, because that filter runs in memory
    /// after the rows are loaded: 30 × 4 = 120 rows are read for a library shelf and 20 × 4 = 80
    /// for recently added, then cut back to 30 and 20.
    /// </summary>
    private const int SafeModeOverfetchFactor = 4;

    private readonly KavitaDbContext _kavitaContext;
    private readonly UserManager<AppUser> _userManager;
    private readonly LibraryAccessService _libraryAccessService;
    private readonly LibraryBrowseService _browseService;
    private readonly ILogger<LibraryModel> _logger;

    /// <summary>
    /// Taken from the access scope; LibraryNavigationSeriesCount falls back to it when no browse
    /// options were built.
    /// </summary>
    public int AccessibleSeriesCount { get; private set; }
    public int AccessibleLibraryCount { get; private set; }
    public List<BrowseShelf> Shelves { get; private set; } = new();
    public List<Library> AccessibleLibraries { get; private set; } = new();
    public List<LibraryBrowseOption> LibraryBrowseOptions { get; private set; } = new();

    /// <summary>
    /// Passed unchanged to the browse service; only its normalized form decides IsSearching.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "q")]
    public string? Query { get; set; }

    [BindProperty(SupportsGet = true, Name = "sort")]
    public string SelectedSort { get; set; } = "title";

    [BindProperty(SupportsGet = true, Name = "status")]
    public string SelectedStatus { get; set; } = "all";

    [BindProperty(SupportsGet = true, Name = "view")]
    public string? ViewMode { get; set; }

    [BindProperty(SupportsGet = true, Name = "library")]
    public int? SelectedLibraryId { get; set; }

    /// <summary>
    /// Raised to at least 1 before browsing, then replaced by the page the browse service reports.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "browsePage")]
    public int PageNumber { get; set; } = 1;

    public bool IsSearching { get; private set; }
    public bool IsAllSeriesView { get; private set; }
    public int BrowseResultCount { get; private set; }
    /// <summary>
    /// Example: 130 results at 60 per page give ceil(2.17) = 3 pages; zero results give zero pages,
    /// so HasNextPage is false.
    /// </summary>
    public int TotalPages => BrowseResultCount == 0 ? 0 : (int)Math.Ceiling(BrowseResultCount / (double)BrowsePageSize);
    /// <summary>
    /// Example: page 3 of 130 results starts at (3 − 1) × 60 + 1 = 121, and LastResultNumber is
    /// min(180, 130) = 130.
    /// </summary>
    public int FirstResultNumber => BrowseResultCount == 0 ? 0 : ((PageNumber - 1) * BrowsePageSize) + 1;
    public int LastResultNumber => Math.Min(PageNumber * BrowsePageSize, BrowseResultCount);
    public bool HasPreviousPage => PageNumber > 1;
    public bool HasNextPage => PageNumber < TotalPages;

    /// <summary>
    /// Built anew on each read; view=all is always set so page links stay in the browse grid even
    /// with no filters, and the current query, library, status and sort are carried along.
    /// </summary>
    public BrowsePagerModel Pager => new BrowsePagerModel()
    {
        PageName = "/Library",
        Page = PageNumber,
        TotalPages = TotalPages
    }
        .With("view", "all")
        .With("q", Query)
        .With("library", SelectedLibraryId?.ToString())
        .With("status", SelectedStatus)
        .With("sort", SelectedSort);

    /// <summary>
    /// A selected library does not count as a filter here; only search text or a status or sort
    /// other than the defaults does.
    /// </summary>
    public bool HasActiveBrowseFilters => IsSearching
        || !string.Equals(SelectedStatus, "all", StringComparison.Ordinal)
        || !string.Equals(SelectedSort, "title", StringComparison.Ordinal);

    public string SelectedLibraryName
    {
        get
        {
            if (!SelectedLibraryId.HasValue)
            {
                return "All libraries";
            }

            var library = LibraryBrowseOptions.FirstOrDefault(candidate => candidate.Id == SelectedLibraryId.Value);
            return library?.Name;
        }
    }

    /// <summary>
    /// In the browse grid this sums the per-library counts, which honor safe mode; on the shelf
    /// page no options exist and the scope's own count is used.
    /// </summary>
    public int LibraryNavigationSeriesCount => LibraryBrowseOptions.Count > 0
        ? LibraryBrowseOptions.Sum(library => library.SeriesCount)
        : AccessibleSeriesCount;

    public List<BrowseCard> BrowseResults { get; private set; } = new();

    public LibraryModel(
        KavitaDbContext kavitaContext,
        UserManager<AppUser> userManager,
        LibraryAccessService libraryAccessService,
        LibraryBrowseService browseService,
        ILogger<LibraryModel> logger)
    {
        _kavitaContext = kavitaContext;
        _userManager = userManager;
        _libraryAccessService = libraryAccessService;
        _browseService = browseService;
        _logger = logger;
    }

    public async Task OnGetAsync()
    {
        // Declared outside the try so the code after it can use them; each catch and early exit
        // returns, so they are assigned wherever they are read.
        AppUser? user;
        LibraryAccessScope accessScope;
        Dictionary<int, Library> shelfLibrariesById;
        HashSet<int> shelfLibraryIds;
        SafeModeFilter safeMode;

        try
        {
            user = await _userManager.GetUserAsync(User);
            // Without a user the page renders with all collections empty.
            if (user == null)
            {
                _logger.LogWarning("User not found while loading library browser");
                return;
            }

            accessScope = await _libraryAccessService.ResolveScopeAsync(user.Id);
            var accessibleLibraries = accessScope.Libraries.ToList();
            // ToDictionary throws on a repeated library id; the catch below then logs it and ends
            // the request.
            shelfLibrariesById = accessibleLibraries.ToDictionary(library => library.Id);
            shelfLibraryIds = accessScope.LibraryIds.ToHashSet();
            safeMode = accessScope.SafeMode;
            AccessibleLibraryCount = accessScope.LibraryIds.Count;
            AccessibleSeriesCount = accessScope.AccessibleSeriesCount;
            // This name-sorted list drives both the browse options and the per-library shelves.
            AccessibleLibraries = accessibleLibraries.OrderBy(library => library.Name).ToList();

            if (shelfLibraryIds.Count == 0)
            {
                return;
            }
        }
        catch (Exception accessEx)
        {
            _logger.LogError(accessEx, "Error resolving library access for the browser");
            return;
        }

        var normalizedQuery = LibraryBrowseService.NormalizeForSearch(Query);
        // A null result from NormalizeForSearch means there is no usable search text.
        IsSearching = normalizedQuery != null;
        IsAllSeriesView = string.Equals(ViewMode, "all", StringComparison.OrdinalIgnoreCase)
            || IsSearching
            || SelectedLibraryId.HasValue;

        if (IsAllSeriesView)
        {
            // Libraries outside the reader's scope cannot own a full-browser route.
            if (SelectedLibraryId.HasValue
                && !shelfLibraryIds.Contains(SelectedLibraryId.Value))
            {
                // The library filter is cleared, not rejected, so the request falls back to
                // browsing all libraries in scope.
                SelectedLibraryId = null;
            }

            // Normalized values are written back to the bound properties so the view, the pager
            // and HasActiveBrowseFilters see the same values the service gets.
            SelectedSort = LibraryBrowseService.NormalizeSort(SelectedSort);
            SelectedStatus = LibraryBrowseService.NormalizeStatus(SelectedStatus);
            PageNumber = Math.Max(1, PageNumber);

            try
            {
                // Library counts honor safe mode.
                IReadOnlyDictionary<int, int> countsByLibrary;
                // With safe mode active every series/library pair in scope is loaded and filtered
                // in memory; without it the grouping and counting run in the database.
                if (safeMode.IsActive)
                {
                    var eligibleIds = await _kavitaContext.Series
                        .AsNoTracking()
                        .Where(series => shelfLibraryIds.Contains(series.LibraryId))
                        .Select(series => new LibrarySeriesReference(series.Id, series.LibraryId))
                        .ToListAsync();
                    countsByLibrary = safeMode.FilterSeries(
                            eligibleIds,
                            series => series.SeriesId,
                            series => series.LibraryId)
                        .GroupBy(series => series.LibraryId)
                        .ToDictionary(group => group.Key, group => group.Count());
                }
                else
                {
                    countsByLibrary = await _kavitaContext.Series
                        .AsNoTracking()
                        .Where(series => shelfLibraryIds.Contains(series.LibraryId))
                        .GroupBy(series => series.LibraryId)
                        .Select(group => new { LibraryId = group.Key, Count = group.Count() })
                        .ToDictionaryAsync(
                            group => group.LibraryId,
                            group => group.Count);
                }

                // A library with no counted series gets 0 from GetValueOrDefault, and a missing
                // name falls back to "Library {id}".
                LibraryBrowseOptions = AccessibleLibraries.Select(library => new LibraryBrowseOption(
                    library.Id,
                    library.Name ?? $"Library {library.Id}",
                    countsByLibrary.GetValueOrDefault(library.Id),
                    LibraryBrowseService.SanitizeCssColor(library.PrimaryColor))).ToList();

                // RequestAborted lets the browse queries stop when the client disconnects.
                var result = await _browseService.BrowseAsync(new LibraryBrowseRequest(
                    user.Id,
                    accessScope,
                    Query,
                    SelectedLibraryId,
                    SelectedStatus,
                    SelectedSort,
                    PageNumber,
                    BrowsePageSize), HttpContext.RequestAborted);

                BrowseResults = result.Cards.ToList();
                BrowseResultCount = result.TotalCount;
                // Taking the page back from the service keeps the pager and result numbers matched
                // to the cards actually returned.
                PageNumber = result.Page;
            }
            catch (Exception browseEx)
            {
                // On failure the options, results and count may stay empty and the page still
                // renders; the log records the filters in use.
                _logger.LogError(
                    browseEx,
                    "Error browsing the full library for query {Query}, library {LibraryId}, status {Status}, sort {Sort}, page {Page}",
                    Query,
                    SelectedLibraryId,
                    SelectedStatus,
                    SelectedSort,
                    PageNumber);
            }

            // The browse grid never builds shelves.
            return;
        }

        try
        {
            // At most 20 recently read series ids, limited to libraries in scope.
            var shelfSeriesIds = await _libraryAccessService.GetRecentlyReadSeriesIdsAsync(user.Id, shelfLibraryIds, ContinueReadingCap);

            var continueIds = shelfSeriesIds.ToList();
            if (continueIds.Count > 0)
            {
                var seriesById = await _kavitaContext.Series
                    .AsNoTracking()
                    .Where(series => continueIds.Contains(series.Id))
                    .ToDictionaryAsync(series => series.Id);

                // Keeps the order of the recently read ids, drops ids with no series row, then
                // drops series hidden by safe mode; the ContainsKey check must come before the
                // indexer lookups.
                var cards = continueIds
                    .Where(id => seriesById.ContainsKey(id))
                    .Where(id => safeMode.IsSeriesVisible(id, seriesById[id].LibraryId))
                    .Select(id => BuildShelfCard(seriesById[id]))
                    .ToList();

                if (cards.Count > 0)
                {
                    Shelves.Add(new BrowseShelf
                    {
                        Title = "Continue reading",
                        Variant = ShelfVariant.Spotlight,
                        Cards = cards
                    });
                }
            }
        }
        catch (Exception continueEx)
        {
            _logger.LogError(continueEx, "Error building the continue-reading shelf");
        }

        try
        {
            // Over-fetch before the safe-mode filter so a filtered shelf can still fill up.
            var shelfSeries = await _kavitaContext.Series
                .AsNoTracking()
                .Where(series => shelfLibraryIds.Contains(series.LibraryId))
                .OrderByDescending(series => series.LastChapterAddedUtc)
                .ThenByDescending(series => series.CreatedUtc)
                .Take(safeMode.IsActive ? RecentlyAddedCap * SafeModeOverfetchFactor : RecentlyAddedCap)
                .ToListAsync();

            // Filtering comes before Take, so hidden series do not use up the 20 slots.
            var cards = safeMode.FilterSeries(
                    shelfSeries,
                    series => series.Id,
                    series => series.LibraryId)
                .Take(RecentlyAddedCap)
                .Select(BuildShelfCard)
                .ToList();

            if (cards.Count > 0)
            {
                Shelves.Add(new BrowseShelf
                {
                    Title = "Recently added",
                    Variant = ShelfVariant.Feature,
                    Cards = cards
                });
            }
        }
        catch (Exception recentEx)
        {
            _logger.LogError(recentEx, "Error building the recently-added shelf");
        }

        // One shelf per library the reader can actually see.
        foreach (var library in AccessibleLibraries.OrderBy(l => l.Name))
        {
            try
            {
                var librarySeries = await _kavitaContext.Series
                    .AsNoTracking()
                    .Where(series => series.LibraryId == library.Id)
                    .OrderBy(series => series.SortName ?? series.Name)
                    .Take(safeMode.IsActive ? ShelfCardCap * SafeModeOverfetchFactor : ShelfCardCap)
                    .ToListAsync();

                var cards = safeMode.FilterSeries(
                        librarySeries,
                        series => series.Id,
                        series => series.LibraryId)
                    .Take(ShelfCardCap)
                    .Select(BuildShelfCard)
                    .ToList();

                // Libraries whose series are all hidden or missing get no shelf.
                if (cards.Count == 0) continue;

                Shelves.Add(new BrowseShelf
                {
                    Title = library.Name ?? $"Library {library.Id}",
                    Variant = ShelfVariant.Standard,
                    BrowseLibraryId = library.Id,
                    Cards = cards
                });
            }
            catch (Exception libEx)
            {
                _logger.LogError(libEx, "Error building the shelf for library {LibraryId}", library.Id);
            }
        }

        // Local function that reads shelfLibrariesById; the series name falls back to
        // LocalizedName, then "Series {id}", and an unknown library to "Library {id}".
        BrowseCard BuildShelfCard(Series series) => new()
        {
            SeriesId = series.Id,
            Name = series.Name ?? series.LocalizedName ?? $"Series {series.Id}",
            CoverImage = series.CoverImage,
            LibraryName = shelfLibrariesById.GetValueOrDefault(series.LibraryId)?.Name ?? $"Library {series.LibraryId}",
            LibraryAccentColor = LibraryBrowseService.SanitizeCssColor(shelfLibrariesById.GetValueOrDefault(series.LibraryId)?.PrimaryColor)
        };
    }

    /// <summary>
    /// Used only for the safe-mode counts, so that query loads two integers per series instead of
    /// whole rows.
    /// </summary>
    private sealed record LibrarySeriesReference(int SeriesId, int LibraryId);
}
