/*
 * Maps Kavita series ids to MangaBaka series ids by taking the first source that has one: a stored
 * manual override in the app database, then the id in Kavita's own series table, then a matched
 * library inventory row. ResolveAsync does this for a given set of ids and ResolveAllAsync for
 * every series at once. ResolveReverseAsync inverts the full map, and ResolveOneAsync wraps
 * ResolveAsync for one id. With followMerges, matched ids go through the metadata service and are
 * replaced when it maps them to a different id. The override methods write the rows that both
 * resolvers check first, and with saveChanges false the change stays tracked on the shared context
 * for the caller to save.
 */
using Microsoft.EntityFrameworkCore;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services;

public class SeriesMangaBakaResolver
{
    private readonly AppDbContext _appContext;
    private readonly KavitaDbContext _kavitaContext;
    private readonly MangaBakaMetadataService _mangaBakaMetadataService;
    private readonly ILogger<SeriesMangaBakaResolver> _logger;

    public SeriesMangaBakaResolver(
        AppDbContext appContext,
        KavitaDbContext kavitaContext,
        MangaBakaMetadataService mangaBakaMetadataService,
        ILogger<SeriesMangaBakaResolver> logger)
    {
        _appContext = appContext;
        _kavitaContext = kavitaContext;
        _mangaBakaMetadataService = mangaBakaMetadataService;
        _logger = logger;
    }

