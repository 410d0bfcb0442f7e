namespace KavitaDiscordWeb.Services;

/// <summary>
/// Scores how close two already-normalized titles are, on a 0..1 scale. Jaccard over the token set (order-insensitive)
/// blended with a prefix-agreement ratio that leans on token order -- enough separation that the series adoption
/// ranker can reject the wrong sequel of a series while still surfacing reasonable near-matches.
/// Ordering-sensitive but lenient about a leading article, which frequently disagrees between sources.
/// </summary>
public static class TitleSimilarityScorer
{
    private static readonly string[] LeadingArticles = ["the", "a", "an"];

    public static double Score(string? normalizedQuery, string? normalizedCandidate)
    {
        var queryTokens = Tokens(normalizedQuery);
        var candidateTokens = Tokens(normalizedCandidate);
        // A blank side scores 0. This also keeps the union below from being zero.
        if (queryTokens.Length == 0 || candidateTokens.Length == 0)
        {
            return 0;
        }

        var querySet = new HashSet<string>(queryTokens, StringComparer.Ordinal);
        var candidateSet = new HashSet<string>(candidateTokens, StringComparer.Ordinal);
        var intersection = querySet.Count(candidateSet.Contains);
        var union = querySet.Count + candidateSet.Count - intersection;
        // Example: "frog king" against "frog prince" has intersection 1 and union 3, so Jaccard is
        // 0.333.
        var jaccard = (double)intersection / union;

        var commonPrefix = 0;
        while (commonPrefix < queryTokens.Length && commonPrefix < candidateTokens.Length
               && string.Equals(queryTokens[commonPrefix], candidateTokens[commonPrefix], StringComparison.Ordinal))
        {
            commonPrefix++;
        }

        // Dividing by the longer length penalizes extra tokens. For "frog" against "frog 2", the
        // prefix ratio is 0.5 and Jaccard is 0.5, so the score is 0.5. Identical titles score 1.0.
        var prefixRatio = (double)commonPrefix / Math.Max(queryTokens.Length, candidateTokens.Length);
        return (0.6 * jaccard) + (0.4 * prefixRatio);
    }

    private static string[] Tokens(string? normalized)
    {
        var tokens = (normalized ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The article is stripped only when another token follows, so a title that is just "the"
        // keeps its one token.
        return tokens.Length > 1 && LeadingArticles.Contains(tokens[0], StringComparer.Ordinal)
            ? tokens[1..]
            : tokens;
    }
}
