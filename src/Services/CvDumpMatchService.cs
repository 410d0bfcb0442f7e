/*
 * Matches each comic series stored in Kavita's database against a configured ComicVine dump and
 * records one match row per series in the app database. MatchComicSeriesAsync checks that the dump
 * is available, loads the comic libraries, their folder roots, the series and the chapters, and
 * builds one input per series. It hands those inputs to CvDumpMetadataService.ResolveSeriesAsync,
 * and PersistAsync then inserts or updates the rows and saves once. The run is surfaced through
 * CvDumpMatchProgressStore via Start, Report and Complete, with logging throttled to about every
 * thirty seconds. PickRoot chooses the library root that a series folder sits under, and that root
 * feeds the publisher hint.
 */
using System.Diagnostics;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// The main sweep: resolve every stored comic series once against the dump and persist
/// the answer as a <see cref="CvDumpSeriesMatch"/> row.
/// </summary>
public class CvDumpMatchService
{
    // Library types treated as comics.
    private const int ComicType = 1;
    /// <summary>
    /// Both type values are combined with OR in the gather query, so a library of either type is
    /// included in the sweep.
    /// </summary>
    private const int ComicVineType = 5;

    private readonly AppDbContext _appContext;
    private readonly KavitaDbContext _kavitaContext;
    private readonly CvDumpMetadataService _cvDumpMetadataService;
    /// <summary>
    /// The progress store is only touched once inputs have been built; the early returns for a
    /// missing dump, no libraries or no series leave it as it was.
    /// </summary>
    private readonly CvDumpMatchProgressStore _progressStore;
    private readonly ILogger<CvDumpMatchService> _logger;

    public CvDumpMatchService(
        AppDbContext appContext,
        KavitaDbContext kavitaContext,
        CvDumpMetadataService cvDumpMetadataService,
        CvDumpMatchProgressStore progressStore,
        ILogger<CvDumpMatchService> logger)
    {
        _appContext = appContext;
        _kavitaContext = kavitaContext;
        _cvDumpMetadataService = cvDumpMetadataService;
        _progressStore = progressStore;
        _logger = logger;
    }

