namespace KavitaDiscordWeb.Models;
// Web mirror of the bot's CvDumpSeriesOverride. Cross-assembly dupe — must stay in
// sync by hand with KavitaDiscordBot.Database.CvDumpSeriesOverride.
//
// Admin override of a Kavita series' ComicVine match.
public class CvDumpSeriesOverride
{
    public int Id { get; set; }
    public int KavitaSeriesId { get; set; }

    // Optional Kavita volume pin. NULL = series-grain (applies to whole series).
    public int? VolumeId { get; set; }

    // Admin user who set this override; NULL when not set by an admin.
    public int? OverrideByUserId { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// UpdatedAtUtc is non-nullable, unlike the UpdatedAt fields elsewhere, so every row carries a
    /// value from the moment it is created.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; }
}
