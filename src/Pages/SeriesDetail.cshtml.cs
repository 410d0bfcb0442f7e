/*
 * Serves one series page for the signed-in reader. It resolves the reader's library scope, loads
 * the series row untracked from the Kavita database, and answers 404 for a missing row, a library
 * outside the scope, or a series Safe Mode hides. Library name, Kavita link and read progress come
 * next; errors there fail the request. Reader presence and the provider match each sit in their
 * own try block, so a failure there is only logged and the page still renders with those parts
 * empty. Humanize is a static helper the view calls on catalog values.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.MetadataProviders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Pages;

// One Kavita series in the reader's scope: its library, cover, the reader's progress, who else
// reads it, and the metadata match of the library's provider.
[Authorize]
public class SeriesDetailModel : PageModel
{
    private readonly KavitaDbContext _kavitaContext;
    private readonly UserManager<AppUser> _userManager;
    private readonly LibraryAccessService _libraryAccessService;
    private readonly SeriesReadProgressService _readProgressService;
    private readonly SeriesReaderPresenceService _presenceService;
    private readonly KavitaUrlService _kavitaUrlService;
    private readonly MetadataProviderRegistry _providerRegistry;
    private readonly ILogger<SeriesDetailModel> _logger;

    public SeriesDetailModel(
        KavitaDbContext kavitaContext,
        UserManager<AppUser> userManager,
        LibraryAccessService libraryAccessService,
        SeriesReadProgressService readProgressService,
        SeriesReaderPresenceService presenceService,
        KavitaUrlService kavitaUrlService,
        MetadataProviderRegistry providerRegistry,
        ILogger<SeriesDetailModel> logger)
    {
        _kavitaContext = kavitaContext;
        _userManager = userManager;
        _libraryAccessService = libraryAccessService;
        _readProgressService = readProgressService;
        _presenceService = presenceService;
        _kavitaUrlService = kavitaUrlService;
        _providerRegistry = providerRegistry;
        _logger = logger;
    }

    /// <summary>
    /// SupportsGet makes the "id" route or query value bind on GET requests; without it a bound
    /// property is filled only on POST.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "id")]
    public int SeriesId { get; set; }

    public Series Series { get; private set; } = new();
    public string LibraryName { get; private set; } = string.Empty;
    public string? KavitaUrl { get; private set; }
    public SeriesReadProgressSnapshot? Progress { get; private set; }
    /// <summary>
    /// Keeps this empty default when loading presence throws below.
    /// </summary>
    public SeriesReaderPresence Presence { get; private set; } = new();
    public IMetadataMatchProvider? Provider { get; private set; }
    public MangaBakaMetadataService.SeriesMetadataMatch? Metadata { get; private set; }
    public string? ProviderUrl { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            // Forbid ends as a plain 403, because Program replaces the access-denied redirect with
            // that status.
            return Forbid();
        }

        // The scope supplies the readable libraries keyed by id and the Safe Mode filter used in
        // the visibility check below.
        var scope = await _libraryAccessService.ResolveScopeAsync(user.Id, HttpContext.RequestAborted);
        // Read-only access, so no change tracking is set up for the row.
        var series = await _kavitaContext.Series
            .AsNoTracking()
            .FirstOrDefaultAsync(row => row.Id == SeriesId, HttpContext.RequestAborted);
        // A series outside the reader's libraries, or hidden by Safe Mode, is not found.
        if (series == null
            || !scope.LibrariesById.TryGetValue(series.LibraryId, out var library)
            || !scope.SafeMode.IsSeriesVisible(series.Id, series.LibraryId))
        {
            return NotFound();
        }

        Series = series;
        // A library without a name is shown by id, e.g. library 7 becomes "Library 7".
        LibraryName = library.Name ?? $"Library {library.Id}";
        KavitaUrl = _kavitaUrlService.BuildSeriesUrl(
            await _kavitaUrlService.GetKavitaBaseUriAsync(HttpContext.RequestAborted), series.LibraryId, series.Id);
        // The progress service takes a list of series ids and returns a lookup; GetValueOrDefault
        // leaves Progress null when the reader has no progress for this series.
        Progress = (await _readProgressService.GetProgressBySeriesAsync(user.Id, [series.Id], HttpContext.RequestAborted))
            .GetValueOrDefault(series.Id);

        try
        {
            // A failure here is logged as a warning and the page keeps the empty presence default.
            Presence = await _presenceService.GetPresenceAsync(series.Id, user.Id, HttpContext.RequestAborted);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load the readers of series {SeriesId}", series.Id);
        }

        try
        {
            // The match of the library's metadata provider, the same one the admin pages show.
            Provider = await _providerRegistry.GetActiveForLibraryAsync(library.Id, library.Type, HttpContext.RequestAborted);
            // Null when the library has no active provider; Metadata and ProviderUrl then stay
            // null.
            if (Provider != null)
            {
                // A batch of one request; the result is keyed by Kavita series id, which is why
                // the lookup below uses series.Id.
                var matches = await Provider.HydrateAsync(
                    [new SeriesHydrationRequest
                    {
                        KavitaSeriesId = series.Id,
                        LibraryId = series.LibraryId,
                        SeriesName = series.Name ?? string.Empty,
                        LocalizedName = series.LocalizedName ?? string.Empty,
                        OriginalName = series.OriginalName ?? string.Empty,
                        SortName = series.SortName ?? string.Empty,
                        AniListId = series.AniListId,
                        MalId = series.MalId,
                        MangaBakaId = series.MangaBakaId
                    }],
                    libraryId: series.LibraryId,
                    cancellationToken: HttpContext.RequestAborted);
                Metadata = matches.GetValueOrDefault(series.Id);
                // Links to the matched entry when there is one, otherwise to a provider search for
                // the series name.
                ProviderUrl = Metadata != null ? Provider.BuildSeriesUrl(Metadata.Id) : Provider.BuildSearchUrl(series.Name ?? string.Empty);
            }
        }
        catch (Exception ex)
        {
            // If hydration throws, Provider is already set while Metadata and ProviderUrl stay
            // null, so the view can see a provider without a match.
            _logger.LogWarning(ex, "Could not load the metadata match of series {SeriesId}", series.Id);
        }

        return Page();
    }

    /// <summary>
    /// Turns a catalog value such as "in_progress" or "manga" into "In progress" or "Manga"; a blank
    /// value gives null.
    /// </summary>
    public static string? Humanize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Example: "  in_progress " trims to "in_progress", becomes "in progress", then "In
        // progress"; "light-novel" becomes "Light novel".
        var words = value.Trim().Replace('_', ' ').Replace('-', ' ').ToLowerInvariant();
        // words is non-empty here because the value was non-blank and trimmed, so words[0] exists.
        return char.ToUpperInvariant(words[0]) + words[1..];
    }
}
