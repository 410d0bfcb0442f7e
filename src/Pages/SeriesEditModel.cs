/*
 * Backs an admin-only page that shows and changes how one series is matched to external metadata
 * from MangaBaka, Comics.org or ComicVine. On GET, the page looks up the series and its library,
 * asks the provider selection service which provider is active for that library, and loads only
 * that provider's match, and for Comics.org and ComicVine also its candidate list. Each POST
 * handler first passes the admin check, then sets, clears or resets a manual override through the
 * matching resolver. It records the outcome in TempData and redirects, so the next GET reloads the
 * page with fresh state. Load and mutation failures are logged and shown rather than thrown.
 */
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
/// [Authorize] only requires a signed-in user; every handler also calls RequireAdminAsync, so a
/// signed-in user who is not a Kavita admin gets Forbid.
/// </summary>
[Authorize]
public class SeriesEditModel : PageModel
{
    private readonly KavitaDbContext _kavitaContext;
    private readonly MangaBakaMetadataService _mangaBakaMetadataService;
    private readonly SeriesMangaBakaResolver _mangaBakaResolver;
    private readonly ComicsOrgMetadataService _comicsOrgMetadataService;
    private readonly SeriesComicsOrgResolver _comicsOrgResolver;
    private readonly CvDumpMetadataService _cvDumpMetadataService;
    private readonly SeriesCvDumpResolver _cvDumpResolver;
    private readonly LibraryProviderSelectionService _libraryProviderSelectionService;
    private readonly UserManager<AppUser> _userManager;
    private readonly KavitaAdminService _kavitaAdminService;
    private readonly ILogger<SeriesEditModel> _logger;

    public SeriesEditModel(
        KavitaDbContext kavitaContext,
        MangaBakaMetadataService mangaBakaMetadataService,
        SeriesMangaBakaResolver mangaBakaResolver,
        ComicsOrgMetadataService comicsOrgMetadataService,
        SeriesComicsOrgResolver comicsOrgResolver,
        CvDumpMetadataService cvDumpMetadataService,
        SeriesCvDumpResolver cvDumpResolver,
        LibraryProviderSelectionService libraryProviderSelectionService,
        UserManager<AppUser> userManager,
        KavitaAdminService kavitaAdminService,
        ILogger<SeriesEditModel> logger)
    {
        _kavitaContext = kavitaContext;
        _mangaBakaMetadataService = mangaBakaMetadataService;
        _mangaBakaResolver = mangaBakaResolver;
        _comicsOrgMetadataService = comicsOrgMetadataService;
        _comicsOrgResolver = comicsOrgResolver;
        _cvDumpMetadataService = cvDumpMetadataService;
        _cvDumpResolver = cvDumpResolver;
        _libraryProviderSelectionService = libraryProviderSelectionService;
        _userManager = userManager;
        _kavitaAdminService = kavitaAdminService;
        _logger = logger;
    }

    /// <summary>
    /// Bound on GET and POST; the redirects pass it back as the "id" route value, so it survives
    /// the post/redirect/get round trip.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int Id { get; set; }

    /// <summary>
    /// Kept as a string so that blank or non-numeric input reaches the handler, where it is parsed
    /// and rejected with a readable message instead of a model-binding error.
    /// </summary>
    [BindProperty]
    public string? OverrideMangaBakaSeriesId { get; set; }

    /// <summary>
    /// Picks the redirect target in RedirectAfterMutation, so the same handlers can be posted from
    /// this page or from the series detail page.
    /// </summary>
    [BindProperty]
    public bool ReturnToDetails { get; set; }

    [BindProperty]
    public string? OverrideComicsOrgSeriesId { get; set; }

    [BindProperty]
    public string? OverrideCvDumpVolumeId { get; set; }

