namespace KavitaDiscordWeb.Services.MetadataProviders;

using KavitaDiscordWeb.Models;

/// <summary>
/// Resolves the active metadata provider for a request. Picks the library's stored selection
/// from <see cref="LibraryProviderSelectionService"/> and falls back to library-type defaults
/// when no explicit row exists.
/// </summary>
public class MetadataProviderRegistry
{
    private readonly IReadOnlyDictionary<MetadataProvider, IMetadataMatchProvider> _byKey;
    private readonly LibraryProviderSelectionService _selectionService;

    public MetadataProviderRegistry(
        IEnumerable<IMetadataMatchProvider> providers,
        LibraryProviderSelectionService selectionService)
    {
        // ToDictionary throws ArgumentException if two registered providers report the same Key,
        // so a duplicate fails at construction.
        _byKey = providers.ToDictionary(provider => provider.Key);
        _selectionService = selectionService;
    }

    /// <summary>
    /// Returns null when a stored or default key has no registered provider, so callers must handle
    /// null.
    /// </summary>
    public IMetadataMatchProvider? Get(MetadataProvider key)
        => _byKey.TryGetValue(key, out var provider) ? provider : null;

    /// <summary>
    /// The provider a library type uses by default, whatever an admin selected; null for types
    /// without one.
    /// </summary>
    public IMetadataMatchProvider? ForLibraryType(int libraryType)
        => Get(KavitaLibraryTypes.GetMetadataProvider(libraryType));

    /// <summary>
    /// Resolves the active provider for a single library, falling back to library-type default
    /// when the admin hasn't picked one explicitly.
    /// </summary>
    public async Task<IMetadataMatchProvider?> GetActiveForLibraryAsync(
        int libraryId,
        int libraryType,
        CancellationToken cancellationToken = default)
    {
        var key = await _selectionService.GetActiveProviderAsync(libraryId, libraryType, cancellationToken);
        return Get(key);
    }

    /// <summary>
    /// Bulk variant for library listings: per-library provider per response.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, IMetadataMatchProvider>> GetActiveForLibrariesAsync(
        IReadOnlyDictionary<int, int> libraryTypeById,
        CancellationToken cancellationToken = default)
    {
        var keyByLibrary = await _selectionService.GetActiveProvidersAsync(libraryTypeById, cancellationToken);
        var resolved = new Dictionary<int, IMetadataMatchProvider>(keyByLibrary.Count);
        foreach (var (libraryId, key) in keyByLibrary)
        {
            var provider = Get(key);
            // A library whose key has no registered provider is left out, not mapped to null.
            // Callers must treat a missing library ID as "no provider".
            if (provider is not null)
            {
                resolved[libraryId] = provider;
            }
        }

        return resolved;
    }
}
