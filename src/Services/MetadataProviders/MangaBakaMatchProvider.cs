namespace KavitaDiscordWeb.Services.MetadataProviders;

using KavitaDiscordWeb.Models;

/// <summary>
/// <see cref="IMetadataMatchProvider"/> implementation wrapping the existing
/// <see cref="SeriesMangaBakaResolver"/> + <see cref="MangaBakaMetadataService"/> pair. No
/// behavior change — the interface simply gives the page/controller layer a shared handle so
/// future sources (MangaUpdates, etc.) can plug in without copying the dispatch logic.
/// </summary>
public class MangaBakaMatchProvider : IMetadataMatchProvider
{
    private readonly SeriesMangaBakaResolver _resolver;
    private readonly MangaBakaMetadataService _metadataService;

    public MangaBakaMatchProvider(
        SeriesMangaBakaResolver resolver,
        MangaBakaMetadataService metadataService)
    {
        _resolver = resolver;
        _metadataService = metadataService;
    }

    public MetadataProvider Key => MetadataProvider.MangaBaka;
    public string DisplayName => "MangaBaka";
    public string ExternalLinkLabel => "Open in MangaBaka";
    public string OverrideIdLabel => "MangaBaka series ID";
    public string CountUnitLabel => "chapters";

    public async Task<IReadOnlyDictionary<int, ProviderSeriesMatch>> ResolveAsync(
        IReadOnlyCollection<int> kavitaSeriesIds,
        bool hydrate = true,
        int? libraryId = null,
        CancellationToken cancellationToken = default)
    {
        // An empty input returns a fresh empty dictionary without calling the resolver or the
        // metadata store.
        if (kavitaSeriesIds.Count == 0)
        {
            return new Dictionary<int, ProviderSeriesMatch>();
        }

        // This bulk path only gets what the resolver answers from stored matches. HydrateAsync
        // makes the same call.
        var resolutions = await _resolver.ResolveAsync(
            kavitaSeriesIds.ToArray(),
            cancellationToken);

        // Pull title + status from the on-disk metadata in one batched pass so admin / library
        // views have something to show next to the chip without separately hitting the series
        // detail page. Skipped entirely when the caller doesn't want hydration.
        var matchedIds = !hydrate
            ? Array.Empty<int>()
            : resolutions.Values
                .Where(r => r.MangaBakaSeriesId is > 0)
                .Select(r => r.MangaBakaSeriesId!.Value)
                .Distinct()
                .ToArray();

        // The query is skipped when no positive IDs were found. Distinct above means three Kavita
        // series sharing one external ID fetch it once.
        IReadOnlyDictionary<int, MangaBakaMetadataService.SeriesMetadataMatch> metaByExternalId =
            matchedIds.Length == 0
                ? new Dictionary<int, MangaBakaMetadataService.SeriesMetadataMatch>()
                : await _metadataService.GetSeriesByIdsAsync(matchedIds, libraryId, cancellationToken);

        // There is one entry per resolution, unmatched ones included. Series the resolver returned
        // nothing for are absent, not present as empty matches.
        var materialized = new Dictionary<int, ProviderSeriesMatch>(resolutions.Count);
        foreach (var (kavitaId, resolution) in resolutions)
        {
            var isAdminOverride = resolution.Source == MangaBakaMatchSource.ManualOverride;
            MangaBakaMetadataService.SeriesMetadataMatch? metadata = null;
            // "is > 0" rules out null, zero and negative IDs, so those never get a title or
            // status. A lookup miss also leaves metadata null.
            if (resolution.MangaBakaSeriesId is > 0)
            {
                metaByExternalId.TryGetValue(resolution.MangaBakaSeriesId.Value, out metadata);
            }

            // HasMatch comes from the resolver, not from the metadata lookup, so HasMatch can be
            // true while Title and Status are null.
            materialized[kavitaId] = new ProviderSeriesMatch(
                KavitaSeriesId: kavitaId,
                HasMatch: resolution.HasMatch,
                ExternalId: resolution.MangaBakaSeriesId,
                Title: metadata?.Title,
                Status: metadata?.Status,
                MatchMethod: MapMethod(resolution.Source),
                HasManualOverride: isAdminOverride,
                ManualExternalId: isAdminOverride ? resolution.MangaBakaSeriesId : null);
        }

        return materialized;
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

        // Authoritative pass: for every Kavita series whose resolver already landed on a
        // MangaBaka ID, skip the title-fuzzy fallback and hydrate straight from that ID. The
        // resolver already handles every path (admin override > auto-promoted match >
        // inventory title match), so trust it for the matched cases.
        //
        // Suppressed cases (source == NoMatch AND no admin override) take neither pass: the
        // admin chose URL-only, and a lookup would actively undo that decision and surface
        // identity data the admin explicitly hid.
        var externalIdBySeries = new Dictionary<int, int>();
        // Only positive IDs take the ID pass. A series with an ID of 0 is not suppressed either,
        // so it goes to the fuzzy pass.
        foreach (var (kavitaId, resolution) in resolutions)
        {
            if (resolution.MangaBakaSeriesId is > 0)
            {
                externalIdBySeries[kavitaId] = resolution.MangaBakaSeriesId.Value;
            }
        }

        if (externalIdBySeries.Count > 0)
        {
            // Several Kavita series can share one external ID. It is fetched once and fanned out
            // below.
            var externalIdMatches = await _metadataService.GetSeriesByIdsAsync(
                externalIdBySeries.Values.Distinct().ToArray(),
                libraryId,
                cancellationToken);

            foreach (var (kavitaId, externalId) in externalIdBySeries)
            {
                // If the ID is missing from the store, the series stays out of result. Because it
                // has an ID it is never suppressed, so the fuzzy pass below picks it up.
                if (!externalIdMatches.TryGetValue(externalId, out var match))
                {
                    continue;
                }

                // "with" copies the record, so series sharing one external ID each get their own
                // MatchMethod. A shared match is never mutated. The resolver's label wins, and the
                // match's own label is used when MapMethod returns null.
                result[kavitaId] = match with
                {
                    MatchMethod = MapMethod(resolutions[kavitaId].Source) ?? match.MatchMethod
                };
            }
        }

        // Fuzzy pass: only requests with no ID match that the resolver did not suppress flow
        // here. The identity-less catalog books get flagged via the same path they always did —
        // we just refuse to do it for the matched ones where we already know better.
        var lookupItems = requests
            .Where(request => !result.ContainsKey(request.KavitaSeriesId) && !IsSuppressed(resolutions, request))
            .Select(request => new MangaBakaMetadataService.SeriesMetadataLookupItem
            {
                SeriesId = request.KavitaSeriesId,
                LibraryId = request.LibraryId,
                SeriesName = request.SeriesName,
                LocalizedName = request.LocalizedName,
                OriginalName = request.OriginalName,
                SortName = request.SortName,
                AniListId = request.AniListId,
                MalId = request.MalId,
                MangaBakaId = request.MangaBakaId
            })
            .ToList();

        if (lookupItems.Count > 0)
        {
            // Keys from the ID pass are filtered out of lookupItems, so this loop adds fuzzy
            // results next to the ID-pass entries.
            var fuzzyMatches = await _metadataService.FindMatchesAsync(lookupItems, cancellationToken);
            foreach (var (kavitaId, match) in fuzzyMatches)
            {
                result[kavitaId] = match;
            }
        }

        return result;
    }

