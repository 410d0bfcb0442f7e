/*
 * Maps each curated work in MangaSeriesFeats.Roster, keyed by its MangaBaka id, to the real volume
 * ids and loose-chapter page counts it has in the Kavita library. Roster ids are first indexed by
 * external id, then every Kavita series with any nonzero external id is resolved to the works it
 * matches. Only if something matched does a second query join non-special chapters to those
 * series' volumes. Those rows are then folded per work and packed into SeriesFeatShape records.
 */
using System.Diagnostics;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services.Achievements;

// Builds the structural feats index for the curated works.
//
// The roster's external ids are matched against the series' external ids,
// then the volumes and non-special chapters of the matched series are read
// in one join and grouped per curated work.
public static class SeriesFeatIndex
{
    /// <summary>
    /// Shared empty result, returned when no series matches so callers still get a non-null
    /// dictionary.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, SeriesFeatShape> Empty =
        new Dictionary<int, SeriesFeatShape>();

    public static async Task<IReadOnlyDictionary<int, SeriesFeatShape>> BuildAsync(
        KavitaDbContext kavita,
        ILogger? logger = null,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();

        // External id -> curated works carrying it.
        var byMal = new Dictionary<int, List<int>>();
        var byAniList = new Dictionary<int, List<int>>();
        var byMangaBaka = new Dictionary<int, List<int>>();

        void Add(Dictionary<int, List<int>> map, int key, int work)
        {
            // Zero means the roster entry has no id for that service, so it is never indexed.
            if (key == 0) return;
            if (!map.TryGetValue(key, out var list)) map[key] = list = [];
            list.Add(work);
        }

        void Resolve(Dictionary<int, List<int>> map, int key, ref List<int>? into)
        {
            // The list is created only on a first hit, so works stays null for a series that
            // matches nothing. Contains keeps a work listed once even when, say, MAL id 5 and
            // MangaBaka id 9 both point at work 9.
            if (key == 0 || !map.TryGetValue(key, out var works)) return;
            into ??= [];
            foreach (var w in works)
                if (!into.Contains(w)) into.Add(w);
        }

        TValue GetOrAdd<TValue>(Dictionary<int, TValue> map, int key) where TValue : new()
        {
            if (!map.TryGetValue(key, out var value)) map[key] = value = new TValue();
            return value;
        }

        // Every external id points at the roster entry's MangaBaka id, which serves as the work
        // key from here on.
        foreach (var f in MangaSeriesFeats.Roster)
        {
            Add(byMangaBaka, f.MangaBakaId, f.MangaBakaId);
            Add(byMal, f.MalId, f.MangaBakaId);
            Add(byAniList, f.AniListId, f.MangaBakaId);
        }

        var seriesRows = await kavita.Series
            .AsNoTracking()
            .Where(series => series.MalId != 0 || series.AniListId != 0 || series.MangaBakaId != 0)
            .Select(series => new { series.Id, series.MalId, series.AniListId, series.MangaBakaId })
            .ToListAsync(ct);

        // seriesID -> curated works it carries externally. Each id merges its
        // works into the list without duplicates.
        var matched = new Dictionary<int, List<int>>();
        foreach (var row in seriesRows)
        {
            List<int>? works = null;
            Resolve(byMal, row.MalId, ref works);
            Resolve(byAniList, row.AniListId, ref works);
            Resolve(byMangaBaka, row.MangaBakaId, ref works);
            if (works != null)
                matched[row.Id] = works;
        }

        // Skips the chapter query entirely when the install has none of the curated series.
        if (matched.Count == 0)
        {
            logger?.LogDebug(
                "Series feat index: no curated series on this install ({Elapsed}ms)",
                sw.ElapsedMilliseconds);
            return Empty;
        }

        // Non-special chapters of the matched series' volumes, resolved to
        // curated works in memory against the matched map.
        var matchedSeriesIds = matched.Keys.ToList();

        // The query yields one row per non-special chapter, so a volume with three chapters
        // appears three times; the per-work sets below absorb that.
        var chapterRows = await kavita.Chapters
            .AsNoTracking()
            .Where(chapter => !chapter.IsSpecial)
            .Join(
                kavita.Volumes
                    .AsNoTracking()
                    .Where(volume => matchedSeriesIds.Contains(volume.SeriesId)),
                chapter => chapter.VolumeId,
                volume => volume.Id,
                (chapter, volume) => new
                {
                    volume.SeriesId,
                    VolumeId = volume.Id,
                    VolumeNumber = volume.MinNumber,
                    ChapterId = chapter.Id,
                    chapter.Pages
                })
            .ToListAsync(ct);

        // A work can live under more than one series row, so volumes and
        // loose chapters are gathered per work.
        var realVolumes = new Dictionary<int, HashSet<int>>();
        var loosePages = new Dictionary<int, Dictionary<int, int>>();

        foreach (var row in chapterRows)
        {
            if (!matched.TryGetValue(row.SeriesId, out var works)) continue;

            foreach (var work in works)
            {
                // Chapters whose volume is neither real nor loose-leaf by KavitaVolumeNumbers are
                // dropped. Loose chapters are keyed by chapter id.
                if (KavitaVolumeNumbers.IsRealVolume(row.VolumeNumber))
                    GetOrAdd(realVolumes, work).Add(row.VolumeId);
                else if (row.VolumeNumber == KavitaVolumeNumbers.LooseLeaf)
                    GetOrAdd(loosePages, work)[row.ChapterId] = row.Pages;
            }
        }

        var index = new Dictionary<int, SeriesFeatShape>();
        // The union lets a work with only volumes or only loose chapters still get a shape, with
        // the other side empty. A matched work with neither is left out of the index.
        foreach (var work in realVolumes.Keys.Union(loosePages.Keys))
        {
            IReadOnlyList<int> realIds = realVolumes.TryGetValue(work, out var v)
                ? v.ToList() : Array.Empty<int>();
            IReadOnlyDictionary<int, int> pages = loosePages.TryGetValue(work, out var p)
                ? p : new Dictionary<int, int>();
            index[work] = new SeriesFeatShape(realIds, pages);
        }

        // matched.Count counts Kavita series rows and index.Count counts curated works, so the two
        // differ when one work spans several series.
        logger?.LogDebug(
            "Series feat index: {Works} curated series present across {Series} Kavita series ({Elapsed}ms)",
            index.Count, matched.Count, sw.ElapsedMilliseconds);

        return index;
    }
}
