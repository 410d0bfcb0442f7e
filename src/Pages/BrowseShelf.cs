/*
 * View models for a browse page: a shelf groups cards under a title, maps its variant to a CSS
 * class and offers browse-all only when a library id is set, while each card exposes Has flags and
 * a fallback letter for missing covers.
 */
namespace KavitaDiscordWeb.Pages;

public class BrowseShelf
{
    public string Title { get; set; } = string.Empty;
    public ShelfVariant Variant { get; set; }
    public List<BrowseCard> Cards { get; set; } = [];
    public int? BrowseLibraryId { get; set; }
    public bool CanBrowseAll => BrowseLibraryId.HasValue;

    /// <summary>
    /// Any variant other than Feature or Spotlight maps to the standard class.
    /// </summary>
    public string VariantClass => Variant switch
    {
        ShelfVariant.Feature => "shelf--feature",
        ShelfVariant.Spotlight => "shelf--spotlight",
        _ => "shelf--standard"
    };
}

public class BrowseCard
{
    public int SeriesId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string LibraryName { get; set; } = string.Empty;
    public string? CoverImage { get; set; }
    public string? LibraryAccentColor { get; set; }

    // Shelf-specific metadata. Each is optional.
    public string? ReasonText { get; set; }
    public string? RatingText { get; set; }
    public string? TagText { get; set; }
    public bool ShowKavitaAvailability { get; set; }

    public bool HasCover => !string.IsNullOrWhiteSpace(CoverImage);
    public bool HasReason => !string.IsNullOrWhiteSpace(ReasonText);
    public bool HasRating => !string.IsNullOrWhiteSpace(RatingText);
    public bool HasTag => !string.IsNullOrWhiteSpace(TagText);
    /// <summary>
    /// Whitespace-only names also give "?"; otherwise "berserk" gives "B".
    /// </summary>
    public string FallbackLetter => string.IsNullOrWhiteSpace(Name)
        ? "?"
        : Name[..1].ToUpperInvariant();
}
