/*
 * Maps Kavita series IDs to ComicVine volume IDs from a dump, preferring a stored override and
 * otherwise using a stored match row from the app database. Unlike the Comics.org resolver, it
 * runs no live search while resolving. Both lookups are batched into at most two queries before
 * the loop builds the results. The override methods edit the same rows that ResolveAsync checks
 * first, and saveChanges lets a caller batch several edits into one save.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public class SeriesCvDumpResolver
{
    private readonly AppDbContext _appContext;
    private readonly KavitaDbContext _kavitaContext;
    private readonly CvDumpMetadataService _cvDumpMetadataService;

    public SeriesCvDumpResolver(
        AppDbContext appContext,
        KavitaDbContext kavitaContext,
        CvDumpMetadataService cvDumpMetadataService)
    {
        _appContext = appContext;
        _kavitaContext = kavitaContext;
        _cvDumpMetadataService = cvDumpMetadataService;
    }

    public async Task<IReadOnlyDictionary<int, CvDumpResolution>> ResolveAsync(
        IReadOnlyCollection<int> kavitaSeriesIds,
        CancellationToken cancellationToken = default)
    {
        var resolved = new Dictionary<int, CvDumpResolution>();
        // Zero, negative and repeated IDs are dropped, so they get no entry in the result.
        var ids = kavitaSeriesIds.Where(id => id > 0).Distinct().ToArray();
        if (ids.Length == 0)
        {
            return resolved;
        }

        var overrides = await _appContext.CvDumpSeriesOverrides
            .Where(o => ids.Contains(o.KavitaSeriesId))
            .Select(o => new { o.KavitaSeriesId, o.VolumeId })
            .ToDictionaryAsync(o => o.KavitaSeriesId, o => o.VolumeId, cancellationToken);

        var unresolvedIds = ids.Where(id => !overrides.ContainsKey(id)).ToArray();
        // Match rows are read only for series with no override, and the query is skipped when
        // every ID has one.
        var autoMatches = unresolvedIds.Length == 0
            ? new Dictionary<int, int?>()
            : await _appContext.CvDumpSeriesMatches
                .Where(match => unresolvedIds.Contains(match.KavitaSeriesId))
                .Select(match => new { match.KavitaSeriesId, match.VolumeId })
                .ToDictionaryAsync(match => match.KavitaSeriesId, match => match.VolumeId, cancellationToken);

        foreach (var seriesId in ids)
        {
            if (overrides.TryGetValue(seriesId, out var overrideVolumeId))
            {
                // Any override row wins, including one with a null VolumeId from
                // ClearOverrideAsync. It is reported as source Override with that null ID, so the
                // stored auto match is never consulted.
                resolved[seriesId] = new CvDumpResolution(seriesId, overrideVolumeId, CvDumpMatchSource.Override);
                continue;
            }

            // A stored match counts only when its VolumeId is positive; a missing row or a null or
            // non-positive ID gives an unmatched resolution.
            resolved[seriesId] = autoMatches.TryGetValue(seriesId, out var autoVolumeId) && autoVolumeId is > 0
                ? new CvDumpResolution(seriesId, autoVolumeId, CvDumpMatchSource.Auto)
                : new CvDumpResolution(seriesId, null, CvDumpMatchSource.None);
        }

        return resolved;
    }

    public async Task<CvDumpResolution> ResolveOneAsync(
        int kavitaSeriesId,
        CancellationToken cancellationToken = default)
    {
        // ResolveAsync filters out a non-positive ID, so the fallback supplies the unmatched
        // result.
        var result = await ResolveAsync([kavitaSeriesId], cancellationToken);
        return result.TryGetValue(kavitaSeriesId, out var resolution)
            ? resolution
            : new CvDumpResolution(kavitaSeriesId, null, CvDumpMatchSource.None);
    }

    public async Task<IReadOnlyList<CvDumpMetadataService.CvDumpCandidate>> GetCandidatesAsync(
        int kavitaSeriesId,
        CancellationToken cancellationToken = default)
    {
        var seriesName = await _kavitaContext.Series
            .AsNoTracking()
            .Where(series => series.Id == kavitaSeriesId)
            .Select(series => series.Name)
            .FirstOrDefaultAsync(cancellationToken);

        // A missing series or blank name gives an empty list without querying the dump.
        if (string.IsNullOrWhiteSpace(seriesName))
        {
            return [];
        }

        var (baseName, year) = CvDumpInputExtraction.SplitTrailingYear(seriesName);
        // Up to 25 candidates are requested for the name with any trailing year split off.
        return await _cvDumpMetadataService.FindCandidatesAsync(baseName, year, 25, cancellationToken: cancellationToken);
    }

    public async Task SetOverrideAsync(
        int kavitaSeriesId,
        int volumeId,
        int? userId,
        CancellationToken cancellationToken = default,
        bool saveChanges = true)
    {
        if (volumeId <= 0)
        {
            throw new InvalidOperationException("Enter a valid positive ComicVine volume ID to apply an override.");
        }

        // The volume must exist in the dump before anything is written; an unknown ID throws and
        // leaves the override table untouched.
        var exists = await _cvDumpMetadataService.GetVolumeByIdsAsync([volumeId], cancellationToken: cancellationToken);
        if (!exists.ContainsKey(volumeId))
        {
            throw new InvalidOperationException($"ComicVine volume ID {volumeId} was not found in the configured dump.");
        }

        await UpsertOverrideAsync(kavitaSeriesId, volumeId, userId, cancellationToken, saveChanges);
    }

    /// <summary>
    /// Writes a row with a null VolumeId rather than deleting it; ResolveAsync still treats that
    /// row as an override, so it blocks the stored auto match.
    /// </summary>
    public Task ClearOverrideAsync(
        int kavitaSeriesId,
        int? userId,
        CancellationToken cancellationToken = default,
        bool saveChanges = true)
        => UpsertOverrideAsync(kavitaSeriesId, null, userId, cancellationToken, saveChanges);

    /// <summary>
    /// Removes the override so the stored auto match applies again; with no row nothing is saved.
    /// </summary>
    public async Task ResetOverrideAsync(
        int kavitaSeriesId,
        CancellationToken cancellationToken = default,
        bool saveChanges = true)
    {
        var existing = await _appContext.CvDumpSeriesOverrides
            .FirstOrDefaultAsync(o => o.KavitaSeriesId == kavitaSeriesId, cancellationToken);

        if (existing is null)
        {
            return;
        }

        _appContext.CvDumpSeriesOverrides.Remove(existing);
        if (saveChanges)
        {
            await _appContext.SaveChangesAsync(cancellationToken);
        }
    }

    private async Task UpsertOverrideAsync(
        int kavitaSeriesId,
        int? volumeId,
        int? userId,
        CancellationToken cancellationToken,
        bool saveChanges)
    {
        if (kavitaSeriesId <= 0)
        {
            throw new InvalidOperationException("A valid Kavita series is required to set a ComicVine override.");
        }

        var nowUtc = DateTime.UtcNow;
        var existing = await _appContext.CvDumpSeriesOverrides
            .FirstOrDefaultAsync(o => o.KavitaSeriesId == kavitaSeriesId, cancellationToken);

        // Inserts on the first write for a series, setting CreatedAtUtc once; later calls update
        // that row's volume, user and UpdatedAtUtc.
        if (existing is null)
        {
            existing = new CvDumpSeriesOverride
            {
                KavitaSeriesId = kavitaSeriesId,
                CreatedAtUtc = nowUtc
            };
            _appContext.CvDumpSeriesOverrides.Add(existing);
        }

        existing.VolumeId = volumeId;
        existing.OverrideByUserId = userId;
        existing.UpdatedAtUtc = nowUtc;

        // With saveChanges false the insert or update stays tracked on the shared context until
        // the caller saves it.
        if (saveChanges)
        {
            await _appContext.SaveChangesAsync(cancellationToken);
        }
    }
}
