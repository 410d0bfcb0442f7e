/*
 * Describes one tag, identified by kind and slug, with its display name and an optional category.
 */
namespace KavitaDiscordWeb.Models;

public class SeriesTagCatalogEntry
{
    public int Id { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string TagSlug { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Category { get; set; }
}
