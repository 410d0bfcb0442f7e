namespace KavitaDiscordWeb.Services;

/// <summary>Which rung of the ComicVine match cascade placed a series; stored as CvDumpSeriesMatch.MatchTier.</summary>
public enum CvDumpMatchTier
{
    None = 0,
    IssueId = 1,
    Fuzzy = 2
}
