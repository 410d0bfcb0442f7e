/*
 * Immutable records for library browse options and series candidates, each candidate with a
 * fallback title for sorting.
 */
#nullable enable
namespace KavitaDiscordWeb.Pages;

public sealed record LibraryBrowseOption(int Id, string Name, int SeriesCount, string AccentColor);
public sealed record LibraryBrowseCandidate(
    int SeriesId,
    int LibraryId,
    string? SortName,
    string? Name,
    string? LocalizedName)
{
    /// <summary>
    /// Falls back only past null names, not empty ones; with all three null and SeriesId 7 this
    /// yields "Series 7".
    /// </summary>
    public string TitleSortKey => SortName ?? Name ?? LocalizedName ?? $"Series {SeriesId}";
}
