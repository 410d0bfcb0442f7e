/*
 * Picks one metadata candidate out of several when the choice is clear enough to make without
 * asking. A candidate the caller reports as already in the library wins outright. Failing that, a
 * candidate wins only if its chapter count clearly dominates the next one; otherwise null is
 * returned.
 */
namespace KavitaDiscordWeb.Services
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public static class IngestCollisionRanker
    {
        /// <summary>
        /// The top candidate needs at least this many chapters and at least DominanceMultiplier
        /// times the runner-up's count.
        /// </summary>
        public const int DominanceMinChapters = 10;
        public const int DominanceMultiplier = 5;

        public static MangaBakaMetadataService.SeriesMetadataMatch? TryPickConfidentWinner(
            IReadOnlyList<MangaBakaMetadataService.SeriesMetadataMatch> candidates,
            Func<int, bool> isAlreadyInLibrary)
        {
            if (candidates.Count < 2)
            {
                return null;
            }

            // Several library matches are ambiguous, so they return null instead of falling
            // through to chapter ranking.
            var inLibrary = candidates.Where(candidate => isAlreadyInLibrary(candidate.Id)).ToList();
            if (inLibrary.Count == 1)
            {
                return inLibrary[0];
            }

            if (inLibrary.Count > 1)
            {
                return null;
            }

            var ranked = candidates
                .OrderByDescending(candidate => ParseChapterCount(candidate.TotalChapters))
                .ToList();
            var topCount = ParseChapterCount(ranked[0].TotalChapters);
            var secondCount = ParseChapterCount(ranked[1].TotalChapters);

            // Counts 50 and 10 pick the first (50 ≥ 50); counts 12 and 3 return null (12 < 15);
            // counts 10 and 0 pick the first.
            return topCount >= DominanceMinChapters && topCount >= DominanceMultiplier * secondCount
                ? ranked[0]
                : null;
        }

        private static int ParseChapterCount(string? totalChapters)
        {
            if (string.IsNullOrWhiteSpace(totalChapters))
            {
                return 0;
            }

            if (int.TryParse(totalChapters, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }

            // Decimal text such as "12.5" is floored to 12; unparseable or non-positive decimal
            // text counts as 0.
            return double.TryParse(totalChapters, NumberStyles.Float, CultureInfo.InvariantCulture, out var floatParsed)
                && floatParsed > 0
                ? (int)Math.Floor(floatParsed)
                : 0;
        }
    }
}
