/*
 * Carries paging state for a browse page; With gathers route values that RouteFor copies into each
 * page link.
 */
namespace KavitaDiscordWeb.Pages;

public sealed class BrowsePagerModel
{
    public required string PageName { get; init; }
    public required int Page { get; init; }
    public required int TotalPages { get; init; }
    public bool HasPrevious => Page > 1;
    public bool HasNext => Page < TotalPages;
    /// <summary>
    /// Copies RouteValues before setting browsePage invariantly, so building one link never changes
    /// the shared dictionary.
    /// </summary>
    public Dictionary<string, string> RouteFor(int page) => new(RouteValues) { ["browsePage"] = page.ToString(System.Globalization.CultureInfo.InvariantCulture) };
    public BrowsePagerModel With(string key, string value)
    {
        // Blank values are skipped, so an earlier value for that key stays.
        if (!string.IsNullOrWhiteSpace(value)) RouteValues[key] = value;
        return this;
    }
    public Dictionary<string, string> RouteValues { get; init; } = [];
    public string Fragment { get; init; } = "library-results";
}