    /// <summary>
    /// True only when the resolver returned a row with NoMatch and no ID at all. A series the
    /// resolver did not return is not suppressed and still gets a fuzzy lookup.
    /// </summary>
    private static bool IsSuppressed(
        IReadOnlyDictionary<int, MangaBakaResolution> resolutions,
        SeriesHydrationRequest request)
    {
        return resolutions.TryGetValue(request.KavitaSeriesId, out var resolution)
            && resolution.Source == MangaBakaMatchSource.NoMatch
            && !resolution.MangaBakaSeriesId.HasValue;
    }

    public Task ApplyOverrideAsync(
        int kavitaSeriesId,
        int externalId,
        int? userId,
        CancellationToken cancellationToken = default)
    {
        return _resolver.SetOverrideAsync(
            kavitaSeriesId,
            externalId,
            userId,
            cancellationToken,
            saveChanges: true);
    }

    public Task ForceNoMatchAsync(
        int kavitaSeriesId,
        int? userId,
        CancellationToken cancellationToken = default)
    {
        return _resolver.ClearOverrideAsync(
            kavitaSeriesId,
            userId,
            cancellationToken,
            saveChanges: true);
    }

    public Task ResetToAutoAsync(
        int kavitaSeriesId,
        int? userId,
        CancellationToken cancellationToken = default)
    {
        return _resolver.ResetOverrideAsync(kavitaSeriesId, cancellationToken, saveChanges: true);
    }

    public string BuildSeriesUrl(int externalId)
    {
        return $"https://mangabaka.org/{externalId}?utm_source=marginalia";
    }

    public string BuildSearchUrl(string seriesName)
    {
        // EscapeDataString turns a space into %20 and a literal '+' into %2B, so only real spaces
        // become '+'. "One Piece+" gives "One+Piece%2B". A null name throws ArgumentNullException.
        var escaped = Uri.EscapeDataString(seriesName).Replace("%20", "+");
        return $"https://mangabaka.org/search?q={escaped}&utm_source=marginalia";
    }

    /// <summary>
    /// NoMatch and any unlisted source map to null. ResolveAsync passes null through, and
    /// HydrateAsync falls back to the match's own label.
    /// </summary>
    private static string? MapMethod(MangaBakaMatchSource source)
    {
        return source switch
        {
            MangaBakaMatchSource.ManualOverride => "Admin override",
            MangaBakaMatchSource.Kavita => "Kavita metadata",
            MangaBakaMatchSource.InventoryAuto => "Automatic match",
            _ => null
        };
    }
}
