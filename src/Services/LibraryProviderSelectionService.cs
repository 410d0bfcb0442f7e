/*
 * Decides which metadata provider serves each library. A stored LibraryProviderSelection row
 * overrides the library type's default provider, but only while that provider is still in the
 * type's eligible list. Otherwise the default from KavitaLibraryTypes is used, and ResolveActive
 * applies this one rule for both single and batch lookups. SetSelectionAsync checks eligibility,
 * deletes the row when the default is picked and upserts it otherwise, so this class never stores
 * the default as an override.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// The metadata provider that actually handles a library — the library type's own source normally, or a
/// provider selected at the library level instead when one exists and it's one of the provider
/// sources that library type can use.
/// </summary>
public class LibraryProviderSelectionService
{
  private readonly AppDbContext _appContext;

  public LibraryProviderSelectionService(AppDbContext appContext)
  {
    _appContext = appContext;
  }

  public async Task<MetadataProvider> GetActiveProviderAsync(
    int libraryId,
    int libraryType,
    CancellationToken cancellationToken = default)
  {
    // Null when the library has no selection row, which ResolveActive treats as no override.
    var selectedProvider = await _appContext.LibraryProviderSelections
      .AsNoTracking()
      .Where(selection => selection.LibraryId == libraryId)
      .Select(selection => (int?)selection.Provider)
      .FirstOrDefaultAsync(cancellationToken);

    return ResolveActive(libraryType, selectedProvider);
  }

  public async Task<IReadOnlyDictionary<int, MetadataProvider>> GetActiveProvidersAsync(
    IReadOnlyDictionary<int, int> libraryTypeById,
    CancellationToken cancellationToken = default)
  {
    // The keys are copied into a list so the query can filter on them with Contains.
    var libraryIds = libraryTypeById.Keys.ToList();

    // Rows are keyed by LibraryId, so two selection rows for one library would make this call
    // throw.
    var selections = await _appContext.LibraryProviderSelections
      .AsNoTracking()
      .Where(selection => libraryIds.Contains(selection.LibraryId))
      .ToDictionaryAsync(
        selection => selection.LibraryId,
        selection => selection.Provider,
        cancellationToken);

    // Every library in the input gets an entry, and libraries without a selection fall back to
    // their type's default.
    return libraryTypeById.ToDictionary(
      pair => pair.Key,
      pair => ResolveActive(pair.Value, selections.TryGetValue(pair.Key, out var provider) ? provider : null));
  }

  public async Task<IReadOnlyDictionary<int, MetadataProvider>> GetSelectionsAsync(
    CancellationToken cancellationToken = default)
  {
    // Returns the raw stored choices with no eligibility check, unlike the two active-provider
    // methods.
    var rows = await _appContext.LibraryProviderSelections
      .AsNoTracking()
      .Select(selection => new { selection.LibraryId, selection.Provider })
      .ToListAsync(cancellationToken);

    return rows.ToDictionary(row => row.LibraryId, row => (MetadataProvider)row.Provider);
  }

  /// <summary>
  /// Pick which user-selectable provider the library uses. Selecting the library type's own source just
  /// clears the override, so the library goes back to its default.
  /// </summary>
  public async Task SetSelectionAsync(
    int libraryId,
    int libraryType,
    MetadataProvider provider,
    int? userId,
    CancellationToken cancellationToken = default)
  {
    // The check runs before any read or write, so an ineligible provider leaves the existing row
    // unchanged.
    if (!KavitaLibraryTypes.GetEligibleProviders(libraryType).Contains(provider))
    {
      throw new InvalidOperationException($"{provider} is not an eligible metadata provider for this library type.");
    }

    var existing = await _appContext.LibraryProviderSelections
      .FirstOrDefaultAsync(selection => selection.LibraryId == libraryId, cancellationToken);

    // Picking the type's own provider deletes the override instead of storing it. When no row
    // exists there is nothing to save.
    if (provider == KavitaLibraryTypes.GetMetadataProvider(libraryType))
    {
      if (existing != null)
      {
        _appContext.LibraryProviderSelections.Remove(existing);
        await _appContext.SaveChangesAsync(cancellationToken);
      }

      return;
    }

    // A new row is added here, while a found row is already tracked, so the single
    // SaveChangesAsync below persists either case.
    if (existing == null)
    {
      existing = new LibraryProviderSelection { LibraryId = libraryId };
      _appContext.LibraryProviderSelections.Add(existing);
    }

    existing.Provider = (int)provider;
    existing.UpdatedAtUtc = DateTime.UtcNow;
    existing.UpdatedByUserId = userId;

    await _appContext.SaveChangesAsync(cancellationToken);
  }

  private static MetadataProvider ResolveActive(int libraryType, int? selectedProvider)
  {
    // A stored value that is no longer eligible for the type is silently ignored rather than
    // rejected, and the type's default is returned.
    if (selectedProvider is { } value
        && KavitaLibraryTypes.GetEligibleProviders(libraryType).Contains((MetadataProvider)value))
    {
      return (MetadataProvider)value;
    }

    return KavitaLibraryTypes.GetMetadataProvider(libraryType);
  }
}
