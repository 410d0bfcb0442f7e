/*
 * Links a series in a library to a tag through the same kind and slug pair that
 * SeriesTagCatalogEntry uses.
 */
namespace KavitaDiscordWeb.Models;

public class SeriesTagProjection
{
    public int Id { get; set; }
    public int KavitaSeriesId { get; set; }
    public int LibraryId { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string TagSlug { get; set; } = string.Empty;
}
