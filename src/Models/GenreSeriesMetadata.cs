namespace KavitaDiscordWeb.Models;

// Web mirror of the bot's GenreSeriesMetadata join.
public class GenreSeriesMetadata
{
    /// <summary>
    /// There is no Id property; each row is one genre and series-metadata pair, with the plural
    /// names kept as they are.
    /// </summary>
    public int GenresId { get; set; }
    public int SeriesMetadatasId { get; set; }
}
