using System.Security.Claims;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Pages;

// A creator's works: every work crediting the name as author or artist, with a Kavita match flag
// and local edition count per work. Works a creator both authored and illustrated appear once.
[Authorize]
public class CreatorWorksModel : PageModel
{
    /// <summary>
    /// Names longer than this after trimming are handled like an empty name: the page renders with
    /// no creator and no works.
    /// </summary>
    private const int MaxCreatorNameLength = 200;
    /// <summary>
    /// 5 MiB (5,242,880 bytes). The cover proxy checks it twice: once against the declared
    /// Content-Length, and again on the bytes actually read.
    /// </summary>
    private const int MaxCoverBytes = 5 * 1024 * 1024;
    /// <summary>
    /// The cover URL's host must match this, ignoring case, and the URL must also use https. Any
    /// other cover URL gets a 404.
    /// </summary>
    private const string MangaBakaCoverHost = "cdn.mangabaka.dev";

    private readonly KavitaDbContext _kavitaContext;
    private readonly MangaBakaMetadataService _metadataService;
    private readonly SeriesMangaBakaResolver _resolver;
    private readonly LibraryAccessService _libraryAccessService;
    private readonly KavitaUrlService _kavitaUrlService;
    private readonly UserManager<AppUser> _userManager;
    private readonly SafeModeService _safeModeService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<CreatorWorksModel> _logger;

    public CreatorWorksModel(
        KavitaDbContext kavitaContext,
        MangaBakaMetadataService metadataService,
        SeriesMangaBakaResolver resolver,
        LibraryAccessService libraryAccessService,
        KavitaUrlService kavitaUrlService,
        UserManager<AppUser> userManager,
        SafeModeService safeModeService,
        IHttpClientFactory httpClientFactory,
        ILogger<CreatorWorksModel> logger)
    {
        _kavitaContext = kavitaContext;
        _metadataService = metadataService;
        _resolver = resolver;
        _libraryAccessService = libraryAccessService;
        _kavitaUrlService = kavitaUrlService;
        _userManager = userManager;
        _safeModeService = safeModeService;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Bound from the "name" query string on GET requests. It is null when the parameter is absent,
    /// which is why OnGetAsync trims it with a null-conditional.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "name")]
    public string Name { get; set; } = null!;

    public string CreatorName { get; private set; } = string.Empty;

    public IReadOnlyList<CreatorWorkView> Works { get; private set; } = [];

    public bool CatalogAvailable { get; private set; }

    public bool CatalogReady { get; private set; }

    /// <summary>
    /// Recomputed on every access by scanning Works. It counts works with at least one accessible
    /// Kavita match.
    /// </summary>
    public int AvailableInKavitaCount => Works.Count(work => work.IsInKavita);

    public async Task<IActionResult> OnGetAsync()
    {
        // Returns Forbid when the signed-in principal has no stored user. Safe mode and library
        // scope are both keyed by user.Id later on.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Forbid();
        }

        // The catalog flags are set before the name is validated, so the page can still report
        // catalog state when it returns early.
        var database = await _metadataService.GetConfiguredDatabaseStateAsync();
        CatalogAvailable = database.IsAvailable;
        CatalogReady = await _metadataService.IsCatalogReadyAsync(database, HttpContext.RequestAborted);

        // For example, "  Name " becomes "Name". A null or whitespace-only value ends up empty and
        // returns the bare page.
        var name = Name?.Trim();
        if (string.IsNullOrEmpty(name) || name.Length > MaxCreatorNameLength)
        {
            return Page();
        }

        CreatorName = name;

        var allWorks = await _metadataService.GetSeriesMetadataMatchesByCreatorAsync(
            CreatorName,
            HttpContext.RequestAborted);

        // Show the credit the way the catalog spells it.
        CreatorName = allWorks
            .SelectMany(work => work.Authors.Concat(work.Artists))
            .FirstOrDefault(credit => string.Equals(credit, CreatorName, StringComparison.OrdinalIgnoreCase))
            ?? CreatorName;

        // Safe-mode filtering runs before reverse resolution, so hidden works are never resolved,
        // counted or shown.
        var safeModePreference = await _safeModeService.GetPreferenceAsync(user.Id, HttpContext.RequestAborted);
        var visibleWorks = allWorks
            .Where(work => SafeModeService.IsContentRatingVisible(work.ContentRating, safeModePreference))
            .ToArray();

        // Maps each catalog work id to the Kavita series ids that resolve to it. A single work can
        // map to several local series.
        var reverseMatches = await _resolver.ResolveReverseAsync(
            visibleWorks.Select(work => work.Id).ToArray(),
            HttpContext.RequestAborted);

        var scope = await _libraryAccessService.ResolveScopeAsync(user.Id, HttpContext.RequestAborted);

        // Flattens every candidate id into one array. This lets the Kavita series be loaded in a
        // single query instead of once per work.
        var candidateKavitaIds = reverseMatches.Values
            .SelectMany(ids => ids)
            .Distinct()
            .ToArray();

        // Only series in libraries granted by the user's scope are loaded. Matches in other
        // libraries are treated as absent.
        var accessibleLibraryIds = scope.LibrariesById.Keys.Order().ToArray();

        var localSeries = await _kavitaContext.Series
            .Where(series => candidateKavitaIds.Contains(series.Id) && accessibleLibraryIds.Contains(series.LibraryId))
            .ToListAsync(HttpContext.RequestAborted);
        var localSeriesById = localSeries.ToDictionary(series => series.Id);

        var kavitaBaseUri = await _kavitaUrlService.GetKavitaBaseUriAsync(HttpContext.RequestAborted);

        // For each visible work, matches are narrowed to the loaded, accessible series and sorted
        // by SortName (falling back to Name), then by Id. The first one supplies the cover,
        // library and link. For example, matches "B" (id 7) and "A" (id 9) show A with
        // LocalEditionCount 2. A work with no accessible match gets nulls and 0.
        Works = visibleWorks
            .Select(work =>
            {
                var kavitaMatches = reverseMatches.TryGetValue(work.Id, out var ids)
                    ? ids
                        .Where(localSeriesById.ContainsKey)
                        .Select(id => localSeriesById[id])
                        .OrderBy(series => series.SortName ?? series.Name)
                        .ThenBy(series => series.Id)
                        .ToArray()
                    : Array.Empty<Series>();
                var kavitaSeries = kavitaMatches.FirstOrDefault();
                return new CreatorWorkView(
                    work,
                    kavitaSeries?.Id,
                    kavitaSeries?.CoverImage,
                    kavitaSeries == null ? null : scope.LibrariesById.GetValueOrDefault(kavitaSeries.LibraryId)?.Name,
                    kavitaSeries == null ? null : _kavitaUrlService.BuildSeriesUrl(kavitaBaseUri, kavitaSeries.LibraryId, kavitaSeries.Id),
                    kavitaMatches.Length);
            })
            .ToArray();

        return Page();
    }

