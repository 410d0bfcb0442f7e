/*
 * Adapts comics.org matching to the provider interface. ResolveAsync asks the resolver which
 * comics.org series id each Kavita series maps to. When hydrating, it also loads the matched
 * records for title and status, then builds one ProviderSeriesMatch per resolution. HydrateAsync
 * resolves the same way, fetches the metadata records and stamps each with display text describing
 * how it was matched. The override calls and URL builders are thin pass-throughs, and no state is
 * kept between calls apart from the two injected services.
 */
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;

namespace KavitaDiscordWeb.Services.MetadataProviders;

/// <summary>
/// The comics.org (Grand Comics Database) metadata provider.
/// <para>
/// Comics.org IDs are matched by <see cref="SeriesComicsOrgResolver"/>, and the
/// stats hydration reads the matched records through <see cref="ComicsOrgMetadataService"/>.
/// Both work on the plain <see cref="ProviderSeriesMatch"/> / <see cref="SeriesHydrationRequest"/> shapes.
/// </para>
/// </summary>
public class ComicsOrgMatchProvider : IMetadataMatchProvider
{
    private readonly SeriesComicsOrgResolver _resolver;
    private readonly ComicsOrgMetadataService _metadataService;

    public ComicsOrgMatchProvider(
        SeriesComicsOrgResolver resolver,
        ComicsOrgMetadataService metadataService)
    {
        _resolver = resolver;
        _metadataService = metadataService;
    }

    public MetadataProvider Key => MetadataProvider.ComicsOrg;

    public string DisplayName => "Comics.org";

    public string ExternalLinkLabel => "Open in Comics.org";

    public string OverrideIdLabel => "Comics.org series ID";

    public string CountUnitLabel => "issues";

    public async Task<IReadOnlyDictionary<int, ProviderSeriesMatch>> ResolveAsync(
        IReadOnlyCollection<int> kavitaSeriesIds,
        bool hydrate = true,
        int? libraryId = null,
        CancellationToken cancellationToken = default)
    {
        // An empty input returns a new empty dictionary at once, so neither the resolver nor the
        // metadata service is called.
        if (kavitaSeriesIds.Count == 0)
        {
            return new Dictionary<int, ProviderSeriesMatch>();
        }

        // The resolver's dictionary drives everything below, so the result holds one entry per key
        // it returns rather than per requested id.
        var resolutions = await _resolver.ResolveAsync(kavitaSeriesIds.ToArray(), cancellationToken);

        // The matched GCD records supply title and status; they are only fetched when hydrating.
        var matchedIds = hydrate
            ? resolutions.Values
                .Where(r => r.ComicsOrgSeriesId is > 0)
                .Select(r => r.ComicsOrgSeriesId!.Value)
                .Distinct()
                .ToArray()
            : [];

        // With hydration off or no positive ids, the service call is skipped entirely and every
        // Title and Status below stays null.
        var gcdById = matchedIds.Length == 0
            ? new Dictionary<int, MangaBakaMetadataService.SeriesMetadataMatch>()
            : await _metadataService.GetSeriesByIdsAsync(matchedIds, false, cancellationToken);

        var result = new Dictionary<int, ProviderSeriesMatch>(resolutions.Count);
        foreach (var (kavitaSeriesId, resolution) in resolutions)
        {
            // ManualExternalId is filled only for admin overrides, so an automatic match reports its
            // id in ExternalId alone.
            var isOverride = resolution.Source == ComicsOrgMatchSource.ManualOverride;
            // A null or non-positive id, or an id the service returned no record for, leaves gcd
            // null, while HasMatch and ExternalId still come straight from the resolution.
            var gcd = resolution.ComicsOrgSeriesId is > 0
                && gcdById.TryGetValue(resolution.ComicsOrgSeriesId.Value, out var found)
                    ? found
                    : null;

            result[kavitaSeriesId] = new ProviderSeriesMatch(
                KavitaSeriesId: kavitaSeriesId,
                HasMatch: resolution.HasMatch,
                ExternalId: resolution.ComicsOrgSeriesId,
                Title: gcd?.Title,
                Status: gcd?.Status,
                MatchMethod: MapMethod(resolution.Source),
                HasManualOverride: isOverride,
                ManualExternalId: isOverride ? resolution.ComicsOrgSeriesId : null);
        }

        return result;
    }

