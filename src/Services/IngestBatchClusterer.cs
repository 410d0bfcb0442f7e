/*
 * Groups ingest items whose normalized titles share the same leading words followed only by
 * numbering, and proposes one series for each group. Cluster sorts the non-blank cores, then makes
 * one pass, holding the current run and the token prefix all its members share. CommonSeriesPrefix
 * decides whether the next item joins the run. FlushRun turns each finished run of two or more
 * items into a ClusterProposal.
 */
namespace KavitaDiscordWeb.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class IngestBatchClusterer
    {
        public static IReadOnlyList<ClusterProposal> Cluster(IReadOnlyList<ClusterInput> items)
        {
            // Ordinal sorting puts titles with the same leading tokens next to each other, so a
            // single linear pass can find every group.
            var sorted = items
                .Where(item => !string.IsNullOrWhiteSpace(item.NormalizedCore))
                .OrderBy(item => item.NormalizedCore, StringComparer.Ordinal)
                .ToList();

            var proposals = new List<ClusterProposal>();
            var run = new List<ClusterInput>();
            // runPrefix holds the tokens shared by every item in the current run, and it can only
            // shrink as items join.
            var runPrefix = Array.Empty<string>();

            foreach (var item in sorted)
            {
                var tokens = item.NormalizedCore.Split(' ');
                if (run.Count == 0)
                {
                    run.Add(item);
                    runPrefix = tokens;
                    continue;
                }

                // A non-empty result extends the run and narrows its prefix; an empty one closes
                // the run and starts a new one with this item.
                var commonPrefix = CommonSeriesPrefix(runPrefix, tokens);
                if (commonPrefix.Length > 0)
                {
                    run.Add(item);
                    runPrefix = commonPrefix;
                    continue;
                }

                FlushRun(run, runPrefix, proposals);
                run = new List<ClusterInput> { item };
                runPrefix = tokens;
            }

            // The loop flushes only when a mismatch arrives, so the last run must be flushed here.
            FlushRun(run, runPrefix, proposals);
            return proposals;
        }

        /// <summary>
        /// For [a, b, 1] and [a, b, 2] this returns [a, b] when the matcher treats 1 and 2 as
        /// numbering tokens; [a, b] and [a, c] return empty because c is content.
        /// </summary>
        private static string[] CommonSeriesPrefix(string[] a, string[] b)
        {
            var minLength = Math.Min(a.Length, b.Length);
            var i = 0;
            while (i < minLength && string.Equals(a[i], b[i], StringComparison.Ordinal))
            {
                i++;
            }

            if (i == 0)
            {
                return Array.Empty<string>();
            }

            var nextAIsContent = i < a.Length && !SeriesTitlePrefixMatcher.IsNumberingToken(a[i]);
            var nextBIsContent = i < b.Length && !SeriesTitlePrefixMatcher.IsNumberingToken(b[i]);
            return nextAIsContent || nextBIsContent
                ? Array.Empty<string>()
                : a[..i];
        }

        private static void FlushRun(
            List<ClusterInput> run,
            string[] runPrefix,
            List<ClusterProposal> proposals)
        {
            // A lone item never yields a proposal.
            if (run.Count < 2)
            {
                return;
            }

            var prefixLength = runPrefix.Length;
            // Trailing numbering tokens are dropped, and a prefix made only of numbering tokens
            // produces no proposal.
            while (prefixLength > 0 && SeriesTitlePrefixMatcher.IsNumberingToken(runPrefix[prefixLength - 1]))
            {
                prefixLength--;
            }

            if (prefixLength == 0)
            {
                return;
            }

            var normalizedPrefix = string.Join(' ', runPrefix[..prefixLength]);
            // The first item whose normalized display title equals the prefix supplies the
            // proposed title's original casing; if none matches, the normalized prefix is used.
            var canonicalMatch = run.FirstOrDefault(item => string.Equals(
                item.NormalizedDisplayTitle,
                normalizedPrefix,
                StringComparison.Ordinal));

            proposals.Add(new ClusterProposal(
                normalizedPrefix,
                canonicalMatch?.DisplayTitle ?? normalizedPrefix,
                run.Select(item => item.ItemId).ToList()));
        }

        public sealed record ClusterInput(
            int ItemId,
            string NormalizedCore,
            string? DisplayTitle,
            string? NormalizedDisplayTitle)
        {
            /// <summary>
            /// Leaves both display titles null, so such items can never be the canonical match.
            /// </summary>
            public ClusterInput(int itemId, string normalizedCore)
                : this(itemId, normalizedCore, null, null)
            {
            }
        }

        public sealed record ClusterProposal(
            string NormalizedSeriesPrefix,
            string ProposedSeriesTitle,
            IReadOnlyList<int> ItemIds);
    }
}