    /// <summary>
    /// The main sweep. Reads Kavita's comic libraries, series and chapters, runs the cascade for
    /// every series without a stored match (or for all of them when <paramref name="rematchAll"/>
    /// is set) and stores the results.
    /// </summary>
    public async Task<CvDumpMatchSummary> MatchComicSeriesAsync(
        bool rematchAll = true,
        CancellationToken cancellationToken = default)
    {
        // This stopwatch times the load phase up to the first log line, then is restarted to time
        // persistence.
        var stepStopwatch = Stopwatch.StartNew();

        var state = await _cvDumpMetadataService.GetConfiguredDatabaseStateAsync(cancellationToken);
        if (!state.IsAvailable)
        {
            // When the dump is unavailable, a failure summary with all counts zero is returned,
            // and its message falls back to a fixed text if the state has none.
            return new CvDumpMatchSummary(false, state.ErrorMessage ?? "ComicVine dump is not configured.",
                0, 0, 0, 0, 0, 0);
        }

        // 1. Gather.
        var comicLibraries = _kavitaContext.Libraries
            .AsNoTracking()
            .Where(library => library.Type == ComicType || library.Type == ComicVineType);

        var libraries = await comicLibraries
            .Select(library => new { library.Id, library.Name })
            .ToListAsync(cancellationToken);

        if (libraries.Count == 0)
        {
            return new CvDumpMatchSummary(true, "No Comic/ComicVine libraries.", 0, 0, 0, 0, 0, 0);
        }

        // The id set feeds the Contains filters below, which restrict folders, series and chapters
        // to these libraries only.
        var libraryIds = libraries.Select(library => library.Id).ToHashSet();
        // Null library names become empty strings, so DerivePublisher always receives a non-null
        // name.
        var libraryNamesById = libraries.ToDictionary(library => library.Id, library => library.Name ?? string.Empty);

        // Managed roots per comic library.
        var folderPaths = await _kavitaContext.FolderPaths
            .AsNoTracking()
            .Where(folderPath => libraryIds.Contains(folderPath.LibraryId))
            .Select(folderPath => new { folderPath.LibraryId, folderPath.Path })
            .ToListAsync(cancellationToken);

        // Blank paths are dropped. A library with no folder rows gets no key, so GetValueOrDefault
        // later returns null, which PickRoot treats as having no roots.
        var rootsByLibrary = folderPaths
            .GroupBy(folderPath => folderPath.LibraryId)
            .ToDictionary(
                group => group.Key,
                group => group.Select(folderPath => folderPath.Path).Where(path => !string.IsNullOrWhiteSpace(path))
                    .ToList());

        var seriesRows = await _kavitaContext.Series
            .AsNoTracking()
            .Where(series => libraryIds.Contains(series.LibraryId))
            .Select(series => new
            {
                series.Id,
                series.Name,
                series.LowestFolderPath,
                series.LibraryId,
                series.ComicVineId,
            })
            .ToListAsync(cancellationToken);

        if (seriesRows.Count == 0)
        {
            return new CvDumpMatchSummary(true, "No comic series found.", 0, 0, 0, 0, 0, 0);
        }

        // Chapters reach their library through Volume.Series, and only the ComicVineId and
        // WebLinks of each chapter are kept.
        var chapterRows = await _kavitaContext.Chapters
            .AsNoTracking()
            .Where(chapter => libraryIds.Contains(chapter.Volume.Series.LibraryId))
            .Select(chapter => new
            {
                SeriesId = chapter.Volume.SeriesId,
                chapter.ComicVineId,
                chapter.WebLinks,
            })
            .ToListAsync(cancellationToken);

        // A series with no chapters has no group here, so the lookup below falls back to an empty
        // list.
        var chaptersBySeriesId = chapterRows
            .GroupBy(chapter => chapter.SeriesId)
            .ToDictionary(
                group => group.Key,
                group => group.Select(row => (row.ComicVineId, row.WebLinks)).ToList());

        _logger.LogInformation(
            "cvdump match pass: loaded {Series} series and {Chapters} chapters in {Ms} ms",
            seriesRows.Count, chapterRows.Count, stepStopwatch.ElapsedMilliseconds);

        // The incremental skip: every series that already has a row is left alone entirely.
        HashSet<int> existingMatchIds;
        // rematchAll defaults to true, so a plain call re-resolves every series, and PersistAsync
        // then updates existing rows in place instead of skipping them.
        if (rematchAll)
        {
            existingMatchIds = [];
        }
        else
        {
            var storedIds = await _appContext.CvDumpSeriesMatches
                .AsNoTracking()
                .Select(match => match.KavitaSeriesId)
                .ToListAsync(cancellationToken);
            existingMatchIds = storedIds.ToHashSet();
        }

        var inputs = new List<CvDumpMetadataService.CvDumpSeriesInput>(seriesRows.Count);
        foreach (var row in seriesRows)
        {
            if (existingMatchIds.Contains(row.Id))
            {
                continue;
            }

            // A trailing year in the name is split off and passed on as a year hint.
            var (searchName, yearHint) = CvDumpInputExtraction.SplitTrailingYear(row.Name ?? string.Empty);

            // For example, with roots "D:\Comics" and "D:\Comics\Marvel" and a folder
            // "D:/Comics/Marvel/X", both roots are prefixes and the longer one is returned in its
            // original form.
            var rootPath = PickRoot(rootsByLibrary.GetValueOrDefault(row.LibraryId), row.LowestFolderPath);
            var publisherHint = CvDumpInputExtraction.DerivePublisher(
                rootPath, row.LowestFolderPath, libraryNamesById.GetValueOrDefault(row.LibraryId, string.Empty));

            var chapterMetadata = chaptersBySeriesId.GetValueOrDefault(row.Id) ?? [];
            // The series-level ComicVineId and the per-chapter ids and web links are both passed
            // in to build the issue-id list.
            var chapterIssueIds = CvDumpInputExtraction.CollectIssueIds(row.ComicVineId, chapterMetadata);

            // PersistAsync reads each resolution's CorrelationId as the Kavita series id when
            // writing its row.
            inputs.Add(new CvDumpMetadataService.CvDumpSeriesInput(
                row.Id, searchName, yearHint, publisherHint, chapterIssueIds));
        }

        // This case can only occur in incremental mode, because at least one series exists at this
        // point. Complete is called here without a matching Start.
        if (inputs.Count == 0)
        {
            _progressStore.Complete("Every comic series already has a stored match.");
            return new CvDumpMatchSummary(true, "No new comic series to match.", 0, 0, 0, 0, 0, 0);
        }

        _progressStore.Start($"Matching {inputs.Count:N0} comic series against the ComicVine dump…");

        // Wall-clock time is used for the resolve phase because the stopwatch still holds the
        // load-phase timing.
        var matchStartedAt = DateTime.UtcNow;
        var lastLoggedAt = matchStartedAt;

        // The callback updates the captured lastLoggedAt, so the throttle state lives in this
        // closure for the whole run.
        var progress = new Progress<CvDumpMetadataService.CvDumpMatchProgress>(report =>
        {
            _progressStore.Report(report.Completed, report.Total, $"Matched {report.Completed:N0} of {report.Total:N0} comic series…");

            // Every checkpoint feeds the page's poll, but the log says where we are at most
            // every thirty seconds.
            var now = DateTime.UtcNow;
            // For example, a report 10 s after the last log only updates the store, while one at
            // 31 s logs and resets the clock.
            if (now - lastLoggedAt < TimeSpan.FromSeconds(30))
            {
                return;
            }

            lastLoggedAt = now;
            _logger.LogInformation("cvdump match pass: {Completed}/{Total} series ({Percent}%)",
                report.Completed, report.Total,
                report.Total == 0 ? 0 : report.Completed * 100 / report.Total);
        });

        // 2. Resolve — the whole cascade for every series.
        var resolutions = await _cvDumpMetadataService.ResolveSeriesAsync(inputs, progress, cancellationToken);
        var resolveMs = (int)(DateTime.UtcNow - matchStartedAt).TotalMilliseconds;
        _logger.LogInformation(
            "cvdump match pass: ladder resolved {Count} series in {Ms} ms",
            resolutions.Count, resolveMs);
        stepStopwatch.Restart();

        // 3. Persist — one pass, SaveChangesAsync once.
        await PersistAsync(resolutions, cancellationToken);
        _logger.LogInformation("cvdump match pass: persisted {Count} rows in {Ms} ms",
            resolutions.Count, stepStopwatch.ElapsedMilliseconds);

        // The three tier counts split the resolutions, while the multi-volume count is taken
        // separately and can overlap any of them.
        var tier1Count = resolutions.Count(r => r.Tier == CvDumpMatchTier.IssueId);
        var tier2Count = resolutions.Count(r => r.Tier == CvDumpMatchTier.Fuzzy);
        var noneCount = resolutions.Count(r => r.Tier == CvDumpMatchTier.None);
        var multiVolumeCount = resolutions.Count(r => r.SpansMultipleVolumes);

        _logger.LogInformation(
            "cvdump match pass: {Total} series, {Tier1} issue-id, {Tier2} fuzzy, {None} unmatched ({Multi} multi-volume) in {Ms} ms",
            resolutions.Count, tier1Count, tier2Count, noneCount, multiVolumeCount, resolveMs);

        // Progress<T> reports arrive on the thread pool, so the last one can come after Complete;
        // the final count is written here so the finished run shows its totals.
        _progressStore.Report(resolutions.Count, inputs.Count, $"Matched {resolutions.Count:N0} of {inputs.Count:N0} comic series…");
        _progressStore.Complete($"Matched {resolutions.Count:N0} comic series — {tier1Count:N0} by issue id, {tier2Count:N0} by title, {noneCount:N0} unmatched.");

        // On success the message is null and resolveMs is reported as the run's duration.
        return new CvDumpMatchSummary(
            true,
            null,
            resolutions.Count,
            tier1Count,
            tier2Count,
            noneCount,
            multiVolumeCount,
            resolveMs);
    }

