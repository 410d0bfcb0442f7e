/*
 * Backs the signed-in user's Safe Mode content settings page. GET reads the stored preference and
 * hidden library IDs from SafeModeService, then loads rating coverage counts from
 * DiscoverSeriesProjections and the accessible libraries, each flagged if it is admin-hidden. POST
 * keeps only submitted library IDs the user can access, normalizes the rating ceiling and saves
 * both through SafeModeService. On success it redirects, so the TempData status appears on the
 * next GET; on failure it reloads the display data and re-renders with the posted values.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Pages.Settings;

[Authorize]
public class ContentModel : PageModel
{
    private readonly AppDbContext _appContext;
    private readonly SafeModeService _safeModeService;
    private readonly LibraryAccessService _libraryAccessService;
    private readonly UserManager<AppUser> _userManager;
    private readonly ILogger<ContentModel> _logger;

    [BindProperty]
    public bool SafeMode { get; set; }

    [BindProperty]
    public bool SafeModeHideUnrated { get; set; }

    [BindProperty]
    public string SafeModeMaxContentRating { get; set; }

    public IReadOnlyList<ContentRatingTier> ContentRatingTiers => ContentRatingLadder.SelectableTiers;

    public int RatedSeriesCount { get; set; }

    public int MatchedSeriesCount { get; set; }

    /// <summary>
    /// Adds up the series counts of every selectable tier ranked at or below the given ceiling. For
    /// example, tiers ranked 1, 2 and 3 with counts 5, 3 and 2 give 8 for a rank-2 ceiling. A tier
    /// missing from the dictionary counts as 0, so this returns 0 until LoadCoverageAsync has
    /// filled the counts.
    /// </summary>
    public int VisibleCountAtCeiling(string ceiling)
    {
        var ceilingRank = ContentRatingLadder.CeilingRankOf(ceiling);
        return ContentRatingLadder.SelectableTiers
            .Where(tier => ContentRatingLadder.CeilingRankOf(tier.Value) <= ceilingRank)
            .Sum(tier => SeriesCountByContentRating.GetValueOrDefault(tier.Value, 0));
    }

    [TempData]
    public string? StatusMessage { get; set; }

    [TempData]
    public bool IsError { get; set; }

    [BindProperty]
    public List<int> HiddenLibraryIds { get; set; } = [];

    public IReadOnlyList<SafeModeLibraryOption> LibraryOptions { get; private set; } = Array.Empty<SafeModeLibraryOption>();

    public IReadOnlyDictionary<string, int> SeriesCountByContentRating { get; private set; } =
        new Dictionary<string, int>();

    public ContentModel(
        AppDbContext appContext,
        SafeModeService safeModeService,
        LibraryAccessService libraryAccessService,
        UserManager<AppUser> userManager,
        ILogger<ContentModel> logger)
    {
        _appContext = appContext;
        _safeModeService = safeModeService;
        _libraryAccessService = libraryAccessService;
        _userManager = userManager;
        _logger = logger;
    }

    public async Task OnGetAsync()
    {
        var user = await _userManager.GetUserAsync(User);
        // With no resolved user the page renders with default property values and no coverage or
        // library data.
        if (user == null)
        {
            _logger.LogWarning("User not found");
            return;
        }

        var preference = await _safeModeService.GetPreferenceAsync(user.Id);
        SafeMode = preference.Enabled;
        SafeModeHideUnrated = preference.HideUnrated;
        SafeModeMaxContentRating = preference.MaxContentRating;
        var hiddenIds = await _safeModeService.GetUserHiddenLibraryIdsAsync(user.Id);
        HiddenLibraryIds = hiddenIds.ToList();
        await LoadCoverageAsync();
        await LoadLibraryOptionsAsync(user.Id);
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            StatusMessage = "User not found";
            IsError = true;
            // Only coverage is reloaded here, because there is no user ID to look up libraries
            // with, so LibraryOptions stays empty.
            await LoadCoverageAsync();
            return Page();
        }

        var accessibleIds = (await _libraryAccessService.GetAccessibleLibrariesAsync(user.Id))
            .Select(library => library.Id)
            .ToHashSet();
        // Discards submitted IDs for libraries the user cannot access, so only accessible
        // libraries are ever saved as hidden.
        var hiddenLibraryIds = HiddenLibraryIds.Where(accessibleIds.Contains).ToList();
        var normalizedCeiling = ContentRatingLadder.NormalizeCeiling(SafeModeMaxContentRating);
        // Writes the normalized ceiling back so that, if saving fails and the page re-renders, it
        // shows the value that was actually submitted for saving.
        SafeModeMaxContentRating = normalizedCeiling;

        try
        {
            await _safeModeService.SetPreferenceAsync(
                user.Id,
                new SafeModePreference(SafeMode, SafeModeHideUnrated, normalizedCeiling));
            await _safeModeService.SetUserHiddenLibrariesAsync(user.Id, hiddenLibraryIds);

            StatusMessage = "Content settings saved.";
            IsError = false;
            _logger.LogInformation("Safe Mode settings updated for user {UserId}", user.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving Safe Mode settings for user {UserId}", user.Id);
            StatusMessage = "An error occurred while saving settings. Please try again.";
            IsError = true;
            // Bound form values are kept as posted; only the display-only data is rebuilt before
            // re-rendering.
            await LoadCoverageAsync();
            await LoadLibraryOptionsAsync(user.Id);
            return Page();
        }

        // Redirecting after a successful save lets the following GET reload from storage, with the
        // status message carried in TempData.
        return RedirectToPage();
    }

    private async Task LoadCoverageAsync()
    {
        MatchedSeriesCount = await _appContext.DiscoverSeriesProjections.CountAsync();
        RatedSeriesCount = await _appContext.DiscoverSeriesProjections
            .CountAsync(row => row.ContentRating != null);
        // Rows with no content rating are excluded, so the keys cover rated values only.
        // Subtracting RatedSeriesCount from MatchedSeriesCount gives the number of unrated series.
        SeriesCountByContentRating = await _appContext.DiscoverSeriesProjections
            .AsNoTracking()
            .Where(row => row.ContentRating != null)
            .GroupBy(row => row.ContentRating!)
            .Select(group => new { group.Key, Count = group.Count() })
            .ToDictionaryAsync(item => item.Key, item => item.Count);
    }

    private async Task LoadLibraryOptionsAsync(int userId)
    {
        var libraries = await _libraryAccessService.GetAccessibleLibrariesAsync(userId);
        if (libraries.Count == 0)
        {
            LibraryOptions = Array.Empty<SafeModeLibraryOption>();
            return;
        }

        var libraryIds = libraries.Select(library => library.Id).ToList();
        // Collects the accessible libraries that have a path mapping flagged HideInSafeMode; the
        // set collapses duplicates when a library has several mappings.
        var adminHidden = (await _appContext.LibraryPathMappings
            .AsNoTracking()
            .Where(mapping => mapping.HideInSafeMode && libraryIds.Contains(mapping.LibraryId))
            .Select(mapping => mapping.LibraryId)
            .ToListAsync())
            .ToHashSet();

        LibraryOptions = libraries
            .OrderBy(library => library.Name)
            .Select(library => new SafeModeLibraryOption(
                library.Id,
                library.Name ?? $"Library {library.Id}",
                KavitaLibraryTypes.Format(library.Type),
                adminHidden.Contains(library.Id)))
            .ToList();
    }
}
