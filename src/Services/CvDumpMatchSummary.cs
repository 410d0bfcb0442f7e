/*
 * Positional record bundling a run flag, a message, integer counts and elapsed milliseconds.
 */
namespace KavitaDiscordWeb.Services;

public sealed record CvDumpMatchSummary(
    bool Ran,
    string Message,
    int TotalSeries,
    int Tier1IssueId,
    int Tier2Fuzzy,
    int Unmatched,
    int MultiVolume,
    int ElapsedMs);
