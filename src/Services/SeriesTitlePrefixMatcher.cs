using System.Text.RegularExpressions;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Finds the longest leading token span of a core title that is itself a known series title.
/// </summary>
public static class SeriesTitlePrefixMatcher
{
    public const int DefaultMaxTokens = 16;

    public sealed record PrefixMatch(string CorePrefix, string DictionaryKey);

    /// <summary>
    /// Numbering tokens that may follow a prefix: digit-led tokens ("1984", "4"), compact
    /// C/V/Ch/Vol/Ep forms ("c007", "v12", "vol12") and bare words such as "chapter" or "oneshot".
    /// </summary>
    private static readonly Regex NumberingTokenRe = new(
        @"^(?:\d|(?:c|ch|chapter|ep|episode|v|vol|volume)\d)|^(?:c|ch|chapter|ep|episode|vol|volume|oneshot)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsNumberingToken(string token) => NumberingTokenRe.IsMatch(token);

    /// <summary>
    /// Every token-prefix of <paramref name="normalizedCore"/> with between <paramref name="minTokens"/>
    /// and <paramref name="maxTokens"/> tokens, longest first.
    /// </summary>
    public static IReadOnlyList<string> CandidatePrefixes(
        string normalizedCore,
        int minTokens = 2,
        int maxTokens = DefaultMaxTokens)
    {
        // The core is expected to be normalized with single spaces, since IsBoundaryValidPrefix
        // compares characters and looks for one space after the prefix.
        var tokens = normalizedCore.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var maxLength = Math.Min(tokens.Length, maxTokens);

        var result = new List<string>();
        // If the core has fewer than minTokens tokens, nothing is returned. For example, "one
        // piece c1" with minTokens 2 gives "one piece c1" and then "one piece".
        for (var length = maxLength; length >= minTokens; length--)
        {
            result.Add(string.Join(' ', tokens[..length]));
        }
        return result;
    }

    /// <summary>
    /// True when <paramref name="normalizedPrefix"/> is a real boundary-aligned prefix of
    /// <paramref name="normalizedCore"/>: the next character is a space and the following token
    /// is a numbering token (or the core ends).
    /// </summary>
    public static bool IsBoundaryValidPrefix(string normalizedCore, string normalizedPrefix)
    {
        if (!normalizedCore.StartsWith(normalizedPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        if (normalizedCore.Length == normalizedPrefix.Length)
        {
            return true;
        }

        // This rejects a match that stops partway through a word, such as "one pie" inside "one
        // piece".
        if (normalizedCore[normalizedPrefix.Length] != ' ')
        {
            return false;
        }

        var remainder = normalizedCore[(normalizedPrefix.Length + 1)..];
        var separatorIndex = remainder.IndexOf(' ');
        var nextToken = separatorIndex >= 0 ? remainder[..separatorIndex] : remainder;

        // A known title followed by an ordinary word is not a valid match. "one piece" in "one
        // piece film red" is rejected because "film" is not numbering.
        return NumberingTokenRe.IsMatch(nextToken);
    }

    /// <summary>
    /// Returns the longest candidate prefix that <paramref name="dictionaryContains"/> accepts as
    /// a known title and that is boundary-valid within the core. Null when nothing matches.
    /// </summary>
    public static string? FindLongestMatch(
        string normalizedCore,
        Func<string, bool> dictionaryContains,
        int minTokens = 2,
        int maxTokens = DefaultMaxTokens)
    {
        foreach (var candidate in CandidatePrefixes(normalizedCore, minTokens, maxTokens))
        {
            // The dictionary is checked first. Candidates are tried longest first, so a longer
            // known title wins over a shorter one it starts with.
            if (!dictionaryContains(candidate) || !IsBoundaryValidPrefix(normalizedCore, candidate))
            {
                continue;
            }

            return candidate;
        }

        return null;
    }

    /// <summary>
    /// Like <see cref="FindLongestMatch"/>, but also tries each known leading article variant of
    /// the candidate prefix against the dictionary.
    /// </summary>
    /// <remarks>
    /// The returned core prefix carries the token span from the core; the dictionary key is the
    /// matched variant.
    /// </remarks>
    public static PrefixMatch? FindLongestMatchWithArticles(
        string normalizedCore,
        Func<string, bool> dictionaryContains,
        int minTokens = 2,
        int maxTokens = DefaultMaxTokens)
    {
        // Candidates one token shorter than minTokens are accepted only through a variant
        // that is longer than the candidate itself.
        var minArticleCorrespondence = Math.Max(1, minTokens - 1);
        foreach (var candidate in CandidatePrefixes(normalizedCore, minArticleCorrespondence, maxTokens))
        {
            if (!IsBoundaryValidPrefix(normalizedCore, candidate))
            {
                continue;
            }

            // Tokens are counted by spaces, which relies on the single-space form that
            // CandidatePrefixes produces.
            var candidateTokenCount = candidate.Count(ch => ch == ' ') + 1;
            foreach (var variant in TitleNormalization.LeadingArticleVariants(candidate))
            {
                // A variant counts as longer only if it adds characters, such as a leading
                // article. With minTokens 2, the one-token "witcher" may match only through a
                // longer variant, and never through itself.
                var corresponds = variant.Length > candidate.Length;
                if (candidateTokenCount < minTokens && !corresponds)
                {
                    continue;
                }

                if (dictionaryContains(variant))
                {
                    return new PrefixMatch(candidate, variant);
                }
            }
        }

        return null;
    }
}
