namespace KavitaDiscordWeb.Models;

/// <summary>
/// How imported files are named: "clean" gives "Series vNN cNNN", "keep_title" adds the chapter
/// title, and "original" keeps the source file name.
/// </summary>
public static class LibraryIngestNamingMode
{
    public const string KavitaDefault = "clean";
    public const string KeepTitle = "keep_title";
    public const string Original = "original";

    public static bool IsValid(string? mode) => mode is KavitaDefault or KeepTitle or Original;

    public static string FromPreserveOriginalBool(bool preserveOriginalFilename) =>
        preserveOriginalFilename ? Original : KavitaDefault;

    /// <summary>
    /// A valid mapping mode wins; otherwise the global preserve-original setting decides.
    /// </summary>
    public static string Resolve(string? mappingMode, bool preserveOriginalFilename) =>
        IsValid(mappingMode) ? mappingMode! : FromPreserveOriginalBool(preserveOriginalFilename);
}