    /// <summary>
    /// Drops non-positive and duplicate ids first, so [5, 5, -1, 7] queries only 5 and 7, and an
    /// empty result skips every query. An id that no source matches gets no entry at all. An id
    /// with a cleared override gets a NoMatch entry.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, MangaBakaResolution>> ResolveAsync(
        IReadOnlyCollection<int> kavitaSeriesIds,
        CancellationToken cancellationToken = default,
        bool followMerges = false)
    {
        var ids = kavitaSeriesIds.Where(id => id > 0).Distinct().ToArray();
        if (ids.Length == 0)
        {
            return new Dictionary<int, MangaBakaResolution>();
        }

        // Keyed by Kavita series id, so ToDictionaryAsync would throw if two override rows shared
        // one series. The value is nullable because a cleared override stores null.
        var overrides = await _appContext.SeriesMangaBakaOverrides
            .AsNoTracking()
            .Where(o => ids.Contains(o.KavitaSeriesId))
            .Select(o => new { o.KavitaSeriesId, o.MangaBakaSeriesId })
            .ToDictionaryAsync(o => o.KavitaSeriesId, o => o.MangaBakaSeriesId, cancellationToken);

        // Only a positive MangaBakaId counts as a Kavita-side match.
        var kavitaMatches = await _kavitaContext.Series
            .AsNoTracking()
            .Where(series => ids.Contains(series.Id) && series.MangaBakaId > 0)
            .Select(series => new { series.Id, series.MangaBakaId })
            .ToDictionaryAsync(series => series.Id, series => series.MangaBakaId, cancellationToken);

        var inventoryRows = await _appContext.LibraryInventorySeries
            .AsNoTracking()
            .Where(row => row.KavitaSeriesId != null
                && ids.Contains(row.KavitaSeriesId.Value)
                && row.HasMangaBakaMatch
                && row.MangaBakaSeriesId != null)
            .Select(row => new
            {
                KavitaSeriesId = row.KavitaSeriesId!.Value,
                MangaBakaSeriesId = row.MangaBakaSeriesId!.Value
            })
            .ToListAsync(cancellationToken);

        // One series can have several matched inventory rows. The first row returned is kept, and
        // since the query has no ordering, which row that is among conflicting ones is not fixed.
        var inventoryMatches = inventoryRows
            .GroupBy(row => row.KavitaSeriesId)
            .ToDictionary(group => group.Key, group => group.First().MangaBakaSeriesId);

        var results = new Dictionary<int, MangaBakaResolution>(ids.Length);

        // The checks run in priority order: override, then Kavita, then inventory. Each match ends
        // with continue, so a lower source never replaces a higher one.
        foreach (var id in ids)
        {
            if (overrides.TryGetValue(id, out var overrideId))
            {
                // A stored override with a null or non-positive id means "explicitly unmatched".
                // The `continue` skips the Kavita and inventory sources, so a cleared override
                // hides their matches and the series gets a NoMatch entry.
                results[id] = overrideId is > 0
                    ? new MangaBakaResolution(id, overrideId, MangaBakaMatchSource.ManualOverride)
                    : new MangaBakaResolution(id, null, MangaBakaMatchSource.NoMatch);

                continue;
            }

            if (kavitaMatches.TryGetValue(id, out var kavitaMatchId))
            {
                results[id] = new MangaBakaResolution(
                    id,
                    kavitaMatchId,
                    MangaBakaMatchSource.Kavita);
                continue;
            }

            // Last source, so no continue is needed. A series found nowhere is simply left out of
            // results.
            if (inventoryMatches.TryGetValue(id, out var inventoryMatchId))
            {
                results[id] = new MangaBakaResolution(
                    id,
                    inventoryMatchId,
                    MangaBakaMatchSource.InventoryAuto);
            }
        }

        // Only matched entries carry a positive catalogue id, so the `!.Value` below holds.
        // The merge lookup is skipped when nothing matched.
        if (followMerges && results.Values.Any(resolution => resolution.HasMatch))
        {
            // Ids missing from the mapping, or mapped to themselves, keep their stored value in
            // the loop below.
            var mapping = await _mangaBakaMetadataService.ResolveEffectiveSeriesIdsAsync(
                results.Values.Where(resolution => resolution.HasMatch).Select(resolution => resolution.MangaBakaSeriesId!.Value).Distinct(),
                cancellationToken);

            // Iterates a snapshot so that writing back into results does not change the collection
            // being enumerated.
            foreach (var (id, resolution) in results.ToList())
            {
                if (resolution.HasMatch && mapping.TryGetValue(resolution.MangaBakaSeriesId!.Value, out var effectiveId)
                    && effectiveId != resolution.MangaBakaSeriesId!.Value)
                {
                    // The with-expression copies the resolution and changes only the id, so a
                    // merged match still reports its original source.
                    results[id] = resolution with { MangaBakaSeriesId = effectiveId };
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Sets priority by write order instead of lookups: inventory rows are added first, Kavita
    /// matches overwrite them, and overrides overwrite or remove last. Unlike ResolveAsync, this
    /// never yields NoMatch entries, and every entry left has a positive id.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, MangaBakaResolution>> ResolveAllAsync(
        CancellationToken cancellationToken = default,
        bool followMerges = false)
    {
        var overrideRows = await _appContext.SeriesMangaBakaOverrides
            .AsNoTracking()
            .Select(o => new { o.KavitaSeriesId, o.MangaBakaSeriesId })
            .ToListAsync(cancellationToken);

        var kavitaMatches = await _kavitaContext.Series
            .AsNoTracking()
            .Where(series => series.MangaBakaId > 0)
            .Select(series => new { series.Id, series.MangaBakaId })
            .ToListAsync(cancellationToken);

        var inventoryMatches = await _appContext.LibraryInventorySeries
            .AsNoTracking()
            .Where(row => row.KavitaSeriesId != null
                && row.HasMangaBakaMatch
                && row.MangaBakaSeriesId != null)
            .Select(row => new
            {
                KavitaSeriesId = row.KavitaSeriesId!.Value,
                MangaBakaSeriesId = row.MangaBakaSeriesId!.Value
            })
            .ToListAsync(cancellationToken);

        // The sum of the three row counts is an upper bound on the entry count, used only as
        // initial capacity.
        var results = new Dictionary<int, MangaBakaResolution>(
            overrideRows.Count + kavitaMatches.Count + inventoryMatches.Count);

        // TryAdd keeps the first inventory row per series and ignores later ones, like
        // group.First() in ResolveAsync.
        foreach (var inventory in inventoryMatches)
        {
            results.TryAdd(
                inventory.KavitaSeriesId,
                new MangaBakaResolution(
                    inventory.KavitaSeriesId,
                    inventory.MangaBakaSeriesId,
                    MangaBakaMatchSource.InventoryAuto));
        }

        // The indexer replaces any inventory entry for the same series.
        foreach (var match in kavitaMatches)
        {
            results[match.Id] = new MangaBakaResolution(
                match.Id,
                match.MangaBakaId,
                MangaBakaMatchSource.Kavita);
        }

        // Overrides run last so they take precedence over both sources above.
        foreach (var row in overrideRows)
        {
            if (row.MangaBakaSeriesId is > 0)
            {
                results[row.KavitaSeriesId] = new MangaBakaResolution(
                    row.KavitaSeriesId,
                    row.MangaBakaSeriesId,
                    MangaBakaMatchSource.ManualOverride);
            }
            else
            {
                // A cleared override, as in ResolveAsync. Removing the entry drops any Kavita or
                // inventory match added above, so the series has no match here.
                results.Remove(row.KavitaSeriesId);
            }
        }

        // No HasMatch filter is needed because every remaining entry has a positive id, which also
        // makes the !.Value below hold.
        if (followMerges && results.Count > 0)
        {
            var mapping = await _mangaBakaMetadataService.ResolveEffectiveSeriesIdsAsync(
                results.Values.Select(resolution => resolution.MangaBakaSeriesId!.Value).Distinct(),
                cancellationToken);

            foreach (var (id, resolution) in results.ToList())
            {
                if (mapping.TryGetValue(resolution.MangaBakaSeriesId!.Value, out var effectiveId)
                    && effectiveId != resolution.MangaBakaSeriesId!.Value)
                {
                    results[id] = resolution with { MangaBakaSeriesId = effectiveId };
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Loads the full map through ResolveAllAsync and then filters it, so the cost does not shrink
    /// with fewer requested ids. If series 3 and 9 both resolve to 100, asking for [100] returns
    /// {100: [3, 9]}. Requested ids with no series are left out. With followMerges, ids are
    /// compared after merging, so stored ids merged into a requested one match it.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, IReadOnlyList<int>>> ResolveReverseAsync(
        IReadOnlyCollection<int> mangaBakaSeriesIds,
        CancellationToken cancellationToken = default,
        bool followMerges = false)
    {
        var ids = mangaBakaSeriesIds.Where(id => id > 0).Distinct().ToArray();
        if (ids.Length == 0)
        {
            return new Dictionary<int, IReadOnlyList<int>>();
        }

        var resolved = await ResolveAllAsync(cancellationToken, followMerges);
        if (resolved.Count == 0)
        {
            return new Dictionary<int, IReadOnlyList<int>>();
        }

        // A set gives constant-time membership checks in the filter below.
        var wanted = ids.ToHashSet();

        return resolved.Values
            .Where(resolution => resolution.HasMatch && wanted.Contains(resolution.MangaBakaSeriesId!.Value))
            .GroupBy(resolution => resolution.MangaBakaSeriesId!.Value)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<int>)group.Select(resolution => resolution.KavitaSeriesId).Distinct().ToList());
    }

    /// <summary>
    /// Never follows merges. A cleared override comes back as NoMatch from ResolveAsync, and a
    /// series no source matches comes back as None from the fallback here.
    /// </summary>
    public async Task<MangaBakaResolution> ResolveOneAsync(
        int kavitaSeriesId,
        CancellationToken cancellationToken = default)
    {
        var map = await ResolveAsync([kavitaSeriesId], cancellationToken);
        return map.TryGetValue(kavitaSeriesId, out var resolution)
            ? resolution
            : new MangaBakaResolution(kavitaSeriesId, null, MangaBakaMatchSource.None);
    }

    /// <summary>
    /// Checks that the id is positive and that the metadata service returns that series before
    /// writing anything. The Kavita id is checked later, inside UpsertOverrideAsync, after that
    /// lookup.
    /// </summary>
    public async Task SetOverrideAsync(
        int kavitaSeriesId,
        int mangaBakaSeriesId,
        int? userId,
        CancellationToken cancellationToken = default,
        bool saveChanges = true)
    {
        if (mangaBakaSeriesId <= 0)
        {
            throw new InvalidOperationException("Enter a valid positive MangaBaka series ID to apply an override.");
        }

        var existing = await _mangaBakaMetadataService.GetSeriesByIdsAsync([mangaBakaSeriesId], cancellationToken: cancellationToken);
        if (!existing.ContainsKey(mangaBakaSeriesId))
        {
            throw new InvalidOperationException($"MangaBaka series ID {mangaBakaSeriesId} was not found in the configured database.");
        }

        await UpsertOverrideAsync(kavitaSeriesId, mangaBakaSeriesId, userId, cancellationToken, saveChanges);
    }

    /// <summary>
    /// Stores an override with a null id instead of deleting the row. The row still takes priority,
    /// so the series reads as unmatched even when Kavita or the inventory has a match.
    /// </summary>
    public Task ClearOverrideAsync(
        int kavitaSeriesId,
        int? userId,
        CancellationToken cancellationToken = default,
        bool saveChanges = true)
    {
        return UpsertOverrideAsync(kavitaSeriesId, null, userId, cancellationToken, saveChanges);
    }

    /// <summary>
    /// Deletes the override row, so Kavita and inventory matches apply again. When no row exists,
    /// it returns without saving, even with saveChanges true.
    /// </summary>
    public async Task ResetOverrideAsync(
        int kavitaSeriesId,
        CancellationToken cancellationToken = default,
        bool saveChanges = true)
    {
        var existing = await _appContext.SeriesMangaBakaOverrides
            .FirstOrDefaultAsync(o => o.KavitaSeriesId == kavitaSeriesId, cancellationToken);
        if (existing is null)
        {
            return;
        }

        _appContext.SeriesMangaBakaOverrides.Remove(existing);
        if (saveChanges)
        {
            await _appContext.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Inserts or updates the single override row for a series. The row is loaded with tracking so
    /// that the property changes below are picked up by SaveChangesAsync.
    /// </summary>
    private async Task UpsertOverrideAsync(
        int kavitaSeriesId,
        int? mangaBakaSeriesId,
        int? userId,
        CancellationToken cancellationToken,
        bool saveChanges = true)
    {
        if (kavitaSeriesId <= 0)
        {
            throw new InvalidOperationException("A valid Kavita series is required to set a MangaBaka override.");
        }

        // One timestamp is used for both fields, so a new row has equal created and updated times.
        var nowUtc = DateTime.UtcNow;
        var existing = await _appContext.SeriesMangaBakaOverrides
            .FirstOrDefaultAsync(o => o.KavitaSeriesId == kavitaSeriesId, cancellationToken);

        if (existing is null)
        {
            // CreatedAtUtc is set only on insert. Later calls change only the updated time, the
            // user id and the MangaBaka id.
            existing = new SeriesMangaBakaOverride
            {
                KavitaSeriesId = kavitaSeriesId,
                CreatedAtUtc = nowUtc
            };
            _appContext.SeriesMangaBakaOverrides.Add(existing);
        }

        // Null here is the cleared state that the resolvers treat as explicitly unmatched.
        existing.MangaBakaSeriesId = mangaBakaSeriesId;
        existing.OverrideByUserId = userId;
        existing.UpdatedAtUtc = nowUtc;

        if (saveChanges)
        {
            await _appContext.SaveChangesAsync(cancellationToken);
        }
    }
}