    /// <summary>
    /// These display properties stay at their defaults unless OnGetAsync fills them; POST handlers
    /// redirect and never render them.
    /// </summary>
    public MetadataProvider Provider { get; private set; }
    public string SeriesName { get; private set; } = string.Empty;
    public string LibraryName { get; private set; } = string.Empty;
    public string MetadataSourceName { get; private set; } = string.Empty;
    public MangaBakaMetadataService.SeriesMetadataMatch? MangaBaka { get; private set; }
    public MangaBakaMatchSource MangaBakaSource { get; private set; } = MangaBakaMatchSource.None;
    /// <summary>
    /// Set only when the resolution source is ManualOverride, so it stays null for automatic
    /// matches even when MangaBaka has a value.
    /// </summary>
    public int? OverriddenMangaBakaSeriesId { get; private set; }
    /// <summary>
    /// Derived from the source rather than from OverriddenMangaBakaSeriesId, so a manual override
    /// can count as present even if its ID is null.
    /// </summary>
    public bool HasMangaBakaOverride => MangaBakaSource == MangaBakaMatchSource.ManualOverride;
    public MangaBakaMetadataService.SeriesMetadataMatch? Comic { get; private set; }
    public ComicsOrgMatchSource ComicSource { get; private set; } = ComicsOrgMatchSource.None;
    /// <summary>
    /// Defaults to an empty list so the page can enumerate it when the provider is not Comics.org
    /// or loading failed.
    /// </summary>
    public IReadOnlyList<ComicsOrgMetadataService.ComicsOrgCandidate> ComicCandidates { get; private set; } =
        [];
    public int? OverriddenComicsOrgSeriesId { get; private set; }
    public bool HasComicOverride => ComicSource == ComicsOrgMatchSource.ManualOverride;
    public MangaBakaMetadataService.SeriesMetadataMatch? Cv { get; private set; }
    public CvDumpMatchSource CvSource { get; private set; } = CvDumpMatchSource.None;
    public IReadOnlyList<CvDumpMetadataService.CvDumpCandidate> CvCandidates { get; private set; } = [];
    public int? OverriddenCvVolumeId { get; private set; }
    public bool HasCvOverride => CvSource == CvDumpMatchSource.ManualOverride;

    public async Task<IActionResult> OnGetAsync()
    {
        var (_, adminResult) = await RequireAdminAsync();
        if (adminResult is not null)
            return adminResult;

        var series = await _kavitaContext.Series
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == Id);

        if (series is null)
            return NotFound();

        // Falls back in order: Name, then LocalizedName, then a synthetic label; with both names
        // null and Id 42 this gives "Series 42".
        SeriesName = series.Name ?? series.LocalizedName ?? $"Series {series.Id}";

