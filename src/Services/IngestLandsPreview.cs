using System.Globalization;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Small pure helpers for the ingest reconcile view's merge "lands as" preview — the
/// old/new file-name pair shown under a matched comic's thumbnail so the user sees exactly
/// what's about to happen to the files on disk. Kept out of the view itself so the numeric
/// chapter sort (which decides the displayed first/last file) is unit-testable without
/// standing up the whole review page.
/// </summary>
public static class IngestLandsPreview
{
    /// <summary>
    /// Derives the filename Kavita will store when every included file lands in
    /// <paramref name="seriesName"/> and gets numbered by whatever it was renamed to on the
    /// way in (<paramref name="parses"/>: <c>(FinalFilePath, SpecialTitle)</c>, one per
    /// included file). Files with no structured chapter (no "c05" in the file name) are
    /// skipped, exactly as they are on the real ingest. Returns null when no included file
    /// has a structured chapter at all.
    /// </summary>
    public static string? FileRangeLabel(string seriesName, IEnumerable<(string? FinalFilePath, string? SpecialTitle)> parses)
    {
        // SpecialTitle carries the chapter label. Labels are trimmed before Distinct, which
        // compares ordinally, so "5" and "05" both stay as separate entries.
        var chapters = parses
            .Select(p => p.SpecialTitle?.Trim())
            .Where(c => !string.IsNullOrEmpty(c))
            .Select(c => c!) // safe: the Where clause above already filtered null/empty strings
            .Distinct()
            .ToList();

        if (chapters.Count == 0)
        {
            return null;
        }

        // Numeric labels compare by value, so "2" comes before "10". For example, {"10", "2",
        // "Special 2"} sorts to 2, 10, Special 2.
        chapters.Sort(static (a, b) =>
        {
            var aIsNum = double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var an);
            var bIsNum = double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var bn);
            if (aIsNum && bIsNum)
            {
                return an.CompareTo(bn);
            }

            // Non-numeric leftovers (chapter labels the regex didn't normalize, e.g. "Special 2")
            // sort after numeric ones rather than interleaving alphabetically — there's no single
            // defensible numeric position for them.
            return aIsNum != bIsNum ? (aIsNum ? -1 : 1) : string.CompareOrdinal(a, b);
        });

        // With that list and series "X", this gives "X c002.cbz … cSpecial 2.cbz". A single
        // chapter yields only the first name.
        var first = seriesName + " c" + PadChapter(chapters[0]) + ".cbz";

        return chapters.Count == 1
            ? first
            : first + " … c" + PadChapter(chapters[^1]) + ".cbz";
    }

    // Chapter-padding thresholds: numeric chapters pad left to 3 digits
    // (c0 -> c000) for filename sortability in Kavita's scanner/library browser.
    private static string PadChapter(string chapter)
    {
        // Only the part before the first dot is padded: "5.5" becomes "005.5" and "12" becomes
        // "012". "1234" is left as is, and any label with a non-digit is returned unchanged.
        var dot = chapter.IndexOf('.');
        var whole = dot < 0 ? chapter : chapter[..dot];
        var rest = dot < 0 ? string.Empty : chapter[dot..];
        return whole.Length > 0 && whole.All(char.IsAsciiDigit) ? whole.PadLeft(3, '0') + rest : chapter;
    }
}
