using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;

namespace KavitaDiscordWeb.Services.Achievements {
    /// <summary>
    /// Builds the whole-world <see cref="SeriesFacts"/> picture the library-curiosity achievements
    /// need, once per sweep. Achievements that ask "which series is the only one with a genre tag?"
    /// (or the second rarest) cannot evaluate one user at a time, so the sweep computes this index
    /// up front and every evaluator reads it instead of querying per user.
    /// </summary>
    public static class SeriesFactsIndex {
        /// <summary>The empty index, for a sweep that has no ratified achievements worth evaluating.</summary>
        public static readonly IReadOnlyDictionary<int, SeriesFacts> Empty = new Dictionary<int, SeriesFacts>();

        /// <summary>
        /// Index every Kavita series: its title keyword bits (<see cref="TitleKeywordFeats"/>,
        /// always set), its genre bits, and its tag bits.
        ///
        /// Genres are read straight from Kavita's link tables and resolved by name; tags come from
        /// the app's own series tag projections.
        /// </summary>
        public static async Task<IReadOnlyDictionary<int, SeriesFacts>> BuildAsync(KavitaDbContext kavita, AppDbContext app, ILogger? logger = null, CancellationToken ct = default) {
            Stopwatch sw = Stopwatch.StartNew();

            // Genre masks are loaded first so the tag merge can OR into the same dictionary; a
            // series with neither genres nor mapped tags has no entry and reads as 0 below.
            Dictionary<int, long> masksBySeriesId = await LoadKavitaGenreMasksAsync(kavita, ct);
            // Tags layer into the SAME per-series mask, so each series keeps genre bits and tag bits together.
            await MergeMangaBakaTagMasksAsync(app, masksBySeriesId, ct);

            // Loaded as a separate map because the volume count and volume-one id are not part of
            // the facet mask.
            Dictionary<int, (int count, int preferredVolumeId)> shapesBySeriesId = await LoadSeriesShapesAsync(kavita, ct);
            // Only series rows define the index; tag projections or volumes for ids absent here
            // are loaded but never reach it.
            var seriesRows = await kavita.Series.AsNoTracking()
                .Select(series => new { series.Id, series.Name })
                .ToListAsync(ct);

            // Every series gets an entry, even with no bits and no volumes, so callers can index
            // by any series id.
            Dictionary<int, SeriesFacts> index = new Dictionary<int, SeriesFacts>(seriesRows.Count);
            foreach (var series in seriesRows) {
                (int count, int preferredVolumeId) = shapesBySeriesId.GetValueOrDefault(series.Id);
                index[series.Id] = new SeriesFacts(
                    ThemeMask: masksBySeriesId.GetValueOrDefault(series.Id),
                    TitleKeywordMask: TitleKeywordFeats.MaskFor(series.Name),
                    VolumeCount: count,
                    FirstVolumeId: preferredVolumeId);
            }
            // TaggedCount counts series with any genre or tag bit, since tags were merged into the
            // same map.
            logger?.LogInformation(
                "Built achievement series index: {SeriesCount} series, {TaggedCount} with a genre shelf, in {ElapsedMs}ms",
                index.Count, masksBySeriesId.Count, sw.ElapsedMilliseconds);
            return index;
        }

