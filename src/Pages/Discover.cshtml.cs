/*
 * Builds the signed-in user's Discover page from three independent sections, and also proxies
 * MangaBaka cover images through a second handler. The sections are "because you read"
 * recommendation groups, a banded and paged highest-rated shelf, and a MangaBaka popularity shelf.
 * OnGetAsync first checks the discover_enabled setting and loads the user. It then resolves the
 * bound query-string values against static preset lists, falling back to defaults. Each section
 * runs in its own try/catch, so a failure in one leaves that section's property defaults in place
 * while the others still render. Tab flags are set only when a raw query value matched a known
 * key, not when a fallback was used.
 */
using System.Collections.Concurrent;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;

namespace KavitaDiscordWeb.Pages;

/// <summary>
/// Shows recommendations tailored to what the signed-in user has read in Kavita.
/// </summary>
[Authorize]
public class DiscoverModel : PageModel
{
    /// <summary>
    /// Cover size cap of 5 × 1024 × 1024 = 5,242,880 bytes. The cover handler enforces it twice:
    /// once against the declared Content-Length and again against the bytes it actually reads.
    /// </summary>
    private const int MaxMangaBakaCoverBytes = 5 * 1024 * 1024;
    /// <summary>
    /// The cover proxy only fetches https URLs on exactly this host, compared case-insensitively.
    /// Any other stored URL gives a 404 instead of an outbound request.
    /// </summary>
    private const string MangaBakaCoverHost = "cdn.mangabaka.dev";
    /// <summary>
    /// List order is the display order. TimePhrase cuts the leading "Popular " from each Heading,
    /// so every Heading here must begin with that exact prefix.
    /// </summary>
    private static readonly IReadOnlyList<PopularityRangeOption> PopularityRangeOptions =
    [
        new("1d", "1 day", "Popular over the past day"),
        new("1w", "1 week", "Popular over the past week"),
        new("1mo", "1 month", "Popular over the past month"),
        new("3mo", "3 months", "Popular over the past 3 months"),
        new("6mo", "6 months", "Popular over the past 6 months"),
        new("1y", "1 year", "Popular over the past year"),
    ];
    /// <summary>
    /// Fallback for a missing or unknown popularity key. ResolvePopularityRange uses First on this
    /// key, so it must match one of the keys above or that call throws.
    /// </summary>
    private const string DefaultPopularityRangeKey = "1mo";
    /// <summary>
    /// Initial selections before OnGetAsync runs; they equal the first preset of each list, which
    /// is also what the resolvers fall back to.
    /// </summary>
    private const string DefaultHighestRatedRatingKey = "70";
    private const string DefaultHighestRatedSortKey = "rating";
    /// <summary>
    /// Passed to GetHighestRatedAsync as the page size.
    /// </summary>
    internal const int HighestRatedPageSize = 50;
    /// <summary>
    /// Labels show inclusive ranges, so 70–74 has a minimum of 70 and a maximum of 74. The last
    /// preset has a null maximum, leaving the band open-ended above 90. The first entry is the
    /// fallback band.
    /// </summary>
    private static readonly IReadOnlyList<HighestRatedRatingPreset> HighestRatedRatingPresets =
    [
        new("70", "70–74", 70, 74),
        new("75", "75–79", 75, 79),
        new("80", "80–84", 80, 84),
        new("85", "85–89", 85, 89),
        new("90", "90+", 90, null),
    ];
    /// <summary>
    /// The first entry, "rating", is the fallback when the sort query is missing or unknown.
    /// </summary>
    private static readonly IReadOnlyList<HighestRatedSortPreset> HighestRatedSortPresets =
    [
        new("rating", "Top rated", HighestRatedSort.Rating),
        new("shuffle", "Shuffle", HighestRatedSort.Shuffle),
        new("newest", "Newest", HighestRatedSort.Newest),
    ];
    /// <summary>
    /// Builds a fresh array of bands on every read, using the same projection OnGetAsync passes to
    /// the service for per-band counts.
    /// </summary>
    internal static IReadOnlyList<RatingBand> HighestRatedBands =>
        HighestRatedRatingPresets.Select(preset => preset.ToBand()).ToArray();
    private readonly RecommendationService _recommendationService;
    private readonly DiscoverProjectionService _projectionService;
    private readonly LibraryAccessService _libraryAccessService;
    private readonly UserManager<AppUser> _userManager;
    private readonly AppDbContext _appContext;
    private readonly SafeModeService _safeModeService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DiscoverModel> _logger;

