namespace KavitaDiscordWeb.Services.MetadataProviders;

using KavitaDiscordWeb.Models;

/// <summary>
/// Abstraction over a per-series metadata match source (MangaBaka, MangaUpdates, etc.). Each
/// implementation owns its own resolver, sqlite, and hydration pipeline; this interface
/// consolidates just enough surface for admin/library-chip dispatch and the provider-chip
/// presentation layer.
/// </summary>
public interface IMetadataMatchProvider
{
    /// <summary>
    /// Stable identifier used for DB rows (LibraryProviderSelection.Provider) and audit logs.
    /// </summary>
    MetadataProvider Key { get; }

    /// <summary>
    /// Human-readable name surfaced in the admin dropdown and chip tooltips.
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// Button label surfaced on the series detail page's "open at provider" link. Spelled
    /// "Open in X" so the action is explicit even on the smaller mobile layout.
    /// </summary>
    string ExternalLinkLabel { get; }

    /// <summary>
    /// Noun phrase surfaced above the admin override input — e.g. "MangaBaka series ID".
    /// </summary>
    string OverrideIdLabel { get; }

    /// <summary>
    /// Unit noun we count hydrated entries in (e.g. "chapters"). Lets the stats strip read
    /// naturally when the source's count semantics change.
    /// </summary>
    string CountUnitLabel { get; }

    /// <summary>
    /// Resolves provider-side IDs for a batch of Kavita series. Suitable for the
    /// library/collection listing pages where only the external link + chip need to show.
    /// When <paramref name="hydrate"/> is false, no title/status lookup is done.
    /// </summary>
    Task<IReadOnlyDictionary<int, ProviderSeriesMatch>> ResolveAsync(
        IReadOnlyCollection<int> kavitaSeriesIds,
        bool hydrate = true,
        int? libraryId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Full hydration for the series detail page: match + summary/status/counts. Accepts the
    /// richer input than <see cref="ResolveAsync"/> because hydration is sensitive to
    /// library-aware path resolution + title/year signals for fallback matching.
    /// </summary>
    Task<IReadOnlyDictionary<int, MangaBakaMetadataService.SeriesMetadataMatch>> HydrateAsync(
        IReadOnlyCollection<SeriesHydrationRequest> requests,
        bool includeEnrichment = false,
        int? libraryId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Admin overrides write a provider-specific identifier in <see cref="int"/> form.
    /// </summary>
    Task ApplyOverrideAsync(int kavitaSeriesId, int externalId, int? userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records an explicit no-match decision for the series. This differs from ResetToAutoAsync,
    /// which hands the series back to automatic matching. kavitaSeriesId is the Kavita ID, not a
    /// provider ID, and userId may be null.
    /// </summary>
    Task ForceNoMatchAsync(int kavitaSeriesId, int? userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Undoes an earlier ApplyOverrideAsync or ForceNoMatchAsync so the provider's automatic
    /// matching decides again. Callers wanting "never match" must use ForceNoMatchAsync instead,
    /// because a reset can land on an automatic match.
    /// </summary>
    Task ResetToAutoAsync(int kavitaSeriesId, int? userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Canonical URL used when admin doesn't supply a custom link. The series detail page's
    /// per-series override layer can still replace this for one-off cases.
    /// </summary>
    string BuildSeriesUrl(int externalId);

    /// <summary>
    /// Fallback search URL when we don't yet have an external ID — typically a "this Kavita
    /// series might be on the provider, click to verify" affordance.
    /// </summary>
    string BuildSearchUrl(string seriesName);
}
