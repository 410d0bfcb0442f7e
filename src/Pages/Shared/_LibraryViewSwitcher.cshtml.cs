namespace KavitaDiscordWeb.Pages.Shared;

/// <summary>
/// Template model for the shared view switcher partial. The host passes <see cref="Active"/>
/// as one of <see cref="ViewOverview"/>, <see cref="ViewAllSeries"/>, <see cref="ViewTags"/>.
/// </summary>
/// <param name="Active">Which tab is currently selected.</param>
/// <param name="SeriesCount">Library total, shown next to the All Series tab.</param>
public sealed record LibraryViewSwitcherModel(string Active, int SeriesCount)
{
    /// <summary>Canonical view name for the overview page.</summary>
    public const string ViewOverview = "overview";

    /// <summary>Canonical view name for the library grid.</summary>
    public const string ViewAllSeries = "all";

    /// <summary>Canonical view name for the collections-by-tags page.</summary>
    public const string ViewTags = "tags";

    /// <summary>Whether <paramref name="view"/> matches the host-supplied active value.</summary>
    public bool IsActive(string view) =>
        string.Equals(Active, view, StringComparison.Ordinal);
}
