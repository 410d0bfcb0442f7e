namespace KavitaDiscordWeb.Models;

/// <summary>The external metadata source behind a library. Stored as an integer in LibraryProviderSelection.Provider.</summary>
public enum MetadataProvider
{
    None = 0,
    MangaBaka = 1,
    ComicsOrg = 2,
    CvDump = 3
}
