/*
 * Shows the signed-in user's series that carry every requested tag, with search, status, sort and
 * paging, plus further tags that would narrow the list. OnGetAsync merges the slugs from three
 * query parameters and normalizes them. It looks them up in the tag catalog after refreshing the
 * projection, and intersects one projection read per tag into a set of series ids. That set goes
 * to the browse service for filtering and paging. The ids the browse service reports as matching
 * are then counted per tag to build refine options. The route helpers rebuild links from the same
 * selection and filter state.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;

namespace KavitaDiscordWeb.Pages;

// The shelf for one or more tags -- genres or themes -- keyed by MangaBaka catalog slugs.
// Matches come from the user's synced Kavita tag projection rows.
[Authorize]
public class TagModel : PageModel
{
    /// <summary>
    /// Cards per browse page, passed to the browse service as the page size.
    /// </summary>
    private const int BrowsePageSize = 60;
    /// <summary>
    /// Normalized slugs longer than this are skipped during parsing, not truncated.
    /// </summary>
    private const int MaxSlugLength = 200;
    /// <summary>
    /// Parsing stops once this many distinct slugs are collected; any later names in the request
    /// are ignored.
    /// </summary>
    private const int MaxSelectedTags = 12;
    /// <summary>
    /// Matching series ids are sent to the refine count query in batches of this size; 1000 ids,
    /// for example, become three queries of 400, 400 and 200.
    /// </summary>
    private const int FacetIdChunkSize = 400;

    private readonly AppDbContext _appContext;
    private readonly UserManager<AppUser> _userManager;
    private readonly LibraryAccessService _libraryAccessService;
    private readonly LibraryBrowseService _browseService;
    private readonly DiscoverProjectionService _projectionService;
    private readonly ILogger<TagModel> _logger;

    /// <summary>
    /// Query key for the comma-joined selection, shared by binding, the pager and both route
    /// helpers so links round-trip.
    /// </summary>
    internal const string SelectionRouteKey = "with";

    [BindProperty(SupportsGet = true, Name = SelectionRouteKey)]
    public string? TagsParameter { get; set; }

    /// <summary>
    /// Merged with the current selection parameter in ParseRequestedSlugs rather than replacing it.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "tags")]
    public string? LegacyTagsParameter { get; set; }

    /// <summary>
    /// A single tag name, merged after both comma-separated lists.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "slug")]
    public string? Slug { get; set; }

    [BindProperty(SupportsGet = true, Name = "q")]
    public string? Query { get; set; }

    /// <summary>
    /// Normalized by the browse service in OnGetAsync before use; "all" counts as the default and
    /// is left out of RouteWith links.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "status")]
    public string SelectedStatus { get; set; } = "all";

    [BindProperty(SupportsGet = true, Name = "sort")]
    public string SelectedSort { get; set; } = "title";

    /// <summary>
    /// Clamped to at least 1 on entry, then replaced by the page number the browse result reports.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "browsePage")]
    public int PageNumber { get; set; } = 1;

    public List<SelectedTag> SelectedTags { get; private set; } = [];
    public List<RefineOption> RefineOptions { get; private set; } = [];
    public List<string> UnknownTags { get; private set; } = [];
    public List<BrowseCard> Results { get; private set; } = [];
    public int ResultCount { get; private set; }
    public int TotalPages { get; private set; }
    public int FirstResultNumber { get; private set; }
    public int LastResultNumber { get; private set; }
    /// <summary>
    /// Series in scope that carry every selected tag, counted before search and status filters;
    /// ResultCount is the count after them.
    /// </summary>
    public int TaggedSeriesCount { get; private set; }

    public bool IsSearching => !string.IsNullOrWhiteSpace(Query);

    /// <summary>
    /// Uses the same defaults as RouteWith, so a filter counts as active exactly when RouteWith
    /// would carry it.
    /// </summary>
    public bool HasActiveFilters => IsSearching
        || !string.Equals(SelectedStatus, "all", StringComparison.Ordinal)
        || !string.Equals(SelectedSort, "title", StringComparison.Ordinal);

    // One selected tag keeps its category wording; combined tags use the shared heading language.
    public bool IsCombined => SelectedTags.Count > 1;

    /// <summary>
    /// Display names in request order, for example "Action + Romance" for two tags.
    /// </summary>
    public string Heading => string.Join(" + ", SelectedTags.Select(tag => tag.DisplayName));

    public string Kicker
    {
        get
        {
            // Two or more tags give, for example, "3 tags combined"; a single theme with category
            // "Setting" gives "Theme · Setting".
            if (IsCombined) return $"{SelectedTags.Count} tags combined";

            var selected = SelectedTags.FirstOrDefault();
            if (selected is null) return "Tag";
            if (selected.IsGenre) return "Genre";
            return string.IsNullOrWhiteSpace(selected.Category) ? "Theme" : $"Theme · {selected.Category}";
        }
    }

    /// <summary>
    /// Hands the pager the selection and all three filter values, defaults included, unlike
    /// RouteWith, which omits them.
    /// </summary>
    public BrowsePagerModel Pager => new BrowsePagerModel()
    {
        PageName = "/Tag",
        Page = PageNumber,
        TotalPages = TotalPages,
    }.With(SelectionRouteKey, JoinSlugs(SelectedTags.Select(tag => tag.Slug)))
        .With("q", Query)
        .With("status", SelectedStatus)
        .With("sort", SelectedSort);

    // A resolved tag of the selection, kept in the order it was requested.
    public sealed record SelectedTag(string Slug, string DisplayName, bool IsGenre, string? Category);

    // Another tag that would further narrow the current results. Counts come from the tag projection rows.
    public sealed record RefineOption(string Slug, string DisplayName, bool IsGenre, int SeriesCount);

    public TagModel(
        AppDbContext appContext,
        UserManager<AppUser> userManager,
        LibraryAccessService libraryAccessService,
        LibraryBrowseService browseService,
        DiscoverProjectionService projectionService,
        ILogger<TagModel> logger)
    {
        _projectionService = projectionService;
        _appContext = appContext;
        _userManager = userManager;
        _libraryAccessService = libraryAccessService;
        _browseService = browseService;
        _logger = logger;
    }

    /// <summary>
    /// Leaves the page number out, so a link built here falls back to the bound default of page 1.
    /// </summary>
    public Dictionary<string, string?> RouteWith(IEnumerable<string> slugs)
    {
        // The slug in the path is dropped, so a removed tag can't come back through it.
        var route = new Dictionary<string, string?> { ["slug"] = null };
        var selection = JoinSlugs(slugs);
        // An empty selection leaves the key out entirely instead of sending an empty value.
        if (!string.IsNullOrEmpty(selection)) route[SelectionRouteKey] = selection;
        if (!string.IsNullOrWhiteSpace(Query)) route["q"] = Query;
        if (!string.Equals(SelectedStatus, "all", StringComparison.Ordinal)) route["status"] = SelectedStatus;
        if (!string.Equals(SelectedSort, "title", StringComparison.Ordinal)) route["sort"] = SelectedSort;
        return route;
    }

    /// <summary>
    /// Keeps only the resolved selection, dropping query, status and sort.
    /// </summary>
    public Dictionary<string, string?> RouteForSelectionOnly() => new()
    {
        ["slug"] = null,
        [SelectionRouteKey] = JoinSlugs(SelectedTags.Select(tag => tag.Slug)),
    };

    public async Task<IActionResult> OnGetAsync()
    {
        var requested = ParseRequestedSlugs();
        // Nothing usable after normalization means there is no shelf to show.
        if (requested.Count == 0) return NotFound();

        SelectedSort = LibraryBrowseService.NormalizeSort(SelectedSort);
        SelectedStatus = LibraryBrowseService.NormalizeStatus(SelectedStatus);
        // Values such as 0 or -3 become 1.
        PageNumber = Math.Max(1, PageNumber);

        var user = await _userManager.GetUserAsync(User);
        if (user is null) return NotFound();

        // The catalog and tag rows are the projection's, so it is brought up to date first.
        await _projectionService.BuildIfStaleAsync(false, HttpContext.RequestAborted);
        // Slugs missing from the catalog are dropped; the page is not found only when none resolve.
        var catalog = await _appContext.SeriesTagCatalogEntries
            .AsNoTracking()
            .Where(entry => requested.Contains(entry.TagSlug))
            .ToListAsync(HttpContext.RequestAborted);
        // Ordinal keys match the ordinal dedup in ParseRequestedSlugs.
        var catalogBySlug = catalog.ToDictionary(entry => entry.TagSlug, StringComparer.Ordinal);
        UnknownTags = requested.Where(slug => !catalogBySlug.ContainsKey(slug)).ToList();
        // Walking the requested list rather than the catalog rows keeps the heading in request
        // order.
        SelectedTags = requested
            .Where(catalogBySlug.ContainsKey)
            .Select(slug => catalogBySlug[slug])
            .Select(entry => new SelectedTag(entry.TagSlug, entry.DisplayName, entry.Kind == "genre", entry.Category))
            .ToList();
        // Unknown slugs only fail the page when all of them are unknown; otherwise they are logged
        // and skipped.
        if (SelectedTags.Count == 0) return NotFound();
        if (UnknownTags.Count > 0)
        {
            _logger.LogDebug(
                "Tag page dropped {UnknownCount} slug(s) not in the catalog: {UnknownTags}",
                UnknownTags.Count, JoinSlugs(UnknownTags));
        }

        // Elapsed time is sampled after the intersection and after the browse call to split the
        // logged timings into phases.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var scope = await _libraryAccessService.ResolveScopeAsync(user.Id, HttpContext.RequestAborted);
            // The page still renders with its heading, but with no results or refine options.
            if (scope.LibraryIds.Count == 0)
            {
                _logger.LogDebug("Tag page for user {UserId}: no visible libraries, nothing to browse", user.Id);
                return Page();
            }

            // Materialized once so every per-tag query filters on the same library list.
            var libraryIds = scope.LibraryIds.ToList();

            // One indexed read per tag, intersected in memory.
            HashSet<int>? taggedSeriesIds = null;
            foreach (var tag in SelectedTags)
            {
                var slug = tag.Slug;
                var matched = await _appContext.SeriesTagProjections
                    .AsNoTracking()
                    .Where(row => row.TagSlug == slug && libraryIds.Contains(row.LibraryId))
                    .Select(row => row.KavitaSeriesId)
                    .Distinct()
                    .ToListAsync(HttpContext.RequestAborted);

                // The first tag seeds the set; each later tag narrows it.
                if (taggedSeriesIds is null)
                {
                    taggedSeriesIds = [.. matched];
                }
                else
                {
                    // For example, tag A matching {1,2,3} and tag B matching {2,3,4} leaves {2,3}.
                    taggedSeriesIds.IntersectWith(matched);
                }
                _logger.LogDebug(
                    "Tag {Slug} matched {TagMatchCount} series in scope; intersection now {RunningCount}",
                    slug, matched.Count, taggedSeriesIds.Count);

                // Intersections only shrink; once empty no further tag can bring results back.
                if (taggedSeriesIds.Count == 0) break;
            }

            TaggedSeriesCount = taggedSeriesIds?.Count ?? 0;
            var intersectElapsedMs = stopwatch.ElapsedMilliseconds;

            // The intersected ids go to the browse service, or an empty list when no set was
            // built.
            var result = await _browseService.BrowseAsync(
                new LibraryBrowseRequest(
                    user.Id,
                    scope,
                    Query,
                    null,
                    SelectedStatus,
                    SelectedSort,
                    PageNumber,
                    BrowsePageSize,
                    taggedSeriesIds?.ToList() ?? [],
                    true),
                HttpContext.RequestAborted);

            Results = result.Cards.ToList();
            ResultCount = result.TotalCount;
            // Taken from the result, so the pager and log show the page actually served rather
            // than the one requested.
            PageNumber = result.Page;
            TotalPages = result.TotalPages;
            FirstResultNumber = result.FirstResultNumber;
            LastResultNumber = result.LastResultNumber;
            var browseElapsedMs = stopwatch.ElapsedMilliseconds;

            // Built from the ids the browse result reports as matching; a null list yields no
            // options.
            RefineOptions = await BuildRefineOptionsAsync(
                result.MatchingSeriesIds ?? [],
                catalogBySlug);

            _logger.LogDebug(
                "Tag page {Tags} for user {UserId} in {ElapsedMs}ms " +
                "({IntersectMs}ms intersect, {BrowseMs}ms browse, {FacetMs}ms facets): " +
                "{TaggedCount} tagged, {ResultCount} after filters, page {Page}/{TotalPages}, " +
                "{RefineCount} refine options; " +
                "query {Query}, status {Status}, sort {Sort}",
                JoinSlugs(SelectedTags.Select(tag => tag.Slug)), user.Id, stopwatch.ElapsedMilliseconds,
                intersectElapsedMs, browseElapsedMs - intersectElapsedMs, stopwatch.ElapsedMilliseconds - browseElapsedMs,
                TaggedSeriesCount, ResultCount, PageNumber, TotalPages, RefineOptions.Count,
                string.IsNullOrWhiteSpace(Query) ? "(none)" : Query, SelectedStatus, SelectedSort);
        }
        catch (OperationCanceledException) when (HttpContext.RequestAborted.IsCancellationRequested)
        {
            // Reached only when the client aborted the request; a cancellation from any other
            // source falls to the general handler below.
            _logger.LogWarning(
                "Tag page {Tags} for user {UserId} was abandoned by the client after {ElapsedMs}ms",
                JoinSlugs(requested), user.Id, stopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            // The error is logged and the page still renders with whatever properties were set
            // before the failure.
            _logger.LogError(ex, "Error browsing the {Tags} tag page after {ElapsedMs}ms", JoinSlugs(requested), stopwatch.ElapsedMilliseconds);
        }

        return Page();
    }

    // Tag counts across the matching series, minus tags already selected. Tags every matching
    // series already carries are dropped, since adding them would not narrow the shelf.
    private async Task<List<RefineOption>> BuildRefineOptionsAsync(
        IReadOnlyList<int> matchingSeriesIds,
        Dictionary<string, SeriesTagCatalogEntry> alreadyResolved)
    {
        // With zero or one matching series, no further tag can narrow the list, since every
        // candidate would match all or none.
        if (matchingSeriesIds.Count <= 1) return [];

        var countsBySlug = new Dictionary<string, int>(StringComparer.Ordinal);
        // Chunking keeps each Contains list bounded.
        foreach (var chunkIds in matchingSeriesIds.Chunk(FacetIdChunkSize))
        {
            var chunk = chunkIds.ToList();
            // Distinct over the pair counts a series once per tag even if it has several
            // projection rows for that tag.
            var projectionRows = await _appContext.SeriesTagProjections
                .AsNoTracking()
                .Where(row => chunk.Contains(row.KavitaSeriesId))
                .Select(row => new { row.TagSlug, row.KavitaSeriesId })
                .Distinct()
                .ToListAsync(HttpContext.RequestAborted);
            foreach (var entry in projectionRows)
            {
                // GetValueOrDefault yields 0 for a slug seen for the first time.
                countsBySlug[entry.TagSlug] = countsBySlug.GetValueOrDefault(entry.TagSlug) + 1;
            }
        }

        var selectedSlugs = SelectedTags.Select(tag => tag.Slug).ToHashSet(StringComparer.Ordinal);
        // For 10 matching series, a tag counted 10 times is dropped and one counted 4 times is
        // kept.
        var candidateSlugs = SelectRefineSlugs(countsBySlug, matchingSeriesIds.Count, selectedSlugs);
        if (candidateSlugs.Count == 0) return [];

        // The caller's dictionary already holds the selected tags' entries; only the other
        // candidates are fetched, and they are added to that same dictionary.
        var missingSlugs = candidateSlugs.Select(pair => pair.Key).Where(slug => !alreadyResolved.ContainsKey(slug)).ToList();
        if (missingSlugs.Count > 0)
        {
            var fetched = await _appContext.SeriesTagCatalogEntries
                .AsNoTracking()
                .Where(entry => missingSlugs.Contains(entry.TagSlug))
                .ToListAsync(HttpContext.RequestAborted);
            foreach (var entry in fetched) alreadyResolved[entry.TagSlug] = entry;
        }

        // Candidates with no catalog entry are silently left out.
        return candidateSlugs
            .Where(pair => alreadyResolved.ContainsKey(pair.Key))
            .Select(pair =>
            {
                var tag = alreadyResolved[pair.Key];
                return new RefineOption(pair.Key, tag.DisplayName, tag.Kind == "genre", pair.Value);
            })
            // Popularity leads; among equal counts the label decides.
            .OrderByDescending(option => option.SeriesCount)
            .ThenBy(option => option.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // Counted slugs that are not selected and that some result still lacks. Pure, so it can be
    // tested without a database.
    internal static List<KeyValuePair<string, int>> SelectRefineSlugs(
        IReadOnlyDictionary<string, int> countsBySlug, int totalResults, IReadOnlySet<string> selectedSlugs) =>
        countsBySlug.Where(pair => !selectedSlugs.Contains(pair.Key) && pair.Value < totalResults).ToList();

    // Incoming values may be tag names rather than catalog slugs, so each one is normalized with the
    // shared slug rule before lookup.
    private List<string> ParseRequestedSlugs() =>
        ParseRequestedSlugs(TagsParameter, Slug, LegacyTagsParameter);

    /// <summary>
    /// Names are read in this order: the current list, the legacy list, then the single slug.
    /// Trimming and empty-entry removal mean "a, ,b" yields the two names "a" and "b".
    /// </summary>
    internal static List<string> ParseRequestedSlugs(string? tagsParameter, string? legacySlug, string? legacyTagsParameter = null)
    {
        // Current and legacy parameters merge, so `?tags=tag-a,tag-b` keeps its intersection.
        // Dedup runs after normalization, so a legacy and a current name for the same tag do not
        // double-intersect.
        IEnumerable<string> names = (tagsParameter ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Concat((legacyTagsParameter ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            .Concat(string.IsNullOrWhiteSpace(legacySlug) ? [] : [legacySlug]);
        // A list keeps first-seen order; the set decides duplicates after normalization.
        var requested = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            var normalized = MangaBakaTagSlug.From(name);
            // Names that do not normalize, are too long, or repeat an earlier slug are skipped
            // without counting toward the cap.
            if (normalized is null || normalized.Length > MaxSlugLength || !seen.Add(normalized)) continue;
            requested.Add(normalized);
            // Counts only accepted slugs, so skipped names do not use up the cap.
            if (requested.Count == MaxSelectedTags) break;
        }
        return requested;
    }

    /// <summary>
    /// Comma-joined in the order given; an empty sequence yields an empty string.
    /// </summary>
    private static string JoinSlugs(IEnumerable<string> slugs) => string.Join(",", slugs);
}
