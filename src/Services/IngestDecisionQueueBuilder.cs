/*
 * Turns pending ingest rows into a sorted list of review cards, each listing the ids of every row
 * that one choice would settle. Rows are split by mapping and top folder. Inside each split,
 * cluster proposals shared by two or more rows become cards first, and those rows are removed. The
 * remaining rows are grouped by normalized title and classified in a fixed order: missing title,
 * ambiguous failure, proposed series, then plain no-match. The finished list puts the cards
 * covering the most rows first, with ties broken by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Groups pending ingest review work into a small queue of human decisions (cluster confirm, name folder, pick one).
/// </summary>
public static class IngestDecisionQueueBuilder
{
    /// <summary>
    /// Kind values stored on each IngestDecision; Build assigns exactly one to every card it
    /// creates.
    /// </summary>
    public const string KindNameFolder = "NameFolder";
    public const string KindPickOne = "PickOne";
    public const string KindConfirmCluster = "ConfirmCluster";
    public const string KindConfirmMatch = "ConfirmMatch";
    public const string KindNoMatch = "NoMatch";

    /// <summary>
    /// Compared ordinally against DecisionSourceItem.MatchMethod, so any difference in case or
    /// spacing keeps a row out of cluster handling.
    /// </summary>
    public const string ClusterProposedMatchMethod = "Cluster proposed";

    /// <summary>
    /// Builds a deduplicated decision queue. One card = one human choice; each card may cover many download rows.
    /// </summary>
    public static IReadOnlyList<IngestDecision> Build(IReadOnlyList<DecisionSourceItem> items)
    {
        var decisions = new List<IngestDecision>();

        // Tuple keys compare by value, so rows share a split only when both the mapping id and the
        // top folder match exactly.
        foreach (IGrouping<(int MappingId, string TopFolder), DecisionSourceItem> group in items.GroupBy(i => (i.MappingId, i.TopFolder)))
        {
            int mappingId = group.Key.MappingId;
            string topFolder = group.Key.TopFolder;
            // A mutable copy, because cluster rows are removed from it before title grouping.
            var bucket = group.ToList();

            // 1) One decision per pending cluster proposal (many filename-variants ride together).
            var clusters = bucket
                .Where(i => string.Equals(i.MatchMethod, ClusterProposedMatchMethod, StringComparison.Ordinal))
                .Where(i => !string.IsNullOrWhiteSpace(i.ProposedSeriesName))
                .GroupBy(i => i.ProposedSeriesName!)
                .Where(g => g.Count() >= 2)
                .ToList();

            // A proposal carried by a single row is not a cluster. That row stays in the bucket
            // and, because it has a proposed name, lands in a ConfirmMatch card unless its title
            // is empty or its failure is ambiguous.
            foreach (IGrouping<string, DecisionSourceItem> cluster in clusters)
            {
                var clusterItems = cluster.ToList();
                // Library and failure text come from the cluster's first row; the key is built
                // from the mapping and the series name but not the folder.
                DecisionSourceItem first = clusterItems[0];
                decisions.Add(new IngestDecision(
                    KindConfirmCluster,
                    $"cluster:{mappingId}:{cluster.Key}",
                    mappingId,
                    first.LibraryId,
                    first.LibraryName,
                    topFolder,
                    cluster.Key,
                    first.FailureMessage ?? "",
                    clusterItems.Select(i => i.ItemId).ToList(),
                    clusterItems.Any(i => i.RequiresNewSeriesFolder)));
                // Removing the cluster rows keeps each of them on one card only; without this step
                // they would also be counted in the title groups. Records compare by value, so any
                // other row equal in every field is removed as well.
                bucket.RemoveAll(clusterItems.Contains);
            }

            // 2) Remaining rows for this mapping, split by normalized parsed title.
            var byTitle = bucket.GroupBy(static i => i.NormalizedParsedTitle ?? string.Empty);
            // A null title folds into the empty key, which the first two branches handle.
            foreach (IGrouping<string, DecisionSourceItem> titleGroup in byTitle)
            {
                var rows = titleGroup.ToList();
                DecisionSourceItem sample = rows[0];
                bool anyCandidate = rows.Any(static i => !string.IsNullOrWhiteSpace(i.ProposedSeriesName));
                // Ambiguity is detected only by the ordinal substring "Multiple " in a failure
                // message. It is checked before candidates, so a single ambiguous row turns the
                // whole title group into PickOne even when other rows carry a proposed series.
                bool anyAmbiguous = rows.Any(static i => i.FailureMessage?.Contains("Multiple ", StringComparison.Ordinal) == true);

                // Only a zero-length title counts as unnamed; a whitespace title passes on to the
                // later branches.
                if (titleGroup.Key.Length == 0 && topFolder.Length > 0)
                {
                    // Parser could not name the work — offer folder/title here.
                    decisions.Add(new IngestDecision(
                        KindNameFolder,
                        $"folder:{mappingId}:{topFolder}",
                        mappingId,
                        sample.LibraryId,
                        sample.LibraryName,
                        topFolder,
                        topFolder,
                        sample.FailureMessage ?? "",
                        rows.Select(i => i.ItemId).ToList(),
                        rows.Any(i => i.RequiresNewSeriesFolder)));
                    continue;
                }

                if (titleGroup.Key.Length == 0 && topFolder.Length == 0)
                {
                    // No folder and no title — one-off row.
                    foreach (DecisionSourceItem row in rows)
                    {
                        // With no folder or title to group by, each row gets its own card, keyed
                        // by its item id.
                        decisions.Add(new IngestDecision(
                            KindNoMatch,
                            $"single:{mappingId}:{row.ItemId}",
                            mappingId,
                            row.LibraryId,
                            row.LibraryName,
                            topFolder,
                            row.FileName,
                            row.FailureMessage ?? "",
                            new[] { row.ItemId },
                            row.RequiresNewSeriesFolder));
                    }

                    continue;
                }

                if (anyAmbiguous)
                {
                    decisions.Add(new IngestDecision(
                        KindPickOne,
                        $"pickone:{mappingId}:{titleGroup.Key}",
                        mappingId,
                        sample.LibraryId,
                        sample.LibraryName,
                        topFolder,
                        titleGroup.Key,
                        sample.FailureMessage ?? "",
                        rows.Select(i => i.ItemId).ToList(),
                        rows.Any(i => i.RequiresNewSeriesFolder)));
                    continue;
                }

                if (anyCandidate)
                {
                    // The subject is the proposed series name of the first row that has one, which
                    // need not be the sample row.
                    decisions.Add(new IngestDecision(
                        KindConfirmMatch,
                        $"confirm:{mappingId}:{titleGroup.Key}",
                        mappingId,
                        sample.LibraryId,
                        sample.LibraryName,
                        topFolder,
                        rows.First(static i => !string.IsNullOrWhiteSpace(i.ProposedSeriesName)).ProposedSeriesName ?? titleGroup.Key,
                        sample.FailureMessage ?? "",
                        rows.Select(i => i.ItemId).ToList(),
                        rows.Any(i => i.RequiresNewSeriesFolder)));
                    continue;
                }

                // Title present, but no proposal and no ambiguity: one NoMatch card for the group,
                // keyed "nomatch" rather than "single".
                decisions.Add(new IngestDecision(
                    KindNoMatch,
                    $"nomatch:{mappingId}:{titleGroup.Key}",
                    mappingId,
                    sample.LibraryId,
                    sample.LibraryName,
                    topFolder,
                    titleGroup.Key,
                    sample.FailureMessage ?? "",
                    rows.Select(i => i.ItemId).ToList(),
                    rows.Any(i => i.RequiresNewSeriesFolder)));
            }
        }

        // Example: cards covering 3, 1 and 3 rows with keys confirm:2:b, nomatch:2:a and
        // cluster:2:c sort as cluster:2:c, confirm:2:b, nomatch:2:a, because equal counts fall
        // back to ordinal key order.
        return decisions
            .OrderByDescending(d => d.RippleCount)
            .ThenBy(d => d.DecisionKey, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// One pending download row as Build reads it; grouping uses NormalizedParsedTitle, not
    /// ParsedTitle.
    /// </summary>
    public sealed record DecisionSourceItem(
        int ItemId,
        int MappingId,
        int LibraryId,
        string LibraryName,
        string TopFolder,
        string FileName,
        string ParsedTitle,
        string NormalizedParsedTitle,
        string Status,
        string? MatchMethod,
        string? ProposedSeriesName,
        bool RequiresNewSeriesFolder,
        string ParsedKind,
        string? FailureMessage);

    /// <summary>
    /// One review card. RequiresNewSeriesFolder is true when any covered row needs a new folder,
    /// and WhyLine holds the first row's failure message or an empty string.
    /// </summary>
    public sealed record IngestDecision(
        string Kind,
        string DecisionKey,
        int MappingId,
        int LibraryId,
        string LibraryName,
        string TopFolder,
        string SubjectName,
        string WhyLine,
        IReadOnlyList<int> ItemIds,
        bool RequiresNewSeriesFolder)
    {
        /// <summary>
        /// Number of rows the card settles, used as the primary sort key.
        /// </summary>
        public int RippleCount => ItemIds.Count;
    }
}
