namespace KavitaDiscordWeb.Models;
// Web mirror of the bot's CvDumpSeriesMatch. Cross-assembly dupe — must stay in
// sync by hand with KavitaDiscordBot.Database.CvDumpSeriesMatch.
//
// Per-series classifier outcome against the local ComicVine dump.
public class CvDumpSeriesMatch
{
    public int Id { get; set; }
    public int KavitaSeriesId { get; set; }
    /// <summary>
    /// VolumeId is nullable, so a match row can exist at series level without naming a Kavita
    /// volume.
    /// </summary>
    public int? VolumeId { get; set; }

    public int MatchTier { get; set; }
    public string? MatchMethod { get; set; }
    public int AgreeingIssues { get; set; }
    public bool SpansMultipleVolumes { get; set; }
    public DateTime MatchedAtUtc { get; set; }
}
