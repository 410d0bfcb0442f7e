namespace KavitaDiscordWeb.Services.MetadataProviders;

/// <summary>
/// Provider-neutral hydration input: the least-common-denominator surface that all providers
/// can satisfy. Implementations that don't need a given field (e.g. a provider that doesn't
/// key off AniList) simply ignore it.
/// </summary>
public sealed record SeriesHydrationRequest
{
    public int KavitaSeriesId { get; init; }
    public int LibraryId { get; init; }
    /// <summary>
    /// These strings have no initializer, so a request that omits them holds null despite the
    /// non-nullable type.
    /// </summary>
    public string SeriesName { get; init; }
    public string LocalizedName { get; init; }
    public string OriginalName { get; init; }
    public string SortName { get; init; }
    public int AniListId { get; init; }
    public int MalId { get; init; }
    public int MangaBakaId { get; init; }
}