    public async Task<IReadOnlyDictionary<int, MangaBakaMetadataService.SeriesMetadataMatch>> HydrateAsync(
        IReadOnlyCollection<SeriesHydrationRequest> requests,
        bool includeEnrichment = false,
        int? libraryId = null,
        CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<int, MangaBakaMetadataService.SeriesMetadataMatch>();
        if (requests.Count == 0)
        {
            return result;
        }

        var resolutions = await _resolver.ResolveAsync(
            requests.Select(request => request.KavitaSeriesId).ToArray(),
            cancellationToken);

        // Only positive ids are kept, so series without a usable id are absent from the hydration
        // result rather than mapped to null.
        var externalIdBySeries = new Dictionary<int, int>();
        foreach (var (kavitaSeriesId, resolution) in resolutions)
        {
            if (resolution.ComicsOrgSeriesId is > 0)
            {
                externalIdBySeries[kavitaSeriesId] = resolution.ComicsOrgSeriesId.Value;
            }
        }

        if (externalIdBySeries.Count == 0)
        {
            return result;
        }

        // Several Kavita series may resolve to the same comics.org id, so ids are de-duplicated
        // before fetching, and each record is reused for every series that points at it.
        var matchedById = await _metadataService.GetSeriesByIdsAsync(
            externalIdBySeries.Values.Distinct().ToArray(),
            includeEnrichment,
            cancellationToken);

        // A series whose id the service did not return is skipped, so the result can be smaller
        // than externalIdBySeries.
        foreach (var (kavitaSeriesId, comicsOrgSeriesId) in externalIdBySeries)
        {
            if (matchedById.TryGetValue(comicsOrgSeriesId, out var match))
            {
                // Every key here came from resolutions, so the indexer cannot miss. When MapMethod
                // returns null for a source other than override or title auto-match, the record's
                // own MatchMethod is kept; otherwise the with expression yields a copy carrying
                // the mapped text.
                result[kavitaSeriesId] = match with
                {
                    MatchMethod = MapMethod(resolutions[kavitaSeriesId].Source) ?? match.MatchMethod
                };
            }
        }

        return result;
    }

    public Task ApplyOverrideAsync(
        int kavitaSeriesId,
        int externalId,
        int? userId,
        CancellationToken cancellationToken = default)
    {
        return _resolver.SetOverrideAsync(kavitaSeriesId, externalId, userId, cancellationToken, true);
    }

    public Task ForceNoMatchAsync(int kavitaSeriesId, int? userId, CancellationToken cancellationToken = default)
    {
        return _resolver.ClearOverrideAsync(kavitaSeriesId, userId, cancellationToken, true);
    }

    public Task ResetToAutoAsync(int kavitaSeriesId, int? userId, CancellationToken cancellationToken = default)
    {
        return _resolver.ResetOverrideAsync(kavitaSeriesId, cancellationToken, true);
    }

    public string BuildSeriesUrl(int externalId) => $"https://www.comics.org/series/{externalId}/";

    /// <summary>
    /// EscapeDataString encodes spaces as %20, which are then swapped for plus signs. For example,
    /// "Action Comics" becomes "Action+Comics" in the q parameter, and the search is limited to
    /// series.
    /// </summary>
    public string? BuildSearchUrl(string seriesName) =>
        $"https://www.comics.org/searchNew/?q={Uri.EscapeDataString(seriesName).Replace("%20", "+")}&search_object=series";

    /// <summary>
    /// Maps the resolver's source to display text, or null when there
    /// is no match to describe.
    /// </summary>
    private static string? MapMethod(ComicsOrgMatchSource source) => source switch
    {
        ComicsOrgMatchSource.ManualOverride => "Admin override",
        ComicsOrgMatchSource.TitleAuto => "Automatic match",
        _ => null
    };
}
