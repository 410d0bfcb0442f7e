namespace KavitaDiscordWeb.Models;

/// <summary>
/// One (popularity period, comic type) batch of raw popularity results.
/// Web mirror of the bot's DiscoverPopularitySnapshot. The bot owns
/// the writes; this mirror exists so the web's shared DbContext builds
/// an identical model.
/// </summary>
public class DiscoverPopularitySnapshot
{
    public int Id { get; set; }

    public string PeriodKey { get; set; } = string.Empty;

    /// <summary>
    /// TypeKey defaults to "all" and ResultsJson to an empty JSON array, so a fresh row parses as
    /// zero results.
    /// </summary>
    public string TypeKey { get; set; } = "all";

    public string ResultsJson { get; set; } = "[]";

    public int EntryCount { get; set; }
}