        var library = await _kavitaContext.Libraries
            .AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == series.LibraryId);
        LibraryName = library?.Name ?? $"Library {series.LibraryId}";

        // A missing library row passes -1 as the type; the selection service decides what that
        // means.
        Provider = await _libraryProviderSelectionService.GetActiveProviderAsync(
            series.LibraryId,
            library?.Type ?? -1,
            HttpContext.RequestAborted);

        MetadataSourceName = KavitaLibraryTypes.GetDatabaseName(Provider);

        // Only one provider is loaded per request; a provider value with no case here leaves all
        // match properties at their defaults and still renders the page.
        switch (Provider)
        {
            case Models.MetadataProvider.MangaBaka:
                await LoadMangaBakaAsync(series.Id, series.LibraryId);
                break;
            case Models.MetadataProvider.ComicsOrg:
                await LoadComicsOrgAsync(series.Id);
                break;
            case Models.MetadataProvider.CvDump:
                await LoadCvDumpAsync(series.Id);
                break;
        }

        return Page();
    }

    /// <summary>
    /// Steps run in order inside one try, so an exception after CvSource is assigned leaves the
    /// source set but Cv and CvCandidates unset; the page renders with that partial state and a
    /// logged warning.
    /// </summary>
    private async Task LoadCvDumpAsync(int seriesId)
    {
        try
        {
            var resolution = await _cvDumpResolver.ResolveOneAsync(seriesId, HttpContext.RequestAborted);
            CvSource = resolution.Source;
            if (resolution.Source == CvDumpMatchSource.ManualOverride)
                OverriddenCvVolumeId = resolution.VolumeId;
            if (resolution.HasMatch)
            {
                // HasMatch is taken to mean VolumeId has a value, hence the null-forgiving Value.
                var matches = await _cvDumpMetadataService.GetVolumeByIdsAsync(
                    new[] { resolution.VolumeId!.Value }, HttpContext.RequestAborted);
                // The TryGetValue result is ignored: if the volume ID is absent from the returned
                // dictionary, match is null and Cv ends up null even though a match was resolved.
                matches.TryGetValue(resolution.VolumeId.Value, out var match);
                Cv = match;
            }

            // Candidates are fetched whether or not a match exists, so an admin can pick one when
            // nothing matched automatically.
            CvCandidates = await _cvDumpResolver.GetCandidatesAsync(seriesId, HttpContext.RequestAborted);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load ComicVine metadata for series {SeriesId}", seriesId);
        }
    }

    private async Task LoadMangaBakaAsync(int seriesId, int libraryId)
    {
        try
        {
            var resolution = await _mangaBakaResolver.ResolveOneAsync(seriesId, HttpContext.RequestAborted);
            MangaBakaSource = resolution.Source;
            if (resolution.Source == MangaBakaMatchSource.ManualOverride)
                OverriddenMangaBakaSeriesId = resolution.MangaBakaSeriesId;

            // Unlike the other two loaders, this returns early with no match, and MangaBaka has no
            // candidate list at all.
            if (!resolution.HasMatch)
                return;

            // This lookup takes the library ID in addition to the series ID list, unlike the
            // Comics.org and ComicVine lookups.
            var matches = await _mangaBakaMetadataService.GetSeriesByIdsAsync(
                new[] { resolution.MangaBakaSeriesId!.Value },
                libraryId,
                HttpContext.RequestAborted);
            if (matches.TryGetValue(resolution.MangaBakaSeriesId.Value, out var match))
                MangaBaka = match;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load MangaBaka metadata for series {SeriesId}", seriesId);
        }
    }

    private async Task LoadComicsOrgAsync(int seriesId)
    {
        try
        {
            var resolution = await _comicsOrgResolver.ResolveOneAsync(seriesId, HttpContext.RequestAborted);
            ComicSource = resolution.Source;
            if (resolution.Source == ComicsOrgMatchSource.ManualOverride)
                OverriddenComicsOrgSeriesId = resolution.ComicsOrgSeriesId;

            if (resolution.HasMatch)
            {
                // includeIssues: false requests only series-level data for this page.
                var matches = await _comicsOrgMetadataService.GetSeriesByIdsAsync(
                    new[] { resolution.ComicsOrgSeriesId!.Value }, includeIssues: false,
                    HttpContext.RequestAborted);
                matches.TryGetValue(resolution.ComicsOrgSeriesId.Value, out var match);
                Comic = match;
            }

            ComicCandidates = await _comicsOrgResolver.GetCandidatesAsync(seriesId, HttpContext.RequestAborted);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load Comics.org metadata for series {SeriesId}", seriesId);
        }
    }

    /// <summary>
    /// Sets a MangaBaka manual override from the typed ID; admin and existence checks run before
    /// any parsing, so a missing series returns 404 rather than a status message.
    /// </summary>
    public async Task<IActionResult> OnPostSetOverrideAsync()
    {
        var (user, adminResult) = await RequireAdminAsync();
        if (adminResult is not null)
            return adminResult;

        if (!await SeriesExistsAsync(Id))
            return NotFound();

        try
        {
            // Trims before parsing, so " 17 " becomes 17. Null, empty, non-numeric, 0 and negative
            // values all fail here.
            if (!int.TryParse(OverrideMangaBakaSeriesId?.Trim(), out var mangaBakaSeriesId) ||
                mangaBakaSeriesId <= 0)
            {
                // Thrown only to reach the catch below, which turns the message into the page's
                // error text.
                throw new InvalidOperationException(
                    "Enter a valid positive MangaBaka series ID to apply an override.");
            }

            await _mangaBakaResolver.SetOverrideAsync(
                Id,
                mangaBakaSeriesId,
                user.Id,
                HttpContext.RequestAborted);

            // TempData survives exactly one redirect, which is how the status reaches the page
            // rendered by the following GET.
            TempData["SeriesEditStatus"] = $"Applied MangaBaka override #{mangaBakaSeriesId}.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to apply MangaBaka override for series {SeriesId}", Id);
            TempData["SeriesEditError"] = ex.Message;
        }

        return RedirectAfterMutation();
    }

    /// <summary>
    /// The success message describes the result as no MangaBaka match being shown for this series;
    /// the acting user's ID is passed along with the series ID.
    /// </summary>
    public async Task<IActionResult> OnPostClearOverrideAsync()
    {
        var (user, adminResult) = await RequireAdminAsync();
        if (adminResult is not null)
            return adminResult;

        if (!await SeriesExistsAsync(Id))
            return NotFound();

        try
        {
            await _mangaBakaResolver.ClearOverrideAsync(Id, user.Id, HttpContext.RequestAborted);
            TempData["SeriesEditStatus"] = "Forced this series to show no MangaBaka match.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear MangaBaka match for series {SeriesId}", Id);
            TempData["SeriesEditError"] = ex.Message;
        }

        return RedirectAfterMutation();
    }

    /// <summary>
    /// Unlike set and clear, reset runs without the SeriesExistsAsync check and does not pass a
    /// user ID to the resolver.
    /// </summary>
    public async Task<IActionResult> OnPostResetOverrideAsync()
    {
        var (_, adminResult) = await RequireAdminAsync();
        if (adminResult is not null)
            return adminResult;

        try
        {
            await _mangaBakaResolver.ResetOverrideAsync(Id, HttpContext.RequestAborted);
            TempData["SeriesEditStatus"] = "Returned this series to automatic MangaBaka matching.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to reset MangaBaka override for series {SeriesId}", Id);
            TempData["SeriesEditError"] = ex.Message;
        }

        return RedirectAfterMutation();
    }

    /// <summary>
    /// Same flow as the MangaBaka set handler, but for Comics.org. The ID can come from a chosen
    /// candidate or from typed input, as the error text suggests.
    /// </summary>
    public async Task<IActionResult> OnPostSetComicOverrideAsync()
    {
        var (user, adminResult) = await RequireAdminAsync();
        if (adminResult is not null) return adminResult;
        if (!await SeriesExistsAsync(Id)) return NotFound();

        try
        {
            if (!int.TryParse(OverrideComicsOrgSeriesId?.Trim(), out var comicsOrgSeriesId) ||
                comicsOrgSeriesId <= 0)
            {
                throw new InvalidOperationException(
                    "Choose a candidate or enter a valid positive Comics.org series ID.");
            }

            await _comicsOrgResolver.SetOverrideAsync(
                Id, comicsOrgSeriesId, user.Id, HttpContext.RequestAborted);
            TempData["SeriesEditStatus"] = $"Linked this series to Comics.org #{comicsOrgSeriesId}.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to apply Comics.org override for series {SeriesId}", Id);
            TempData["SeriesEditError"] = ex.Message;
        }

        return RedirectAfterMutation();
    }

    /// <summary>
    /// Comics.org counterpart of OnPostClearOverrideAsync; the success message says the series will
    /// show no Comics.org match.
    /// </summary>
    public async Task<IActionResult> OnPostClearComicOverrideAsync()
    {
        var (user, adminResult) = await RequireAdminAsync();
        if (adminResult is not null) return adminResult;
        if (!await SeriesExistsAsync(Id)) return NotFound();

        try
        {
            await _comicsOrgResolver.ClearOverrideAsync(Id, user.Id, HttpContext.RequestAborted);
            TempData["SeriesEditStatus"] = "Forced this series to show no Comics.org match.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear Comics.org match for series {SeriesId}", Id);
            TempData["SeriesEditError"] = ex.Message;
        }

        return RedirectAfterMutation();
    }

    /// <summary>
    /// Like the MangaBaka reset, this skips the existence check and the user ID.
    /// </summary>
    public async Task<IActionResult> OnPostResetComicOverrideAsync()
    {
        var (_, adminResult) = await RequireAdminAsync();
        if (adminResult is not null) return adminResult;

        try
        {
            await _comicsOrgResolver.ResetOverrideAsync(Id, HttpContext.RequestAborted);
            TempData["SeriesEditStatus"] = "Returned this series to automatic Comics.org matching.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to reset Comics.org override for series {SeriesId}", Id);
            TempData["SeriesEditError"] = ex.Message;
        }

        return RedirectAfterMutation();
    }

    /// <summary>
    /// ComicVine counterpart of the set handlers. The value is a volume ID, checked against the
    /// same rule of a trimmed positive int.
    /// </summary>
    public async Task<IActionResult> OnPostSetCvOverrideAsync()
    {
        var (user, adminResult) = await RequireAdminAsync();
        if (adminResult is not null) return adminResult;
        if (!await SeriesExistsAsync(Id)) return NotFound();

        try
        {
            if (!int.TryParse(OverrideCvDumpVolumeId?.Trim(), out var volumeId) || volumeId <= 0)
            {
                throw new InvalidOperationException(
                    "Choose a candidate or enter a valid positive ComicVine volume ID.");
            }

            await _cvDumpResolver.SetOverrideAsync(Id, volumeId, user.Id, HttpContext.RequestAborted);
            TempData["SeriesEditStatus"] = $"Linked this series to ComicVine volume #{volumeId}.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to apply ComicVine override for series {SeriesId}", Id);
            TempData["SeriesEditError"] = ex.Message;
        }

        return RedirectAfterMutation();
    }

    /// <summary>
    /// ComicVine counterpart of the clear handlers; it passes the acting user's ID to the resolver.
    /// </summary>
    public async Task<IActionResult> OnPostClearCvOverrideAsync()
    {
        var (user, adminResult) = await RequireAdminAsync();
        if (adminResult is not null) return adminResult;
        if (!await SeriesExistsAsync(Id)) return NotFound();

        try
        {
            await _cvDumpResolver.ClearOverrideAsync(Id, user.Id, HttpContext.RequestAborted);
            TempData["SeriesEditStatus"] = "Forced this series to show no ComicVine match.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear ComicVine match for series {SeriesId}", Id);
            TempData["SeriesEditError"] = ex.Message;
        }

        return RedirectAfterMutation();
    }

    /// <summary>
    /// ComicVine counterpart of the reset handlers, with no existence check.
    /// </summary>
    public async Task<IActionResult> OnPostResetCvOverrideAsync()
    {
        var (_, adminResult) = await RequireAdminAsync();
        if (adminResult is not null) return adminResult;

        try
        {
            await _cvDumpResolver.ResetOverrideAsync(Id, HttpContext.RequestAborted);
            TempData["SeriesEditStatus"] = "Returned this series to automatic ComicVine matching.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to reset ComicVine override for series {SeriesId}", Id);
            TempData["SeriesEditError"] = ex.Message;
        }

        return RedirectAfterMutation();
    }

    /// <summary>
    /// An AnyAsync existence query, so no series row is loaded just to check the ID.
    /// </summary>
    private Task<bool> SeriesExistsAsync(int seriesId) =>
        _kavitaContext.Series.AsNoTracking().AnyAsync(s => s.Id == seriesId);

    /// <summary>
    /// Every mutation ends here, whether it succeeded or failed, so a browser refresh does not
    /// re-post the form. With ReturnToDetails true and Id 5 this goes to /SeriesDetail with id 5;
    /// otherwise it reloads this page for series 5.
    /// </summary>
    private IActionResult RedirectAfterMutation() =>
        ReturnToDetails
            ? RedirectToPage("/SeriesDetail", new { id = Id })
            : RedirectToPage(new { id = Id });

    /// <summary>
    /// Returns either the user with a null Result, or a non-null Result with a null! user. Callers
    /// must test Result before touching User, and they do.
    /// </summary>
    private async Task<(AppUser User, IActionResult? Result)> RequireAdminAsync()
    {
        var user = await _userManager.GetUserAsync(User);
        // No matching AppUser for the signed-in principal yields 404 instead of 403.
        if (user is null)
            return (null!, NotFound());

        var isAdmin = await _kavitaAdminService.IsAdminUserAsync(user.Id);
        if (!isAdmin)
            return (null!, Forbid());

        return (user, null);
    }
}
