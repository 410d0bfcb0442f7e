using System.Text.RegularExpressions;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Turns what Kavita knows about a comic series into ComicVine dump match input: a title with its
/// year hint, a publisher hint from the folder layout, and the ComicVine issue ids of its chapters.
/// </summary>
public static partial class CvDumpInputExtraction
{
    /// <summary>A year from 1800 to 2099 at the end, bare or in parentheses: "Saga (2012)" and "Saga 2012".</summary>
    [GeneratedRegex(@"(?:^|\s)\(?(?<year>(?:18|19|20)\d{2})\)?\s*$")]
    private static partial Regex TrailingYearRegex();

    /// <summary>ComicVine issue ids as they appear in its URLs and API ids: "4000-12345".</summary>
    [GeneratedRegex(@"\b4000-(?<id>\d+)\b")]
    private static partial Regex IssueIdRegex();

    /// <summary>
    /// Splits a trailing year off a name. A name that is only a year keeps the whole name as its
    /// title, with the year still given.
    /// </summary>
    public static (string Title, int? Year) SplitTrailingYear(string name)
    {
        var match = TrailingYearRegex().Match(name);
        if (!match.Success)
        {
            return (name.Trim(), null);
        }

        var title = name[..match.Index].Trim();
        return (title.Length == 0 ? name.Trim() : title, int.Parse(match.Groups["year"].Value));
    }

    /// <summary>
    /// The folder between the library root and the series folder ("/comics/Image/Saga" under
    /// "/comics" gives "Image"); a series folder straight under the root gives the library name.
    /// </summary>
    public static string DerivePublisher(string rootPath, string? lowestFolderPath, string libraryName)
    {
        var root = (rootPath ?? string.Empty).Replace('\\', '/').TrimEnd('/');
        var folder = (lowestFolderPath ?? string.Empty).Replace('\\', '/').TrimEnd('/');
        if (root.Length > 0 && folder.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
        {
            var segments = folder[(root.Length + 1)..].Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length >= 2)
            {
                return segments[0];
            }
        }

        return libraryName;
    }

    /// <summary>
    /// The ComicVine issue ids named by the series' ComicVine id and its chapters' ComicVine ids and
    /// web links, distinct and in order. A chapter id of plain digits counts as an issue id.
    /// </summary>
    public static IReadOnlyList<int> CollectIssueIds(
        string? seriesComicVineId,
        IReadOnlyList<(string? ComicVineId, string? WebLinks)> chapters)
    {
        var ids = new SortedSet<int>();
        AddMatches(ids, seriesComicVineId);
        foreach (var (comicVineId, webLinks) in chapters)
        {
            if (int.TryParse(comicVineId?.Trim(), out var plainId) && plainId > 0)
            {
                ids.Add(plainId);
            }
            else
            {
                AddMatches(ids, comicVineId);
            }

            AddMatches(ids, webLinks);
        }

        return ids.ToList();
    }

    private static void AddMatches(SortedSet<int> ids, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        foreach (Match match in IssueIdRegex().Matches(text))
        {
            if (int.TryParse(match.Groups["id"].Value, out var id) && id > 0)
            {
                ids.Add(id);
            }
        }
    }
}