    public DiscoverModel(RecommendationService recommendationService, DiscoverProjectionService projectionService,
        LibraryAccessService libraryAccessService, UserManager<AppUser> userManager, AppDbContext appContext, SafeModeService safeModeService,
        IHttpClientFactory httpClientFactory, ILogger<DiscoverModel> logger)
    {
        _recommendationService = recommendationService;
        _projectionService = projectionService;
        _libraryAccessService = libraryAccessService;
        _userManager = userManager;
        _appContext = appContext;
        _safeModeService = safeModeService;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Seed-grouped recommendation shelves — a "Because you read X" block per seed.
    /// </summary>
    public List<SeedGroupView> Groups { get; private set; } = [];

    /// <summary>
    /// Query-style MangaBaka discovery shelves.
    /// </summary>
    public List<DiscoveryShelfView> HighestRatedShelves { get; private set; } = [];

    // Raw query-string values for each shelf, bound on GET requests.
    [BindProperty(SupportsGet = true, Name = "popularity")]
    public string? RequestedPopularityRange { get; set; }
    [BindProperty(SupportsGet = true, Name = "type")]
    public string? RequestedPopularityType { get; set; }
    [BindProperty(SupportsGet = true, Name = "rating")]
    public string? RequestedHighestRatedRating { get; set; }
    [BindProperty(SupportsGet = true, Name = "ratingPage")]
    public string? RequestedHighestRatedPage { get; set; }
    [BindProperty(SupportsGet = true, Name = "sort")]
    public string? RequestedHighestRatedSort { get; set; }

    /// <summary>
    /// Exposes the static range list so the view can render one option per entry.
    /// </summary>
    public IReadOnlyList<PopularityRangeOption> PopularityRanges => PopularityRangeOptions;
    /// <summary>
    /// Stays as just "All types" if the popularity section fails; otherwise OnGetAsync replaces it
    /// with "all" followed by the types the projection service reports.
    /// </summary>
    public IReadOnlyList<PopularityTypeOption> PopularityTypes { get; private set; } =
        [new("all", "All types", null)];
    public string SelectedPopularityRangeKey { get; private set; } = DefaultPopularityRangeKey;
    public string SelectedPopularityTypeKey { get; private set; } = "all";
    /// <summary>
    /// Null when "all" is selected, so the view can leave the type out of its links.
    /// </summary>
    public string? SelectedPopularityTypeRouteValue { get; private set; }
    /// <summary>
    /// Counts start at zero and are replaced with per-band counts after the highest-rated query;
    /// they stay zero if that query throws.
    /// </summary>
    public IReadOnlyList<HighestRatedRatingOption> HighestRatedRatingOptions { get; private set; } =
        HighestRatedRatingPresets
            .Select(preset => new HighestRatedRatingOption(preset.Key, preset.Label, 0))
            .ToArray();
    public IReadOnlyList<HighestRatedSortOption> HighestRatedSortOptions { get; private set; } =
        HighestRatedSortPresets
            .Select(preset => new HighestRatedSortOption(preset.Key, preset.Label))
            .ToArray();
    public string SelectedHighestRatedRatingKey { get; private set; } = DefaultHighestRatedRatingKey;
    public string SelectedHighestRatedSortKey { get; private set; } = DefaultHighestRatedSortKey;
    public string SelectedHighestRatedBandLabel { get; private set; } = HighestRatedRatingPresets[0].Label;
    public bool ShowPopularityTab { get; private set; }
    public int SelectedHighestRatedPage { get; private set; } = 1;
    public int HighestRatedCandidateCount { get; private set; }
    public int HighestRatedMatchCount { get; private set; }
    public int HighestRatedPageCount { get; private set; }
    public int HighestRatedFirstItem { get; private set; }
    public int HighestRatedLastItem { get; private set; }
    /// <summary>
    /// With the default page of 1 this is false. It becomes true only after the service reports a
    /// later page.
    /// </summary>
    public bool HasPreviousHighestRatedPage => SelectedHighestRatedPage > 1;
    /// <summary>
    /// If the page count stays 0 (no matches, or the query failed), this is false for every page.
    /// </summary>
    public bool HasNextHighestRatedPage => SelectedHighestRatedPage < HighestRatedPageCount;
    public bool ShowHighestRatedTab { get; private set; }
    public MangaBakaPopularityShelf? PopularityShelf { get; private set; }

    /// <summary>Copy for the empty state, tailored to why there's nothing.</summary>
    public string EmptyMessage { get; private set; } =
        "No recommendations just yet — check back soon.";

    /// <summary>Copy shown when even the global-data fallback is empty.</summary>
    public string GlobalDataEmptyMessage { get; private set; } =
        "Nothing to surface here yet — we refresh these from MangaBaka. Check back soon.";

    public sealed record SeedGroupView(BrowseCard Seed, IReadOnlyList<BrowseCard> Recommendations);

    public sealed record DiscoveryShelfView(DiscoveryShelfKind Kind, string Title, IReadOnlyList<BrowseCard> Cards);

    /// <summary>
    /// Example: "Popular over the past week" gives a TimePhrase of "over the past week".
    /// </summary>
    public sealed record PopularityRangeOption(string Key, string Label, string Heading)
    {
        public string TimePhrase => Heading["Popular ".Length..];
    }

    /// <summary>
    /// Each preset carries the band it builds up front, so the key/value/label triple has
    /// a single source of truth rather than three independently maintained columns that
    /// could drift apart.
    /// </summary>
    private sealed record HighestRatedRatingPreset(
        string Key,
        string Label,
        int MinimumRating,
        int? MaximumRating)
    {
        /// <summary>
        /// Reuses the preset key as the band key, so counts returned per band can be looked up by
        /// preset key.
        /// </summary>
        public RatingBand ToBand() => new(Key, MinimumRating, MaximumRating);
    }
    private sealed record HighestRatedSortPreset(string Key, string Label, HighestRatedSort Sort);
    public sealed record PopularityTypeOption(string Key, string Label, string? Value);
    public sealed record HighestRatedRatingOption(string Key, string Label, int MatchCount);
    public sealed record HighestRatedSortOption(string Key, string Label);
    public sealed record MangaBakaPopularityShelf(
        string Heading,
        IReadOnlyList<MangaBakaPopularityCard> Cards);

    /// <summary>MangaBaka-backed card; cover URL is never sent to the client.</summary>
    public sealed record MangaBakaPopularityCard(
        int MangaBakaSeriesId,
        string Name,
        bool HasCover,
        string Subtitle,
        bool IsInKavita)
    {
        /// <summary>
        /// Uppercased first character of the name, or "?" for an empty name.
        /// </summary>
        public string FallbackLetter => Name.Length > 0 ? Name[0].ToString().ToUpperInvariant() : "?";
    }

    /// <summary>
    /// Order matters: the settings check and user lookup gate everything, and the safe-mode
    /// preference and resolved highest-rated selections are computed before the sections that use
    /// them.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
    {
        // A disabled Discover page answers 404 rather than rendering an empty page.
        if (!await IsDiscoverEnabledAsync())
        {
            return NotFound();
        }

        var user = await _userManager.GetUserAsync(User);
        // Without a user the page renders with all default properties and no sections loaded.
        if (user == null)
        {
            _logger.LogWarning("User not found while loading Discover");
            return Page();
        }

        // Fetched up front but used only to filter the popularity shelf.
        var safeModePreference = await _safeModeService.GetPreferenceAsync(user.Id, HttpContext.RequestAborted);

        var selectedHighestRatedRating = ResolveHighestRatedRating(RequestedHighestRatedRating);
        var selectedHighestRatedSort = ResolveHighestRatedSort(RequestedHighestRatedSort);
        SelectedHighestRatedRatingKey = selectedHighestRatedRating.Key;
        SelectedHighestRatedBandLabel = selectedHighestRatedRating.Label;
        SelectedHighestRatedSortKey = selectedHighestRatedSort.Key;
        // Compares the raw query, not the resolved preset. For example, rating=95 falls back to
        // the 70 band, but the tab flag stays false unless the sort value matched a key.
        ShowHighestRatedTab =
            HighestRatedRatingPresets.Any(preset => string.Equals(
                preset.Key,
                RequestedHighestRatedRating,
                StringComparison.OrdinalIgnoreCase)) ||
            HighestRatedSortPresets.Any(preset => string.Equals(
                preset.Key,
                RequestedHighestRatedSort,
                StringComparison.OrdinalIgnoreCase));

        RecommendationResult result;
        try
        {
            result = await _recommendationService.GetBecauseYouReadAsync(
                user.Id, HttpContext.RequestAborted);

            // An empty result leaves Groups as an empty list and picks the empty-state text from
            // the status.
            if (result.Groups.Count > 0)
            {
                Groups = result.Groups
                    .Select(group => new SeedGroupView(
                        ToSeedCard(group),
                        group.Recommendations.Select(ToCard).ToList()))
                    .ToList();
            }
            else
            {
                EmptyMessage = EmptyMessageFor(result.Status);
            }
        }
        catch (Exception ex)
        {
            // On failure Groups stays empty and EmptyMessage keeps its generic default.
            _logger.LogError(ex, "Error building the Discover recommendations");
        }

        try
        {
            // A page value that does not parse as an int becomes 1. The page actually shown is
            // read back from the result's Page, not taken from the request.
            var highestRated = await _recommendationService.GetHighestRatedAsync(
                user.Id,
                selectedHighestRatedRating.ToBand(),
                selectedHighestRatedSort.Sort,
                int.TryParse(RequestedHighestRatedPage, out var requestedPage) ? requestedPage : 1,
                HighestRatedPageSize,
                HighestRatedRatingPresets.Select(preset => preset.ToBand()).ToArray(),
                HttpContext.RequestAborted);
            HighestRatedCandidateCount = highestRated.CandidateCount;
            HighestRatedRatingOptions = HighestRatedRatingPresets
                .Select(preset => new HighestRatedRatingOption(
                    preset.Key,
                    preset.Label,
                    highestRated.CountsByBand.GetValueOrDefault(preset.Key)))
                .ToArray();
            HighestRatedMatchCount = highestRated.MatchCount;
            HighestRatedPageCount = highestRated.PageCount;
            SelectedHighestRatedPage = highestRated.Page;
            HighestRatedFirstItem = highestRated.FirstItem;
            HighestRatedLastItem = highestRated.LastItem;

            // The shelf list stays empty when the selected band has no cards on this page.
            if (highestRated.HasCards)
            {
                HighestRatedShelves =
                [
                    new(
                        DiscoveryShelfKind.HighestRated,
                        "Highest rated",
                        highestRated.Cards
                            .Select(card => ToDiscoveryCard(DiscoveryShelfKind.HighestRated, card))
                            .ToArray())
                ];
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error building the Discover Highest Rated shelves");
        }

        try
        {
            var selectedRange = ResolvePopularityRange(RequestedPopularityRange);
            var availableTypes = await _projectionService.GetPopularityTypesAsync(HttpContext.RequestAborted);
            // "all" is always first, so ResolvePopularityType's options[0] fallback always lands
            // on "All types".
            var popularityTypes = new List<PopularityTypeOption>
            {
                new("all", "All types", null)
            };
            popularityTypes.AddRange(availableTypes.Select(type =>
                new PopularityTypeOption(type, HumanizePopularityType(type), type)));
            PopularityTypes = popularityTypes;
            // Resolved only after the list is built, because valid type keys come from the
            // projection service.
            var selectedType = ResolvePopularityType(RequestedPopularityType, PopularityTypes);
            SelectedPopularityRangeKey = selectedRange.Key;
            SelectedPopularityTypeKey = selectedType.Key;
            SelectedPopularityTypeRouteValue = selectedType.Value;
            // Highest-rated wins: when both kinds of query value are present and matched, only the
            // highest-rated tab flag is set.
            ShowPopularityTab =
                !ShowHighestRatedTab &&
                (PopularityRangeOptions.Any(option => string.Equals(
                    option.Key,
                    RequestedPopularityRange,
                    StringComparison.OrdinalIgnoreCase)) ||
                PopularityTypes.Any(option => string.Equals(
                    option.Key,
                    RequestedPopularityType,
                    StringComparison.OrdinalIgnoreCase)));
            // The "all" option passes a null type value to the service.
            var popular = await _projectionService.GetPopularityShelfAsync(
                selectedRange.Key, selectedType.Value, HttpContext.RequestAborted);

            // Filter the popularity list by the user's safe-mode preference.
            var visiblePopularSeries = popular
                .Where(entry => SafeModeService.IsContentRatingVisible(entry.ContentRating, safeModePreference))
                .ToArray();

            // Whatever IDs are collected before a failure below are kept. If the failure comes
            // first, every card shows as not in Kavita, and the shelf still renders.
            var accessiblePopularSeriesIds = new HashSet<int>();
            try
            {
                // ToDictionary needs distinct series IDs; a duplicate throws, and the catch below
                // handles it.
                var popularTypesById = visiblePopularSeries.ToDictionary(entry => entry.MangaBakaSeriesId, entry => entry.Type);
                var accessScope = await _libraryAccessService.ResolveScopeAsync(user.Id, HttpContext.RequestAborted);

                // Matches are scoped to the libraries this user can read.
                accessiblePopularSeriesIds = await _libraryAccessService.GetCompatiblePopularityMatchesAsync(
                    visiblePopularSeries, accessScope, HttpContext.RequestAborted);

                // Adds a second source of matches on top of the service's compatible matches. The
                // two are combined in the same set, so an ID found by both is counted once.
                var byMangaBakaId = await _projectionService.GetByMangaBakaIdsAsync(
                    popularTypesById.Keys.ToArray(), HttpContext.RequestAborted);
                foreach (var (mangaBakaSeriesId, matches) in byMangaBakaId)
                {
                    // A series counts as available when any of its Kavita matches sits in a
                    // library in the user's scope whose type is compatible with the MangaBaka
                    // series type.
                    if (matches.Any(match => accessScope.LibrariesById.TryGetValue(
                            match.LibraryId,
                            out var library) &&
                        KavitaLibraryTypes.IsCompatibleWithMangaBakaSeriesType(
                            library.Type,
                            popularTypesById[mangaBakaSeriesId])))
                    {
                        accessiblePopularSeriesIds.Add(mangaBakaSeriesId);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not decorate Discover popularity cards with Kavita availability");
            }

            // Only whether a cover exists reaches the card. The view fetches the image through the
            // cover handler by series ID, so the URL stays on the server.
            var popularityCards = visiblePopularSeries.Select(entry => new MangaBakaPopularityCard(
                    entry.MangaBakaSeriesId,
                    entry.Title,
                    !string.IsNullOrWhiteSpace(entry.CoverImageUrl),
                    BuildMangaBakaSubtitle(entry),
                    accessiblePopularSeriesIds.Contains(entry.MangaBakaSeriesId)))
                .ToArray();
            // The heading depends on both the range and the type, via BuildPopularityHeading.
            PopularityShelf = new MangaBakaPopularityShelf(
                BuildPopularityHeading(selectedRange, selectedType),
                popularityCards);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading the Discover MangaBaka popularity shelf");
        }

        return Page();
    }

    /// <summary>
    /// Streams a MangaBaka cover to the client after checking the stored URL, the response type and
    /// the size. Every rejection returns 404.
    /// </summary>
    public async Task<IActionResult> OnGetMangaBakaCoverAsync(int id)
    {
        // Non-positive IDs are rejected before any lookup.
        if (id <= 0)
        {
            return NotFound();
        }

        try
        {
            var coverUrl = await _projectionService.GetPopularityCoverUrlAsync(id, HttpContext.RequestAborted);

            // A null or relative URL fails TryCreate, and so does anything that is not https on
            // the cover host.
            if (!Uri.TryCreate(coverUrl, UriKind.Absolute, out var imageUri) ||
                imageUri.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(imageUri.Host, MangaBakaCoverHost, StringComparison.OrdinalIgnoreCase))
            {
                return NotFound();
            }

            var client = _httpClientFactory.CreateClient("mangabaka");
            // ResponseHeadersRead returns once headers arrive, so status, type and length are
            // checked before any of the body is read.
            using var response = await client.GetAsync(
                imageUri,
                HttpCompletionOption.ResponseHeadersRead,
                HttpContext.RequestAborted);
            if (!response.IsSuccessStatusCode ||
                response.Content.Headers.ContentType?.MediaType is not { } mediaType ||
                !mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return NotFound();
            }

            // Rejects an oversized declared length early. When Content-Length is absent the
            // pattern does not match, and the read loop below enforces the cap instead.
            if (response.Content.Headers.ContentLength is > MaxMangaBakaCoverBytes)
            {
                return NotFound();
            }

            await using var input = await response.Content.ReadAsStreamAsync(HttpContext.RequestAborted);
            await using var output = new MemoryStream();
            // Reads in 64 KiB chunks (65,536 bytes).
            var buffer = new byte[64 * 1024];
            while (true)
            {
                var count = await input.ReadAsync(buffer, HttpContext.RequestAborted);
                if (count == 0)
                {
                    break;
                }

                // Example: with 5,200,000 bytes already buffered, a full 65,536-byte read makes
                // 5,265,536, which is over 5,242,880, so the handler returns 404 rather than
                // serving a partial image.
                if (output.Length + count > MaxMangaBakaCoverBytes)
                {
                    return NotFound();
                }

                await output.WriteAsync(buffer.AsMemory(0, count), HttpContext.RequestAborted);
            }

            // Lets clients and proxies cache the image for one day (86,400 seconds).
            Response.Headers.CacheControl = "public, max-age=86400";
            return File(output.ToArray(), mediaType);
        }
        catch (OperationCanceledException) when (HttpContext.RequestAborted.IsCancellationRequested)
        {
            // A client disconnect ends quietly with an empty result and nothing logged.
            return new EmptyResult();
        }
        catch (Exception ex)
        {
            // Any other failure (lookup, network or stream) is logged at debug level and answered
            // with 404.
            _logger.LogDebug(ex, "Could not proxy MangaBaka cover for series {MangaBakaSeriesId}", id);
            return NotFound();
        }
    }

    /// <summary>
    /// Only the HighestRated kind turns on the Kavita availability marker and adds rating text; any
    /// other kind gets a plain card.
    /// </summary>
    private static BrowseCard ToDiscoveryCard(DiscoveryShelfKind kind, DiscoveryCard card)
    {
        var browseCard = new BrowseCard
        {
            SeriesId = card.SeriesId,
            Name = card.Name,
            CoverImage = card.CoverImage,
            LibraryName = card.LibraryName,
            LibraryAccentColor = card.LibraryAccentColor
        };

        if (kind == DiscoveryShelfKind.HighestRated)
        {
            browseCard.ShowKavitaAvailability = true;
            // A null displayed rating leaves RatingText unset, so no rating is shown.
            if (GetDisplayedRating(card.Rating) is { } rating)
            {
                browseCard.RatingText = rating.ToString();
            }
        }

        return browseCard;
    }

    /// <summary>
    /// Delegates to MangaBakaMetadataService so this page shows ratings the same way that service
    /// converts them.
    /// </summary>
    internal static int? GetDisplayedRating(double? rating) =>
        MangaBakaMetadataService.ToDisplayedRating(rating);

    /// <summary>
    /// Unlisted statuses, including any new ones, fall through to the generic "check back soon"
    /// text.
    /// </summary>
    private static string EmptyMessageFor(RecommendationStatus status) => status switch
    {
        RecommendationStatus.NoLibraryAccess =>
            "You don't have access to any libraries yet, so there's nothing to recommend.",
        RecommendationStatus.NoReadingHistory =>
            "Start reading a few series and we'll line up recommendations based on what readers like you enjoy.",
        _ => "No recommendations just yet — we refresh these from series that readers also enjoy. Check back soon.",
    };

    private static BrowseCard ToCard(RecommendedSeries series) => new()
    {
        SeriesId = series.SeriesId,
        Name = series.Name,
        CoverImage = series.CoverImage,
        LibraryName = series.LibraryName,
        LibraryAccentColor = series.LibraryAccentColor
    };

    /// <summary>
    /// The seed the recommendations are based on.
    /// </summary>
    private static BrowseCard ToSeedCard(SeedGroup group) => new()
    {
        SeriesId = group.SeedSeriesId,
        Name = group.SeedName,
        CoverImage = group.SeedCoverImage,
        LibraryAccentColor = group.SeedLibraryAccentColor
    };

    private static string BuildMangaBakaSubtitle(DiscoverPopularityEntry entry)
    {
        // Blank parts are dropped before joining. For example, a year of 2019 with a type that
        // humanizes to "Manga" gives "2019 · Manga".
        var subtitle = string.Join(" · ", new[]
        {
            entry.Year?.ToString(),
            SeriesDetailModel.Humanize(entry.Type)
        }.Where(part => !string.IsNullOrWhiteSpace(part)));

        // When both the year and the type are missing, the subtitle falls back to "MangaBaka".
        return subtitle.Length > 0 ? subtitle : "MangaBaka";
    }

    /// <summary>
    /// Matching is case-insensitive, so "1W" selects the one-week range. Unknown or null keys fall
    /// back to the default range.
    /// </summary>
    private static PopularityRangeOption ResolvePopularityRange(string? key) =>
        PopularityRangeOptions.FirstOrDefault(option =>
            string.Equals(option.Key, key, StringComparison.OrdinalIgnoreCase))
        ?? PopularityRangeOptions.First(option => option.Key == DefaultPopularityRangeKey);

    /// <summary>
    /// Falls back to the first option, which OnGetAsync always makes "all".
    /// </summary>
    private static PopularityTypeOption ResolvePopularityType(
        string? key,
        IReadOnlyList<PopularityTypeOption> options) =>
        options.FirstOrDefault(option => string.Equals(option.Key, key, StringComparison.OrdinalIgnoreCase))
        ?? options[0];

    /// <summary>
    /// Case-insensitive match; unknown or null keys fall back to the first preset, the 70–74 band.
    /// </summary>
    private static HighestRatedRatingPreset ResolveHighestRatedRating(string? key) =>
        HighestRatedRatingPresets.FirstOrDefault(preset =>
            string.Equals(preset.Key, key, StringComparison.OrdinalIgnoreCase))
        ?? HighestRatedRatingPresets[0];

    /// <summary>
    /// Case-insensitive match; unknown or null keys fall back to the first preset, "rating".
    /// </summary>
    private static HighestRatedSortPreset ResolveHighestRatedSort(string? key) =>
        HighestRatedSortPresets.FirstOrDefault(preset =>
            string.Equals(preset.Key, key, StringComparison.OrdinalIgnoreCase))
        ?? HighestRatedSortPresets[0];

    /// <summary>
    /// The "all" type uses the range heading as is. Otherwise the type label is lowercased, so a
    /// "Manhwa" type with the one-week range gives "Most popular manhwa over the past week".
    /// </summary>
    private static string BuildPopularityHeading(PopularityRangeOption range, PopularityTypeOption type) =>
        type.Value is null
            ? range.Heading
            : $"Most popular {type.Label.ToLowerInvariant()} {range.TimePhrase}";

    /// <summary>
    /// "oel" is special-cased to "OEL". Other types use Humanize, or the raw type when Humanize
    /// returns null.
    /// </summary>
    private static string HumanizePopularityType(string type) =>
        string.Equals(type, "oel", StringComparison.OrdinalIgnoreCase)
            ? "OEL"
            : SeriesDetailModel.Humanize(type) ?? type;

    /// <summary>
    /// A missing row or a value that is not a boolean leaves Discover enabled. Only a value that
    /// parses as false, such as "False", disables it.
    /// </summary>
    private async Task<bool> IsDiscoverEnabledAsync()
    {
        var value = await _appContext.ApplicationSettings.AsNoTracking()
            .Where(setting => setting.Key == "discover_enabled")
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(HttpContext.RequestAborted);
        return !bool.TryParse(value, out var enabled) || enabled;
    }
}
