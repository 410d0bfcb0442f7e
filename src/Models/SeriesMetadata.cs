/*
 * A minimal metadata record that only ties an id to a series.
 */
namespace KavitaDiscordWeb.Models;

public class SeriesMetadata
{
    public int Id { get; set; }
    public int SeriesId { get; set; }
}