    // Proxies covers from the MangaBaka cover CDN only; any other URL is refused. A missing,
    // non-image or oversize cover and any fetch failure all return a bare 404.
    public async Task<IActionResult> OnGetCoverAsync(int id)
    {
        // Looks up the metadata for a single catalog id. An unknown id or a blank cover URL
        // returns 404.
        var metadataById = await _metadataService.GetSeriesByIdsAsync(
            [id],
            cancellationToken: HttpContext.RequestAborted);
        if (!metadataById.TryGetValue(id, out var metadata)
            || string.IsNullOrWhiteSpace(metadata.CoverImageUrl))
        {
            return NotFound();
        }

        // The URL must parse as absolute, use https and point at the cover host. Otherwise the
        // request is refused with 404.
        if (!Uri.TryCreate(metadata.CoverImageUrl, UriKind.Absolute, out var coverUri)
            || coverUri.Scheme != Uri.UriSchemeHttps
            || !string.Equals(coverUri.Host, MangaBakaCoverHost, StringComparison.OrdinalIgnoreCase))
        {
            return NotFound();
        }

        try
        {
            var client = _httpClientFactory.CreateClient(nameof(CreatorWorksModel));
            // ResponseHeadersRead lets the status, type and length headers be checked before the
            // body is downloaded.
            using var response = await client.GetAsync(coverUri, HttpCompletionOption.ResponseHeadersRead, HttpContext.RequestAborted);
            if (!response.IsSuccessStatusCode)
            {
                return NotFound();
            }

            // The upstream media type is passed through as the response content type, but only if
            // it starts with "image/".
            var contentType = response.Content.Headers.ContentType?.MediaType;
            if (contentType == null || !contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return NotFound();
            }

            // A missing Content-Length makes this comparison false. The body is then bounded only
            // by the streaming check below.
            if (response.Content.Headers.ContentLength > MaxCoverBytes)
            {
                return NotFound();
            }

            await using var stream = await response.Content.ReadAsStreamAsync(HttpContext.RequestAborted);
            await using var buffer = new MemoryStream();
            // Copies the body in 81,920-byte chunks so the size can be checked as data arrives.
            var chunk = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(chunk, HttpContext.RequestAborted)) > 0)
            {
                buffer.Write(chunk, 0, read);
                // Without a Content-Length header, a 6 MiB body is abandoned after the first chunk
                // that pushes the buffer past 5 MiB. Nothing partial is returned.
                if (buffer.Length > MaxCoverBytes)
                {
                    return NotFound();
                }
            }

            return File(buffer.ToArray(), contentType);
        }
        catch (Exception ex) when (ex is not (TaskCanceledException or OperationCanceledException))
        {
            _logger.LogWarning(ex, "Creator work thumbnail fetch failed for id {MangaBakaId}", id);
            return NotFound();
        }
    }

    /// <summary>
    /// Pairs catalog metadata with the chosen Kavita match. Every Kavita field is null when no
    /// accessible match exists.
    /// </summary>
    public sealed record CreatorWorkView(
        MangaBakaMetadataService.SeriesMetadataMatch Metadata,
        int? KavitaSeriesId,
        string? KavitaCoverImage,
        string? KavitaLibraryName,
        string? KavitaUrl,
        int LocalEditionCount)
    {
        /// <summary>
        /// True exactly when a primary accessible Kavita series was picked.
        /// </summary>
        public bool IsInKavita => KavitaSeriesId != null;

        /// <summary>
        /// Compares ignoring case, so the role check for CreatorName works whichever spelling the
        /// credit uses.
        /// </summary>
        public bool IsAuthor(string creatorName)
        {
            return Metadata.Authors.Contains(creatorName, StringComparer.OrdinalIgnoreCase);
        }

        public bool IsArtist(string creatorName)
        {
            return Metadata.Artists.Contains(creatorName, StringComparer.OrdinalIgnoreCase);
        }
    }
}
