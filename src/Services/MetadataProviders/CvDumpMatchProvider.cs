using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;

namespace KavitaDiscordWeb.Services.MetadataProviders;

/// <summary>
/// The ComicVine (cvdump) metadata provider.
/// <para>
/// ComicVine volume IDs are matched by <see cref="SeriesCvDumpResolver"/>, and the
/// stats hydration reads the cvdump data through <see cref="CvDumpMetadataService"/>.
/// Both work on the plain <see cref="ProviderSeriesMatch"/> / <see cref="SeriesHydrationRequest"/>
/// shapes.
/// </para>
/// </summary>
public class CvDumpMatchProvider : IMetadataMatchProvider
{
    private readonly SeriesCvDumpResolver _resolver;
    private readonly CvDumpMetadataService _metadataService;

    public CvDumpMatchProvider(
        SeriesCvDumpResolver resolver,
        CvDumpMetadataService metadataService)
    {
        _resolver = resolver;
        _metadataService = metadataService;
    }

    public MetadataProvider Key => MetadataProvider.CvDump;

    public string DisplayName => "ComicVine";

    public string ExternalLinkLabel => "Open in ComicVine";

    public string OverrideIdLabel => "ComicVine volume ID";

    public string CountUnitLabel => "issues";

    public async Task<IReadOnlyDictionary<int, ProviderSeriesMatch>> ResolveAsync(
        IReadOnlyCollection<int> kavitaSeriesIds,
        bool hydrate = true,
        int? libraryId = null,
        CancellationToken cancellationToken = default)
    {
        if (kavitaSeriesIds.Count == 0)
        {
            return new Dictionary<int, ProviderSeriesMatch>();
        }

        var resolutions = await _resolver.ResolveAsync(kavitaSeriesIds.ToArray(), cancellationToken);

        // The matched volume records supply title and status; they are only fetched when hydrating.
        var matchedIds = hydrate
            ? resolutions.Values
                .Where(r => r.VolumeId is > 0)
                .Select(r => r.VolumeId!.Value)
                .Distinct()
                .ToArray()
            : [];

        var volumesById = matchedIds.Length == 0
            ? new Dictionary<int, MangaBakaMetadataService.SeriesMetadataMatch>()
            : await _metadataService.GetVolumeByIdsAsync(matchedIds, cancellationToken);

        var result = new Dictionary<int, ProviderSeriesMatch>(resolutions.Count);
        foreach (var (kavitaSeriesId, resolution) in resolutions)
        {
            var isOverride = resolution.Source == CvDumpMatchSource.ManualOverride;
            var volume = resolution.VolumeId is > 0
                && volumesById.TryGetValue(resolution.VolumeId.Value, out var found)
                    ? found
                    : null;

            result[kavitaSeriesId] = new ProviderSeriesMatch(
                KavitaSeriesId: kavitaSeriesId,
                HasMatch: resolution.HasMatch,
                ExternalId: resolution.VolumeId,
                Title: volume?.Title,
                Status: volume?.Status,
                MatchMethod: MapMethod(resolution.Source),
                HasManualOverride: isOverride,
                ManualExternalId: isOverride ? resolution.VolumeId : null);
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

        // Which cvdump volume maps to each kavita series.
        var resolutions = await _resolver.ResolveAsync(
            requests.Select(request => request.KavitaSeriesId).ToArray(),
            cancellationToken);

        // kavitaSeriesId -> (cvdumpVolumeId, matchMethod).
        var matchBySeries = new Dictionary<int, (int VolumeId, string MatchMethod)>();
        foreach (var (kavitaSeriesId, resolution) in resolutions)
        {
            if (resolution.VolumeId is > 0)
            {
                // MapMethod can give null here; the later IsNullOrWhiteSpace check then keeps the
                // volume's own method.
                matchBySeries[kavitaSeriesId] = (resolution.VolumeId.Value, MapMethod(resolution.Source));
            }
        }

        // Series the resolver did not place, and that are not suppressed, fall through to
        // the volume scorer using their title and any trailing year.
        var unmatchedRequests = requests
            .Where(request => !matchBySeries.ContainsKey(request.KavitaSeriesId)
                && !IsSuppressed(resolutions, request))
            .Select(request =>
            {
                // A blank SeriesName falls back to the localized, then original name; if all are
                // missing the title is empty and the series is filtered out below.
                var query = string.IsNullOrWhiteSpace(request.SeriesName)
                    ? request.LocalizedName ?? request.OriginalName ?? string.Empty
                    : request.SeriesName;
                // A trailing year is split off as a separate hint, so "Saga 2012" is scored as
                // title "Saga" with year 2012.
                var (cleanTitle, year) = CvDumpInputExtraction.SplitTrailingYear(query);
                // Only the correlation id, title and year are supplied; the remaining inputs are
                // left empty.
                return new CvDumpMetadataService.CvDumpSeriesInput(
                    request.KavitaSeriesId,
                    cleanTitle,
                    year,
                    null,
                    Array.Empty<int>());
            })
            .Where(input => !string.IsNullOrWhiteSpace(input.Title))
            .ToList();

        if (unmatchedRequests.Count > 0)
        {
            // Scorer results come back keyed by CorrelationId, which is the Kavita series id set
            // above, so they slot into the same map.
            var volumeResolutions = await _metadataService.ResolveSeriesAsync(
                unmatchedRequests,
                cancellationToken: cancellationToken);

            foreach (var resolution in volumeResolutions)
            {
                // Only auto-accepted volume matches are used.
                if (!resolution.AutoAccepted || resolution.VolumeId is not > 0)
                {
                    continue;
                }

                // DescribeTier turns a tier like "cvdump (exact title)" into "exact title".
                matchBySeries[resolution.CorrelationId] =
                    (resolution.VolumeId.Value, DescribeTier(resolution.MatchMethod));
            }
        }

        if (matchBySeries.Count == 0)
        {
            return result;
        }

        // Resolver and scorer matches are fetched in one de-duplicated batch; series whose volume
        // is absent from the result are left out of the returned map.
        var matchedById = await _metadataService.GetVolumeByIdsAsync(
            matchBySeries.Values.Select(match => match.VolumeId).Distinct().ToArray(),
            cancellationToken);

        foreach (var (kavitaSeriesId, match) in matchBySeries)
        {
            if (!matchedById.TryGetValue(match.VolumeId, out var volume))
            {
                continue;
            }

            // A recorded match method replaces the volume's own.
            result[kavitaSeriesId] = !string.IsNullOrWhiteSpace(match.MatchMethod)
                ? volume with { MatchMethod = match.MatchMethod }
                : volume;
        }

        return result;
    }

    /// <summary>
    /// Turns a stored match tier into reader-facing text by stripping a surrounding
    /// "cvdump (...)" wrapper; anything else is returned as written.
    /// </summary>
    private static string DescribeTier(string matchMethod)
    {
        const string prefix = "cvdump (";
        // Both the prefix and the closing parenthesis must be present; "cvdump ()" yields an empty
        // string, which the caller treats as no method.
        return matchMethod.StartsWith(prefix, StringComparison.Ordinal) && matchMethod.EndsWith(')')
            ? matchMethod[prefix.Length..^1]
            : matchMethod;
    }

    /// <summary>
    /// True when the resolution is an admin override without a volume, i.e. the series was
    /// deliberately left unmatched, so the hydration fall-through must leave it unfilled.
    /// </summary>
    private static bool IsSuppressed(
        IReadOnlyDictionary<int, CvDumpResolution> resolutions,
        SeriesHydrationRequest request)
    {
        // A series missing from the resolutions is not suppressed and may still be scored.
        return resolutions.TryGetValue(request.KavitaSeriesId, out var resolution)
            && resolution.Source == CvDumpMatchSource.ManualOverride
            && resolution.VolumeId is null;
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
        // The user id is accepted but not passed on when resetting.
        return _resolver.ResetOverrideAsync(kavitaSeriesId, cancellationToken, true);
    }

    public string BuildSeriesUrl(int externalId) =>
        $"https://comicvine.gamespot.com/volume/4050-{externalId}/";

    public string? BuildSearchUrl(string seriesName) =>
        $"https://comicvine.gamespot.com/search/?q={Uri.EscapeDataString(seriesName)}&indices%5B0%5D=volume";

    /// <summary>
    /// Maps the resolver's source to display text, or null when there is no
    /// match to describe.
    /// </summary>
    private static string? MapMethod(CvDumpMatchSource source) => source switch
    {
        CvDumpMatchSource.ManualOverride => "Admin override",
        CvDumpMatchSource.AutoMatch => "Automatic match",
        _ => null
    };
}
