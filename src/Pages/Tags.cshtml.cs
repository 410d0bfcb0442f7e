using System.Diagnostics;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Pages;

/// <summary>
/// The tag index: every non-genre tag grouped by its category, every genre in its own group, with
/// the number of the reader's visible series carrying each one.
/// </summary>
/// <remarks>
/// Counting runs against the <see cref="SeriesTagProjection"/> rows of the reader's libraries, with the
/// Safe Mode visibility check applied in C# when it is on. The catalog itself comes from the stored
/// tag catalog entries.
/// </remarks>
[Authorize]
public class TagsModel : PageModel
{
    private readonly AppDbContext _appContext;
    private readonly UserManager<AppUser> _userManager;
    private readonly LibraryAccessService _libraryAccessService;
    private readonly DiscoverProjectionService _projectionService;
    private readonly ILogger<TagsModel> _logger;

    public int TagCount { get; private set; }
    public int AccessibleSeriesCount { get; private set; }
    public List<TagGroup> Groups { get; private set; } = new();

    public TagsModel(AppDbContext appContext, UserManager<AppUser> userManager,
        LibraryAccessService libraryAccessService, DiscoverProjectionService projectionService, ILogger<TagsModel> logger)
    {
        _projectionService = projectionService;
        _appContext = appContext;
        _userManager = userManager;
        _libraryAccessService = libraryAccessService;
        _logger = logger;
    }

    public async Task<IActionResult> OnGetAsync()
    {
        var user = await _userManager.GetUserAsync(User);
        // Authorized but with no matching stored user, the page answers NotFound instead of an
        // empty index.
        if (user == null) return NotFound();

        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The tag rows are the projection's, so it is brought up to date first.
            await _projectionService.BuildIfStaleAsync(false, HttpContext.RequestAborted);
            var scope = await _libraryAccessService.ResolveScopeAsync(user.Id, HttpContext.RequestAborted);
            AccessibleSeriesCount = scope.AccessibleSeriesCount;
            // With no visible libraries the page renders with TagCount 0 and no groups, while
            // AccessibleSeriesCount is still set from the scope.
            if (scope.LibraryIds.Count == 0)
            {
                _logger.LogDebug("Tag index for user {UserId}: no visible libraries, nothing to group", user.Id);
                return Page();
            }

            var libraryIds = scope.LibraryIds.ToList();
            var countsBySlug = await GetCountsBySlugAsync(libraryIds, scope.SafeMode);
            // Taken before the catalog load so the log can report counting time separately from
            // the total.
            var countsElapsedMs = stopwatch.ElapsedMilliseconds;
            // No counts means nothing can show, so the catalog is not loaded.
            if (countsBySlug.Count == 0)
            {
                _logger.LogDebug(
                    "Tag index for user {UserId}: no tag counts across {LibraryCount} libraries in {ElapsedMs}ms (the tag projection is empty or does not cover these libraries)",
                    user.Id, libraryIds.Count, countsElapsedMs);
                return Page();
            }

            var catalog = await _appContext.SeriesTagCatalogEntries.AsNoTracking().ToListAsync(HttpContext.RequestAborted);

            // Slugs absent from the counts default to 0 and are dropped, so tags with no visible
            // series never appear, and TagCount covers only the tags shown.
            var existing = catalog
                .Select(entry => new TagListItem(entry.TagSlug, entry.DisplayName, entry.Kind == "genre", countsBySlug.GetValueOrDefault(entry.TagSlug)))
                .Where(item => item.SeriesCount > 0)
                .ToList();
            TagCount = existing.Count;

            var genres = existing
                .Where(item => item.IsGenre)
                .OrderByDescending(item => item.SeriesCount)
                .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Genres always come first as a single group; only the category groups after them are
            // sorted by name.
            Groups = genres.Count > 0 ? [new TagGroup("Genres", genres)] : [];

            Groups.AddRange(catalog
                .Where(entry => entry.Kind != "genre")
                .GroupBy(entry => string.IsNullOrWhiteSpace(entry.Category) ? "Other" : entry.Category)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => new TagGroup(group.Key, group
                    .Select(entry => new TagListItem(entry.TagSlug, entry.DisplayName, IsGenre: false, countsBySlug.GetValueOrDefault(entry.TagSlug)))
                    .Where(item => item.SeriesCount > 0)
                    .OrderByDescending(item => item.SeriesCount)
                    .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToList()))
                .Where(group => group.Tags.Count > 0));

            _logger.LogDebug(
                "Built the tag index for user {UserId} in {ElapsedMs}ms ({CountsMs}ms counting): {TagCount} tags in {GroupCount} groups from a {CatalogSize}-entry catalog, {LibraryCount} libraries, Safe Mode {SafeModeState}",
                user.Id, stopwatch.ElapsedMilliseconds, countsElapsedMs, TagCount, Groups.Count, catalog.Count,
                libraryIds.Count, scope.SafeMode.IsActive ? "on" : "off");
        }
        catch (OperationCanceledException) when (HttpContext.RequestAborted.IsCancellationRequested)
        {
            // The reader navigated away while the index was being built: nothing to render, nothing broken.
            _logger.LogWarning("Tag index for user {UserId} was abandoned by the client after {ElapsedMs}ms",
                user.Id, stopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            // Failures are logged and the page still renders, keeping whatever properties were set
            // before the error.
            _logger.LogError(ex, "Error building the tag index after {ElapsedMs}ms", stopwatch.ElapsedMilliseconds);
        }

        return Page();
    }

    /// <summary>
    /// Distinct visible series per tag slug, across the library projections. Unfiltered, that is a plain
    /// aggregate the database counts in one round-trip; with Safe Mode on it is the per-series
    /// <c>GroupBy(TagSlug).Count(distinct series)</c> shape, because an edge whose series fails
    /// the visibility check has to drop out of the count.
    /// </summary>
    private async Task<Dictionary<string, int>> GetCountsBySlugAsync(List<int> libraryIds, SafeModeFilter safeMode)
    {
        if (!safeMode.IsActive)
        {
            // With no filter the database groups and counts, returning one row per slug, so the
            // dictionary keys are unique.
            var rows = await _appContext.SeriesTagProjections.AsNoTracking()
                .Where(row => libraryIds.Contains(row.LibraryId))
                .GroupBy(row => row.TagSlug)
                .Select(group => new { TagSlug = group.Key, SeriesCount = group.Select(row => row.KavitaSeriesId).Distinct().Count() })
                .ToListAsync(HttpContext.RequestAborted);

            return rows.ToDictionary(row => row.TagSlug, row => row.SeriesCount, StringComparer.Ordinal);
        }

        // Safe Mode visibility is a C# check, so every series-tag edge of these libraries is
        // loaded and filtered in memory rather than counted by the database.
        var edges = await _appContext.SeriesTagProjections.AsNoTracking()
            .Where(row => libraryIds.Contains(row.LibraryId))
            .Select(row => new { row.TagSlug, row.KavitaSeriesId })
            .ToListAsync(HttpContext.RequestAborted);

        _logger.LogDebug("Counting tags the Safe Mode way: materialized {EdgeCount} series-tag edges across {LibraryCount} libraries",
            edges.Count, libraryIds.Count);

        return edges
            .Where(edge => safeMode.IsSeriesVisible(edge.KavitaSeriesId))
            .GroupBy(edge => edge.TagSlug, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(edge => edge.KavitaSeriesId).Distinct().Count(), StringComparer.Ordinal);
    }

    public sealed record TagGroup(string Title, IReadOnlyList<TagListItem> Tags);

    public sealed record TagListItem(string Slug, string DisplayName, bool IsGenre, int SeriesCount);
}
