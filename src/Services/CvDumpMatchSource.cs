namespace KavitaDiscordWeb.Services;

/// <summary>
/// Where a series' ComicVine volume came from. The resolver and the provider name the same sources
/// differently, so each has both names.
/// </summary>
public enum CvDumpMatchSource
{
    None = 0,
    ManualOverride = 1,
    Override = ManualOverride,
    AutoMatch = 2,
    Auto = AutoMatch
}
