namespace KavitaDiscordWeb.Services;

/// <summary>
/// Pure (no I/O, no locks) collision flagger for the ingest reconcile UI. Takes the anchor
/// file's normalized series title + an ordered item list (raw file name, normalized-title
/// hint, parsed chapter label) and returns one short note string per input index (null
/// when nothing is flagged): it flags, it doesn't gate.
/// </summary>
public static class IngestEvidenceFlagger
{
    public static IReadOnlyList<string> FlagAll(
        string baselineNormalizedTitle,
        IReadOnlyList<(string FileName, string NormalizedTitle, string ChapterLabel)> items)
    {
        // One slot per input index, so the result lines up with items; slots never flagged stay
        // null.
        var notes = new string[items.Count];
        var seenChapters = new HashSet<(string NormalizedTitle, string ChapterLabel)>();

        for (var i = 0; i < items.Count; i++)
        {
            var (fileName, title, chapter) = items[i];

            if (!string.IsNullOrWhiteSpace(baselineNormalizedTitle)
                && !string.IsNullOrWhiteSpace(title)
                && !string.Equals(title, baselineNormalizedTitle, StringComparison.Ordinal))
            {
                notes[i] = "different title";
                continue; // a file already on a different series shouldn't also be scanned for a duplicate chapter
            }

            // Duplicates key on the pair (title, chapter) in input order: the first occurrence
            // stays unflagged and only later ones get a note. A null title counts as empty, and
            // blank chapters are never compared.
            if (!string.IsNullOrWhiteSpace(chapter))
            {
                var key = (title ?? string.Empty, chapter);
                if (!seenChapters.Add(key))
                {
                    notes[i] = $"duplicate of ch {chapter}";
                }
            }
        }

        return notes;
    }
}