        /// <summary>
        /// Per-series genre masks off Kavita's own <c>Genre</c>/<c>GenreSeriesMetadata</c>
        /// tables. Built off Kavita's own <c>NormalizedTitle</c>, not the display name;
        /// <see cref="GenreThemes.MaskFor"/> returns 0 for an unclassified genre, which is skipped.
        /// </summary>
        private static async Task<Dictionary<int, long>> LoadKavitaGenreMasksAsync(KavitaDbContext kavita, CancellationToken ct) {
            var genres = await kavita.Genres.AsNoTracking()
                .Select(genre => new { genre.Id, genre.NormalizedTitle })
                .ToListAsync(ct);

            Dictionary<int, long> maskByGenreId = genres
                .Select(genre => (genre.Id, Mask: GenreThemes.MaskFor(genre.NormalizedTitle)))
                .Where(genre => genre.Mask != 0)
                .ToDictionary(genre => genre.Id, genre => genre.Mask);

            // GenreSeriesMetadata keys genres to SeriesMetadata rows, not to series; those rows
            // are mapped to their series below.
            Dictionary<int,long> maskByMetadataId = new Dictionary<int,long>();
            // With no classified genres at all, the link table is not read and an empty map comes
            // back.
            if (maskByGenreId.Count > 0) {
                var links = await kavita.GenreSeriesMetadata.AsNoTracking()
                    .Select(link => new { link.GenresId, link.SeriesMetadatasId })
                    .ToListAsync(ct);
                foreach (var link in links) {
                    // Links to genres with no theme mask are dropped; several genres on one
                    // metadata row OR together, so duplicate links are harmless.
                    if (maskByGenreId.TryGetValue(link.GenresId, out long mask))
                        maskByMetadataId[link.SeriesMetadatasId] = maskByMetadataId.GetValueOrDefault(link.SeriesMetadatasId) | mask;
                }
            }

            // Keyed by the series id rather than Kavita's metadata row id.
            Dictionary<int,long> maskBySeriesId = new Dictionary<int,long>(maskByMetadataId.Count);
            // Skips reading SeriesMetadata when no row carries a genre bit.
            if (maskByMetadataId.Count == 0) return maskBySeriesId;

            var metadataRows = await kavita.SeriesMetadata.AsNoTracking()
                .Select(row => new { row.Id, row.SeriesId })
                .ToListAsync(ct);
            foreach (var row in metadataRows) {
                // Metadata rows with no genre bits are skipped; if two metadata rows point at one
                // series, their bits combine rather than overwrite.
                if (maskByMetadataId.TryGetValue(row.Id, out long mask))
                    maskBySeriesId[row.SeriesId] = maskBySeriesId.GetValueOrDefault(row.SeriesId) | mask;
            }
            return maskBySeriesId;
        }

        /// <summary>
        /// Folds manga-baka tag slugs into the genre-shaped mask: each slug resolves through the
        /// same <see cref="GenreThemes.MaskFor"/> map (looked up once per slug), and any non-zero
        /// mask is OR-ed into its series' mask.
        /// </summary>
        private static async Task MergeMangaBakaTagMasksAsync(AppDbContext app, Dictionary<int, long> masksBySeriesId, CancellationToken ct) {
            // Ordinal comparison means slugs differing only in case are cached and resolved
            // separately.
            Dictionary<string, long> maskByTag = new Dictionary<string, long>(StringComparer.Ordinal);
            var edges = await app.SeriesTagProjections.AsNoTracking()
                .Select(edge => new { edge.KavitaSeriesId, edge.TagSlug }).ToListAsync(ct);
            foreach (var edge in edges) {
                if (!maskByTag.TryGetValue(edge.TagSlug, out long mask)) {
                    mask = GenreThemes.MaskFor(edge.TagSlug);
                    maskByTag[edge.TagSlug] = mask;
                }
                // Unmapped slugs are cached as 0 too, so each distinct slug is resolved once and a
                // miss never adds an entry for its series.
                if (mask != 0) masksBySeriesId[edge.KavitaSeriesId] = masksBySeriesId.GetValueOrDefault(edge.KavitaSeriesId) | mask;
            }
        }

        /// <summary>
        /// Per-series volume shape off Kavita's own <c>Volume</c> rows: how many REAL volumes a
        /// series has (see <see cref="KavitaVolumeNumbers"/>), and the preferred volume, a real
        /// volume whose minimum number is exactly 1 (0 when the series has none).
        /// </summary>
        private static async Task<Dictionary<int, (int count, int preferredVolumeId)>> LoadSeriesShapesAsync(KavitaDbContext kavita, CancellationToken ct) {
            var volumes = await kavita.Volumes.AsNoTracking()
                .Select(volume => new { volume.Id, volume.SeriesId, volume.MinNumber }).ToListAsync(ct);
            Dictionary<int,(int, int)> shapes = new Dictionary<int,(int, int)>();
            foreach (var volume in volumes) {
                // Sentinel/special volumes are not volumes.
                if (!KavitaVolumeNumbers.IsRealVolume(volume.MinNumber)) continue;
                (int count, int preferredId) = shapes.GetValueOrDefault(volume.SeriesId);
                // When several real volumes of one series have minimum number 1, the last one read
                // wins; the volume count still includes every real volume.
                shapes[volume.SeriesId] = (count + 1, volume.MinNumber == 1 ? volume.Id : preferredId);
            }
            return shapes;
        }
    }
}