    /// <summary>
    /// Writes one <see cref="CvDumpSeriesMatch"/> per resolution. Existing rows are updated in
    /// place.
    /// </summary>
    private async Task PersistAsync(
        IReadOnlyList<CvDumpMetadataService.CvDumpSeriesResolution> resolutions,
        CancellationToken cancellationToken)
    {
        // Duplicate correlation ids collapse in this set, so the existing rows are fetched in a
        // single query.
        var seriesIds = resolutions.Select(r => r.CorrelationId).ToHashSet();

        // This query is tracked, unlike the reads above, so changes made to the fetched rows are
        // written by SaveChangesAsync.
        var existingById = await _appContext.CvDumpSeriesMatches
            .Where(match => seriesIds.Contains(match.KavitaSeriesId))
            .ToDictionaryAsync(match => match.KavitaSeriesId, cancellationToken);

        // A single timestamp is shared by every row written in this batch.
        var now = DateTime.UtcNow;

        foreach (var resolution in resolutions)
        {
            if (!existingById.TryGetValue(resolution.CorrelationId, out var existing))
            {
                // New rows are added to the context and receive the same field assignments below
                // as existing ones.
                existing = new CvDumpSeriesMatch { KavitaSeriesId = resolution.CorrelationId };
                _appContext.CvDumpSeriesMatches.Add(existing);
            }

            existing.VolumeId = resolution.VolumeId;
            // The tier enum is stored as its integer value.
            existing.MatchTier = (int)resolution.Tier;
            existing.MatchMethod = resolution.MatchMethod;
            existing.AgreeingIssues = resolution.AgreeingIssues;
            existing.SpansMultipleVolumes = resolution.SpansMultipleVolumes;
            existing.MatchedAtUtc = now;
        }

        // The whole batch is saved in one SaveChangesAsync call, after all rows have been updated
        // or added.
        await _appContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The managed root containing the series' folder, preferring the longest; falls back to
    /// the first root so a publisher hint still has something to read.
    /// </summary>
    private static string PickRoot(List<string>? roots, string lowestFolderPath)
    {
        // With no roots, an empty string is returned, so DerivePublisher gets an empty root path.
        if (roots == null || roots.Count == 0)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(lowestFolderPath))
        {
            // Backslashes are normalized on both sides and trailing slashes are trimmed from each
            // root, so "D:\Comics\" still matches "D:/Comics/Marvel".
            var normalizedLowest = lowestFolderPath.Replace('\\', '/');
            var match = roots
                .Where(root => normalizedLowest.StartsWith(root.Replace('\\', '/').TrimEnd('/'),
                    StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(root => root.Length)
                .FirstOrDefault();
            // The root is returned as stored, not in its normalized form.
            if (match != null)
            {
                return match;
            }
        }

        // The first root is the fallback when the series folder is blank or no root is a prefix of
        // it.
        return roots[0];
    }
}
