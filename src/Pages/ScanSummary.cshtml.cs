/*
 * Shows a stored scan summary (series that were added or updated in a scan) to a signed-in user,
 * and serves the cover images of those series. Both handlers look up the summary by token, load
 * its series items with it, and check access through CanViewAsync. OnGetAsync then reads library
 * types from _kavitaContext and asks the provider registry for an active metadata provider for
 * each library. It hydrates external metadata once per library group and maps everything to view
 * models. Each cover URL points back at the Cover handler with the same token, so every image
 * request repeats the access check.
 */
using System.Text.Json;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using KavitaDiscordWeb.Services.MetadataProviders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Pages;

/// <summary>
/// A signed-in user is required, but both handlers still return Challenge when UserManager cannot
/// resolve that user to an AppUser record.
/// </summary>
[Authorize]
public class ScanSummaryModel(
    AppDbContext appContext,
    KavitaDbContext kavitaContext,
    Microsoft.AspNetCore.Identity.UserManager<AppUser> userManager,
    KavitaAdminService kavitaAdminService,
    KavitaUrlService kavitaUrlService,
    MetadataProviderRegistry providerRegistry,
    LibraryAccessService libraryAccessService,
    KavitaPathProvider kavitaPathProvider,
    ILogger<ScanSummaryModel> logger) : PageModel
{
    private readonly AppDbContext _appContext = appContext;
    private readonly KavitaDbContext _kavitaContext = kavitaContext;
    private readonly Microsoft.AspNetCore.Identity.UserManager<AppUser> _userManager = userManager;
    private readonly KavitaAdminService _kavitaAdminService = kavitaAdminService;
    private readonly KavitaUrlService _kavitaUrlService = kavitaUrlService;
    private readonly MetadataProviderRegistry _providerRegistry = providerRegistry;
    private readonly LibraryAccessService _libraryAccessService = libraryAccessService;
    private readonly ILogger<ScanSummaryModel> _logger = logger;
    /// <summary>
    /// The covers folder is read once, at construction. If the value is empty or whitespace, the
    /// Cover handler returns 404 for every request.
    /// </summary>
    private readonly string _kavitaCoversPath = kavitaPathProvider.CoversPath;

    /// <summary>
    /// Assigned only by OnGetAsync after the access check passes. Until then it holds null despite
    /// the non-nullable type.
    /// </summary>
    public SummaryHeaderViewModel Summary { get; private set; } = null!;
    public IReadOnlyList<SeriesItemViewModel> SeriesItems { get; private set; } = [];

    /// <summary>
    /// Backs the "Cover" handler that OnGetAsync links to. The cheap argument checks run first,
    /// then the user, the summary ownership of the cover and the access rights, and the disk lookup
    /// comes last.
    /// </summary>
    public async Task<IActionResult> OnGetCoverAsync(string token, string coverImage)
    {
        if (string.IsNullOrWhiteSpace(coverImage) || string.IsNullOrWhiteSpace(_kavitaCoversPath))
        {
            return NotFound();
        }

        // GetFileName drops any directory part of the name, so a request that names a path
        // produces a shorter result here.
        var fileName = Path.GetFileName(coverImage);
        // The name must already be a bare file name, so files can only come from directly inside
        // the covers folder. For example, "a/b.png" reduces to "b.png", does not match, and
        // returns 404.
        if (!string.Equals(fileName, coverImage, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(fileName))
        {
            return NotFound();
        }

        var user = await _userManager.GetUserAsync(User);
        if (user is null)
        {
            return Challenge();
        }

        // Only a cover of this summary's series is served, to a viewer who may see the summary.
        var summary = await _appContext.ScanSummaries
            .AsNoTracking()
            .Include(item => item.SeriesItems)
            .FirstOrDefaultAsync(item => item.Token == token);
        // The exact name, compared ordinally, must belong to one of this summary's series items.
        // An unknown token and an unlisted cover both return 404, and both are decided before the
        // access check.
        if (summary is null || !summary.SeriesItems.Any(item => string.Equals(item.CoverImage, coverImage, StringComparison.Ordinal)))
        {
            return NotFound();
        }

        // This uses the same rule as the page itself, so anyone allowed to see the summary can
        // load its covers and no one else can.
        if (!await CanViewAsync(summary, user.Id, await _kavitaAdminService.IsAdminUserAsync(user.Id)))
        {
            return Forbid();
        }

        var physicalPath = Path.Combine(_kavitaCoversPath, fileName);
        // A cover can be listed on the summary but no longer exist on disk, and that case also
        // ends in 404.
        if (!System.IO.File.Exists(physicalPath))
        {
            return NotFound();
        }

        // The extension is lowercased first, so ".JPG" maps to image/jpeg. Any extension not
        // listed is sent as application/octet-stream.
        var contentType = Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".avif" => "image/avif",
            _ => "application/octet-stream"
        };

        // The file goes out through ImageResponseCache with its default max age.
        return ImageResponseCache.CachedPhysicalFile(Response, physicalPath, contentType, ImageResponseCache.DefaultMaxAgeSeconds);
    }

    public async Task<IActionResult> OnGetAsync(string token)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
        {
            // The token is logged so the failed lookup can be traced to a specific summary.
            _logger.LogWarning("User not found while loading scan summary {Token}", token);
            return Challenge();
        }

        var summary = await _appContext.ScanSummaries
            .AsNoTracking()
            .Include(item => item.SeriesItems)
            .FirstOrDefaultAsync(item => item.Token == token);

        // An unknown token returns 404 before any admin or library lookup runs.
        if (summary is null)
        {
            return NotFound();
        }

        var isAdminUser = await _kavitaAdminService.IsAdminUserAsync(user.Id);
        var canView = await CanViewAsync(summary, user.Id, isAdminUser);
        if (!canView)
        {
            return Forbid();
        }

        // The order of these calls matters. Library types feed the provider lookup, and the
        // provider map decides which groups get hydrated. Every call uses RequestAborted, so a
        // cancelled request stops the remaining queries.
        var kavitaBaseUri = await _kavitaUrlService.GetKavitaBaseUriAsync();
        var libraryTypes = await GetLibraryTypesAsync(summary.SeriesItems, HttpContext.RequestAborted);
        var providerByLibraryId = await _providerRegistry.GetActiveForLibrariesAsync(libraryTypes, HttpContext.RequestAborted);
        // The spread copies the items into a list to satisfy the IReadOnlyCollection parameter.
        var metadataBySeriesId = await HydrateMetadataAsync([.. summary.SeriesItems], providerByLibraryId, HttpContext.RequestAborted);
        Summary = new SummaryHeaderViewModel
        {
            Title = summary.Title,
            Kind = summary.Kind,
            ItemCount = summary.ItemCount,
            TotalNewFiles = summary.TotalNewFiles,
            GeneratedAtUtc = summary.GeneratedAtUtc
        };

        // Series with the most new files come first, and ties are broken by name without regard to
        // case. For example, A(3), b(5), C(5) are ordered b, C, A.
        SeriesItems = [.. summary.SeriesItems
            .OrderByDescending(item => item.NewFileCount)
            .ThenBy(item => item.SeriesName, StringComparer.OrdinalIgnoreCase)
            .Select(item => new SeriesItemViewModel
            {
                SeriesName = item.SeriesName,
                LocalizedName = item.LocalizedName,
                OriginalName = item.OriginalName,
                LibraryName = item.LibraryName,
                NewFileCount = item.NewFileCount,
                VolumeCount = item.VolumeCount,
                ChapterCount = item.ChapterCount,
                Format = item.Format,
                PageCount = item.PageCount,
                WordCount = item.WordCount,
                LibraryTypeLabel = libraryTypes.TryGetValue(item.LibraryId, out var libraryType)
                    ? KavitaLibraryTypes.Format(libraryType)
                    : "Unknown",
                CreatedUtc = item.CreatedUtc,
                LastChapterAddedUtc = item.LastChapterAddedUtc,
                LastFolderScannedUtc = item.LastFolderScannedUtc,
                LastModifiedUtc = item.LastModifiedUtc,
                HoursToReadLabel = FormatHours(item.MinHoursToRead, item.MaxHoursToRead, item.AvgHoursToRead),
                LowestFolderPath = item.LowestFolderPath,
                PrimaryColor = item.PrimaryColor,
                SecondaryColor = item.SecondaryColor,
                CoverImageUrl = string.IsNullOrWhiteSpace(item.CoverImage) ? null : Url.Page("/ScanSummary", "Cover", new { token, coverImage = item.CoverImage }),
                ExternalIds = BuildExternalIdList(item),
                SeriesUrl = _kavitaUrlService.BuildSeriesUrl(kavitaBaseUri, item.LibraryId, item.SeriesId),
                MetadataSourceName = providerByLibraryId.TryGetValue(item.LibraryId, out var provider) ? provider.DisplayName : null,
                ExternalMetadata = metadataBySeriesId.TryGetValue(item.SeriesId, out var metadata)
                    ? MapExternalMetadata(metadata.Provider, metadata.Record)
                    : null
            })];

        return Page();
    }

    /// <summary>
    /// Decides who may view a summary, in this order: admins always may. A summary with a UserId is
    /// limited to that one user. A summary with neither a UserId nor a NotificationGroupId is
    /// admin-only. A group summary needs access to every library among its items.
    /// </summary>
    private async Task<bool> CanViewAsync(ScanSummary summary, int userId, bool isAdminUser)
    {
        if (isAdminUser)
        {
            return true;
        }

        if (summary.UserId.HasValue)
        {
            return summary.UserId.Value == userId;
        }

        if (!summary.NotificationGroupId.HasValue)
        {
            return false;
        }

        var summaryLibraryIds = summary.SeriesItems
            .Select(item => item.LibraryId)
            .Distinct()
            .ToList();

        // A group summary with no series items has no library to check, so it is refused.
        if (summaryLibraryIds.Count == 0)
        {
            return false;
        }

        var accessibleLibraries = await _libraryAccessService.GetAccessibleLibrariesAsync(userId, HttpContext.RequestAborted);
        var accessibleLibraryIds = accessibleLibraries
            .Select(library => library.Id)
            .ToHashSet();

        // If even one inaccessible library is listed, the whole summary is hidden. For example,
        // items in libraries 1 and 4, seen by a user with access to 1, 2 and 3, return false.
        return summaryLibraryIds.All(accessibleLibraryIds.Contains);
    }

    /// <summary>
    /// Maps library id to its type for the libraries on this summary. Ids of zero or below are
    /// skipped. When no ids remain, an empty map is returned without a query. An id with no library
    /// row is simply absent from the result.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, int>> GetLibraryTypesAsync(IEnumerable<ScanSummarySeriesItem> seriesItems, CancellationToken cancellationToken)
    {
        var libraryIds = seriesItems
            .Select(item => item.LibraryId)
            .Where(libraryId => libraryId > 0)
            .Distinct()
            .ToList();

        if (libraryIds.Count == 0)
        {
            return new Dictionary<int, int>();
        }

        return await _kavitaContext.Libraries
            .AsNoTracking()
            .Where(library => libraryIds.Contains(library.Id))
            .ToDictionaryAsync(library => library.Id, library => library.Type, cancellationToken);
    }

    /// <summary>
    /// Items are grouped by library so that each provider gets one batched call per library.
    /// Libraries without an active provider are skipped. The result is keyed by series id, and a
    /// later match for the same id overwrites an earlier one.
    /// </summary>
    private async Task<IReadOnlyDictionary<int, HydratedMetadata>> HydrateMetadataAsync(
        IReadOnlyCollection<ScanSummarySeriesItem> seriesItems,
        IReadOnlyDictionary<int, IMetadataMatchProvider> providerByLibraryId,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<int, HydratedMetadata>();

        foreach (var libraryGroup in seriesItems.GroupBy(item => item.LibraryId))
        {
            if (!providerByLibraryId.TryGetValue(libraryGroup.Key, out var provider))
            {
                continue;
            }

            // All known titles and external ids go into each request, so the provider can match by
            // id or by name.
            var requests = libraryGroup.Select(item => new SeriesHydrationRequest
            {
                KavitaSeriesId = item.SeriesId,
                LibraryId = item.LibraryId,
                SeriesName = item.SeriesName,
                LocalizedName = item.LocalizedName,
                OriginalName = item.OriginalName,
                SortName = item.SortName,
                AniListId = item.AniListId,
                MalId = item.MalId,
                MangaBakaId = item.MangaBakaId
            }).ToList();

            try
            {
                var matches = await provider.HydrateAsync(requests, true, libraryId: libraryGroup.Key, cancellationToken);
                foreach (var (kavitaSeriesId, record) in matches)
                {
                    result[kavitaSeriesId] = new HydratedMetadata(provider, record);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to hydrate {Provider} metadata for library {LibraryId} on a scan summary", provider.DisplayName, libraryGroup.Key);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the hours-to-read text. For example, (2, 5, 3.5) gives "2h to 5h (avg 3.5h)" and (0,
    /// 0, 0) gives "Not available". If only one of min or max is positive, only the average is
    /// shown, so (0, 4, 0) gives "Avg 0h".
    /// </summary>
    private static string FormatHours(int minHours, int maxHours, double avgHours)
    {
        if (minHours <= 0 && maxHours <= 0 && avgHours <= 0)
        {
            return "Not available";
        }

        if (minHours > 0 && maxHours > 0)
        {
            return $"{minHours}h to {maxHours}h (avg {avgHours:0.#}h)";
        }

        return $"Avg {avgHours:0.#}h";
    }

    /// <summary>
    /// The order of the ids is fixed. Numeric ids of zero or below and blank string ids are left
    /// out, so a series with no ids gets an empty list.
    /// </summary>
    private static IReadOnlyList<string> BuildExternalIdList(ScanSummarySeriesItem item)
    {
        var ids = new List<string>();

        if (item.AniListId > 0)
        {
            ids.Add($"AniList {item.AniListId}");
        }

        if (!string.IsNullOrWhiteSpace(item.ComicVineId))
        {
            ids.Add($"ComicVine {item.ComicVineId}");
        }

        if (item.HardcoverId > 0)
        {
            ids.Add($"Hardcover {item.HardcoverId}");
        }

        if (item.MalId > 0)
        {
            ids.Add($"MAL {item.MalId}");
        }

        if (item.MangaBakaId > 0)
        {
            ids.Add($"MangaBaka {item.MangaBakaId}");
        }

        if (item.MetronId > 0)
        {
            ids.Add($"Metron {item.MetronId}");
        }

        return ids;
    }

    public sealed class SummaryHeaderViewModel
    {
        public string Title { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public int ItemCount { get; set; }
        public int TotalNewFiles { get; set; }
        public DateTime GeneratedAtUtc { get; set; }
        /// <summary>
        /// Any value other than "new_series", including an empty string, is labelled "Series
        /// Updates".
        /// </summary>
        public string KindLabel => Kind == "new_series" ? "New Series" : "Series Updates";
    }

    public sealed class SeriesItemViewModel
    {
        public string SeriesName { get; set; } = string.Empty;
        public string? LocalizedName { get; set; }
        public string? OriginalName { get; set; }
        public string? LibraryName { get; set; }
        public int NewFileCount { get; set; }
        public int VolumeCount { get; set; }
        public int ChapterCount { get; set; }
        public int Format { get; set; }
        public int PageCount { get; set; }
        public int WordCount { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime LastChapterAddedUtc { get; set; }
        public DateTime LastFolderScannedUtc { get; set; }
        public DateTime LastModifiedUtc { get; set; }
        public string LibraryTypeLabel { get; set; } = string.Empty;
        public string HoursToReadLabel { get; set; } = string.Empty;
        public string? LowestFolderPath { get; set; }
        public string? PrimaryColor { get; set; }
        public string? SecondaryColor { get; set; }
        public string? CoverImageUrl { get; set; }
        public string? SeriesUrl { get; set; }
        public string? MetadataSourceName { get; set; }
        public ScanSummaryModel.ExternalMetadataViewModel? ExternalMetadata { get; set; }
        public IReadOnlyList<string> ExternalIds { get; set; } = [];
        public bool IsEpub => Format == 3;
    }

    public sealed class ExternalMetadataViewModel
    {
        public int Id { get; set; }
        public string SourceName { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string? NativeTitle { get; set; }
        public string? RomanizedTitle { get; set; }
        public string? CoverImageUrl { get; set; }
        public string? SiteUrl { get; set; }
        public int? Year { get; set; }
        public string? StatusLabel { get; set; }
        public string? TypeLabel { get; set; }
        public string? ContentRatingLabel { get; set; }
        public string? RatingLabel { get; set; }
        public string? HasAnimeLabel { get; set; }
        public string? CountsLabel { get; set; }
        public string? PublishedRangeLabel { get; set; }
        public IReadOnlyList<string> Genres { get; set; } = [];
        public IReadOnlyList<string> Publishers { get; set; } = [];
        public IReadOnlyList<string> Authors { get; set; } = [];
        public IReadOnlyList<string> Artists { get; set; } = [];
        public string? Description { get; set; }
        public string MatchMethodLabel { get; set; } = string.Empty;
    }

    /// <summary>
    /// Combines the provider with its match. The provider supplies the source name and builds the
    /// site URL from the match id. The match supplies the data. Free-text enum values pass through
    /// FormatMetadataLabel. A rating of 87.5 becomes "87.5 / 100", and HasAnime becomes Yes, No or
    /// null when unknown.
    /// </summary>
    private static ExternalMetadataViewModel MapExternalMetadata(IMetadataMatchProvider provider, MangaBakaMetadataService.SeriesMetadataMatch match)
    {
        return new ExternalMetadataViewModel
        {
            Id = match.Id,
            SourceName = provider.DisplayName,
            Title = match.Title,
            NativeTitle = match.NativeTitle,
            RomanizedTitle = match.RomanizedTitle,
            CoverImageUrl = match.CoverImageUrl,
            SiteUrl = provider.BuildSeriesUrl(match.Id),
            Year = match.Year,
            StatusLabel = FormatMetadataLabel(match.Status),
            TypeLabel = FormatMetadataLabel(match.Type),
            ContentRatingLabel = FormatMetadataLabel(match.ContentRating),
            RatingLabel = match.Rating.HasValue ? $"{match.Rating.Value:0.#} / 100" : null,
            HasAnimeLabel = match.HasAnime.HasValue ? (match.HasAnime.Value ? "Yes" : "No") : null,
            CountsLabel = BuildCountsLabel(provider, match),
            PublishedRangeLabel = FormatPublishedRange(match.PublishedStartDate, match.PublishedEndDate),
            Genres = match.Genres,
            Publishers = match.Publishers,
            Authors = match.Authors,
            Artists = match.Artists,
            Description = match.Description,
            MatchMethodLabel = match.MatchMethod
        };
    }

    /// <summary>
    /// A final volume takes precedence. For example, FinalVolume "12" with no FinalChapter gives
    /// "V12 / C? final". Otherwise TotalChapters is used, falling back to FinalChapter. When
    /// neither has a value, no label is produced.
    /// </summary>
    private static string? BuildCountsLabel(IMetadataMatchProvider provider, MangaBakaMetadataService.SeriesMetadataMatch match)
    {
        if (!string.IsNullOrWhiteSpace(match.FinalVolume))
        {
            return $"V{match.FinalVolume} / C{match.FinalChapter ?? "?"} final";
        }

        var total = !string.IsNullOrWhiteSpace(match.TotalChapters) ? match.TotalChapters : match.FinalChapter;
        if (string.IsNullOrWhiteSpace(total))
        {
            return null;
        }

        // A count of exactly "1" trims trailing 's' characters from the provider unit. With a unit
        // label such as "chapters", the results are "1 chapter" and "7 chapters".
        var unitLabel = total?.Trim() == "1" ? provider.CountUnitLabel.TrimEnd('s') : provider.CountUnitLabel;
        return $"{total} {unitLabel}";
    }

    /// <summary>
    /// Underscores and hyphens become spaces. The text is lowercased before title casing, because
    /// ToTitleCase leaves words that are entirely upper case as they are. For example, "ON_GOING"
    /// gives "On Going".
    /// </summary>
    private static string? FormatMetadataLabel(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        var normalized = rawValue.Trim().Replace('_', ' ').Replace('-', ' ');
        return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(normalized.ToLowerInvariant());
    }

    /// <summary>
    /// When only one side is known, that date alone is returned, with no "to" joining it to
    /// anything.
    /// </summary>
    private static string? FormatPublishedRange(string? rawStart, string? rawEnd)
    {
        var start = FormatDate(rawStart);
        var end = FormatDate(rawEnd);
        if (string.IsNullOrWhiteSpace(start) && string.IsNullOrWhiteSpace(end))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(start))
        {
            return end;
        }

        if (string.IsNullOrWhiteSpace(end))
        {
            return start;
        }

        return $"{start} to {end}";
    }

    /// <summary>
    /// Parsing uses the invariant culture, so "2020-03-05" gives "Mar 05, 2020". Text that does not
    /// parse as a date is returned unchanged and still shown.
    /// </summary>
    private static string? FormatDate(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        if (!DateOnly.TryParse(rawValue, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
        {
            return rawValue;
        }

        return date.ToString("MMM dd, yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps the provider next to its match, so mapping uses the same provider for the source name,
    /// the site URL and the count unit.
    /// </summary>
    private sealed record HydratedMetadata(IMetadataMatchProvider Provider, MangaBakaMetadataService.SeriesMetadataMatch Record);
}
