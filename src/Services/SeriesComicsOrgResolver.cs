/*
 * Maps Kavita series IDs to Comics.org series IDs, preferring a stored per-series override and
 * otherwise auto-matching on the Kavita series name. ResolveAsync reads the override rows in one
 * query and loads names for the remaining series from the Kavita database. It then runs one
 * candidate search per remaining series through TryAutoMatchAsync. The override methods edit the
 * rows that ResolveAsync checks first, so any stored row, even one with no Comics.org ID, stops
 * auto-matching for that series until it is removed.
 */
using System.Text.RegularExpressions;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

public class SeriesComicsOrgResolver
{
    /// <summary>
    /// Matches a four-digit year from 1800 to 2099 in parentheses at the very end of a name, with
    /// trailing whitespace allowed; "Saga (2012) " gives 2012, while "Saga 2012" or "Saga (2012)
    /// Vol 1" give no match.
    /// </summary>
    private static readonly Regex TrailingYearRegex = new(@"\((?<year>(?:18|19|20)\d{2})\)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// An auto match needs a top score of at least 140 and a lead of at least 40 over the second
    /// candidate. For example, 150 against 115 differs by 35 and is rejected, while 150 against 105
    /// is accepted.
    /// </summary>
    private const double AutoAcceptMinScore = 140;
    private const double AutoAcceptMinMargin = 40;

    private readonly AppDbContext _appContext;
    private readonly KavitaDbContext _kavitaContext;
    private readonly ComicsOrgMetadataService _comicsOrgMetadataService;
    private readonly ILogger<SeriesComicsOrgResolver> _logger;

    public SeriesComicsOrgResolver(
        AppDbContext appContext,
        KavitaDbContext kavitaContext,
        ComicsOrgMetadataService comicsOrgMetadataService,
        ILogger<SeriesComicsOrgResolver> logger)
    {
        _appContext = appContext;
        _kavitaContext = kavitaContext;
        _comicsOrgMetadataService = comicsOrgMetadataService;
        _logger = logger;
    }

    public async Task<IReadOnlyDictionary<int, ComicsOrgResolution>> ResolveAsync(
        IReadOnlyCollection<int> kavitaSeriesIds,
        CancellationToken cancellationToken = default)
    {
        var resolved = new Dictionary<int, ComicsOrgResolution>();
        // Non-positive and repeated IDs are dropped, so the result has one entry per distinct
        // positive ID and none for zero or negative input.
        var ids = kavitaSeriesIds.Where(id => id > 0).Distinct().ToArray();
        if (ids.Length == 0)
        {
            return resolved;
        }

        var overrides = await _appContext.SeriesComicsOrgOverrides
            .Where(o => ids.Contains(o.KavitaSeriesId))
            .Select(o => new { o.KavitaSeriesId, o.ComicsOrgSeriesId })
            .ToDictionaryAsync(o => o.KavitaSeriesId, o => o.ComicsOrgSeriesId, cancellationToken);

        var unresolvedIds = ids.Where(id => !overrides.ContainsKey(id)).ToArray();
        var names = unresolvedIds.Length == 0
            ? new Dictionary<int, string>()
            : await _kavitaContext.Series
                .AsNoTracking()
                .Where(series => unresolvedIds.Contains(series.Id))
                .Select(series => new { series.Id, series.Name })
                .ToDictionaryAsync(series => series.Id, series => series.Name, cancellationToken);

        foreach (var seriesId in ids)
        {
            // A row whose ID is null or not positive still wins over auto-matching but reports
            // source None; this is how a cleared override keeps a series unmatched.
            if (overrides.TryGetValue(seriesId, out var overrideId))
            {
                resolved[seriesId] = new ComicsOrgResolution(
                    seriesId,
                    overrideId,
                    overrideId.HasValue && overrideId.Value > 0 ? ComicsOrgMatchSource.Override : ComicsOrgMatchSource.None);
                continue;
            }

            // Runs one awaited search per series in sequence; a series missing from the Kavita
            // results passes null and resolves to no match.
            var autoMatchId = await TryAutoMatchAsync(names.GetValueOrDefault(seriesId), cancellationToken);
            resolved[seriesId] = new ComicsOrgResolution(
                seriesId,
                autoMatchId,
                autoMatchId.HasValue && autoMatchId.Value > 0 ? ComicsOrgMatchSource.Auto : ComicsOrgMatchSource.None);
        }

        return resolved;
    }

    public async Task<ComicsOrgResolution> ResolveOneAsync(
        int kavitaSeriesId,
        CancellationToken cancellationToken = default)
    {
        // ResolveAsync filters out IDs of zero or below and returns an empty result, so the
        // fallback returns an unmatched resolution instead of throwing.
        var result = await ResolveAsync([kavitaSeriesId], cancellationToken);
        return result.TryGetValue(kavitaSeriesId, out var resolution)
            ? resolution
            : new ComicsOrgResolution(kavitaSeriesId, null, ComicsOrgMatchSource.None);
    }

    public async Task<IReadOnlyList<ComicsOrgMetadataService.ComicsOrgCandidate>> GetCandidatesAsync(
        int kavitaSeriesId,
        CancellationToken cancellationToken = default)
    {
        var seriesName = await _kavitaContext.Series
            .AsNoTracking()
            .Where(series => series.Id == kavitaSeriesId)
            .Select(series => series.Name)
            .FirstOrDefaultAsync(cancellationToken);

        if (string.IsNullOrWhiteSpace(seriesName))
        {
            return [];
        }

        // This is the same year-split, 25-candidate search that TryAutoMatchAsync scores.
        var (baseName, year) = SplitTrailingYear(seriesName);
        return await _comicsOrgMetadataService.FindCandidatesAsync(baseName, year, null, 25, cancellationToken);
    }

    private async Task<int?> TryAutoMatchAsync(string? name, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var (baseName, year) = SplitTrailingYear(name);
        var candidates = await _comicsOrgMetadataService.FindCandidatesAsync(baseName, year, null, 25, cancellationToken);
        if (candidates.Count == 0)
        {
            return null;
        }

        // The first candidate is taken as the best. With only one candidate the margin check is
        // skipped, so a lone result scoring 140 or more is accepted.
        var top = candidates[0];
        if (top.Score < AutoAcceptMinScore)
        {
            return null;
        }

        if (candidates.Count > 1 && (top.Score - candidates[1].Score) < AutoAcceptMinMargin)
        {
            return null;
        }

        return top.SeriesId;
    }

    public async Task SetOverrideAsync(
        int kavitaSeriesId,
        int comicsOrgSeriesId,
        int? userId,
        CancellationToken cancellationToken = default,
        bool saveChanges = true)
    {
        if (comicsOrgSeriesId <= 0)
        {
            throw new InvalidOperationException("Enter a valid positive Comics.org series ID to apply an override.");
        }

        // The ID is checked against the metadata source before any row is written, so an unknown
        // ID throws and leaves overrides unchanged; this runs before UpsertOverrideAsync validates
        // the Kavita series ID.
        var exists = await _comicsOrgMetadataService.GetSeriesByIdsAsync([comicsOrgSeriesId], false, cancellationToken);
        if (!exists.ContainsKey(comicsOrgSeriesId))
        {
            throw new InvalidOperationException($"Comics.org series ID {comicsOrgSeriesId} was not found in the configured database.");
        }

        await UpsertOverrideAsync(kavitaSeriesId, comicsOrgSeriesId, userId, cancellationToken, saveChanges);
    }

    /// <summary>
    /// Stores a row with a null Comics.org ID rather than deleting it; ResolveAsync reports that
    /// row as source None and skips auto-matching.
    /// </summary>
    public Task ClearOverrideAsync(
        int kavitaSeriesId,
        int? userId,
        CancellationToken cancellationToken = default,
        bool saveChanges = true)
        => UpsertOverrideAsync(kavitaSeriesId, null, userId, cancellationToken, saveChanges);

    /// <summary>
    /// Deletes the override row so the series falls back to auto-matching; with no row it returns
    /// without saving, even when saveChanges is true.
    /// </summary>
    public async Task ResetOverrideAsync(
        int kavitaSeriesId,
        CancellationToken cancellationToken = default,
        bool saveChanges = true)
    {
        var existing = await _appContext.SeriesComicsOrgOverrides
            .FirstOrDefaultAsync(o => o.KavitaSeriesId == kavitaSeriesId, cancellationToken);

        if (existing is null)
        {
            return;
        }

        _appContext.SeriesComicsOrgOverrides.Remove(existing);
        if (saveChanges)
        {
            await _appContext.SaveChangesAsync(cancellationToken);
        }
    }

    private async Task UpsertOverrideAsync(
        int kavitaSeriesId,
        int? comicsOrgSeriesId,
        int? userId,
        CancellationToken cancellationToken,
        bool saveChanges)
    {
        if (kavitaSeriesId <= 0)
        {
            throw new InvalidOperationException("A valid Kavita series is required to set a Comics.org override.");
        }

        var nowUtc = DateTime.UtcNow;
        var existing = await _appContext.SeriesComicsOrgOverrides
            .FirstOrDefaultAsync(o => o.KavitaSeriesId == kavitaSeriesId, cancellationToken);

        // The first write for a series inserts a row stamped with CreatedAtUtc; later writes
        // update that same row, changing only the ID, user and UpdatedAtUtc.
        if (existing is null)
        {
            existing = new SeriesComicsOrgOverride
            {
                KavitaSeriesId = kavitaSeriesId,
                CreatedAtUtc = nowUtc
            };
            _appContext.SeriesComicsOrgOverrides.Add(existing);
        }

        existing.ComicsOrgSeriesId = comicsOrgSeriesId;
        existing.OverrideByUserId = userId;
        existing.UpdatedAtUtc = nowUtc;

        // With saveChanges false the change stays tracked on the shared context until the caller
        // saves it.
        if (saveChanges)
        {
            await _appContext.SaveChangesAsync(cancellationToken);
        }
    }

    private static (string BaseName, int? Year) SplitTrailingYear(string name)
    {
        var match = TrailingYearRegex.Match(name);
        if (!match.Success)
        {
            return (name.Trim(), null);
        }

        var year = int.Parse(match.Groups["year"].Value);
        var baseName = name[..match.Index].Trim();
        // A name that is only a year, such as "(1999)", would leave an empty base, so the whole
        // trimmed name is kept as search text while the year is still returned.
        return (baseName.Length == 0 ? name.Trim() : baseName, year);
    }
}
