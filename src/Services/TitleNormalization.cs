using System.Globalization;
using System.Text;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// The One Title Normalizer: lower-case characters, '&amp;' → 'and', separators and repeated spaces collapsed to
/// single spaces, punctuation/symbols removed, combining marks stripped -- CJK letters preserved.
/// </summary>
public static class TitleNormalization
{
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The '&' is replaced before FormKD so it becomes its own word. FormKD folds compatibility
        // forms and splits accents into combining marks, which the loop then drops. For example,
        // "Café & Co" becomes "cafe and co".
        var text = value.Replace("&", " and ").Normalize(NormalizationForm.FormKD);
        var builder = new StringBuilder(text.Length);
        // Starting as true means leading punctuation or spaces emit nothing.
        var previousWasSeparator = true;

        foreach (var character in text)
        {
            // Only non-spacing marks are dropped, such as the accent split off "é".
            if (CharUnicodeInfo.GetUnicodeCategory(character) is UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
                previousWasSeparator = false;
            }
            else if (!previousWasSeparator)
            {
                // A run of any non-letter, non-digit characters becomes a single space.
                builder.Append(' ');
                previousWasSeparator = true;
            }
        }

        // Runs collapse, so at most one trailing space can be left.
        if (builder.Length > 0 && builder[^1] == ' ')
        {
            builder.Length--;
        }

        // Punctuation-only input such as "!!!" gives null, never an empty string.
        return builder.Length > 0 ? builder.ToString() : null;
    }

    public static string? Compact(string? value)
    {
        var normalized = Normalize(value);
        // "spy x family" becomes "spyxfamily", so spacing differences compare equal.
        return normalized?.Replace(" ", string.Empty);
    }

    private static readonly string[] LeadingArticles = ["the", "a", "an"];

    /// <summary>
    /// The normalized title plus its leading-article siblings ("the narrative of the frog" → also "narrative of the
    /// frog"; "narrative of the frog" → also "the ...", "a ...", "an ..."), used to widen a MangaBaka search --
    /// Kavita and MangaBaka frequently disagree about whether a title carries its article.
    /// </summary>
    public static IReadOnlyList<string> LeadingArticleVariants(string normalized)
    {
        if (string.IsNullOrEmpty(normalized))
        {
            return [];
        }

        var firstSpace = normalized.IndexOf(' ');
        // This assumes normalized input with no leading space. "the frog" gives ["the frog",
        // "frog"].
        if (firstSpace > 0 && LeadingArticles.Contains(normalized[..firstSpace], StringComparer.Ordinal))
        {
            return [normalized, normalized[(firstSpace + 1)..]];
        }

        // The original stays first, followed by its three articled siblings.
        return [normalized, "the " + normalized, "a " + normalized, "an " + normalized];
    }
}
