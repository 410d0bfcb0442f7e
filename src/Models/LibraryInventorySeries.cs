/*
 * Plain record of one series folder from the inventory scan and its three separate matches
 * (Kavita, MangaBaka, Comics.org); it holds no logic, so flags, ids and timestamps are kept in
 * step only by whatever writes them.
 */
namespace KavitaDiscordWeb.Models;

/// <summary>
/// One series folder found by the inventory scan under a library's mapped folder, with its Kavita
/// match and its MangaBaka or Comics.org match (automatic or set by an admin).
/// </summary>
public class LibraryInventorySeries
{
    public int Id { get; set; }
    public int LibraryPathMappingId { get; set; }
    /// <summary>
    /// The null-forgiving default only quiets nullable warnings; the navigation is null until it is
    /// assigned or loaded.
    /// </summary>
    public LibraryPathMapping LibraryPathMapping { get; set; } = null!;
    public string RelativePath { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public int FileCount { get; set; }
    public int DirectoryCount { get; set; }
    public DateTime FirstSeenAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    public DateTime LastScannedAtUtc { get; set; }
    public bool HasKavitaMatch { get; set; }
    public int? KavitaSeriesId { get; set; }
    /// <summary>
    /// Kept apart from LibraryPathMapping's LibraryId and nullable, so a folder with no Kavita
    /// match can leave it empty.
    /// </summary>
    public int? KavitaLibraryId { get; set; }
    public string? KavitaMatchMethod { get; set; }
    public bool HasMangaBakaMatch { get; set; }
    public int? MangaBakaSeriesId { get; set; }
    public string? MangaBakaStatus { get; set; }
    public string? MangaBakaMatchMethod { get; set; }
    /// <summary>
    /// Each manual override is a flag plus a nullable id; nothing in this class forces the id to be
    /// set when the flag is true.
    /// </summary>
    public bool HasManualMangaBakaOverride { get; set; }
    public int? ManualMangaBakaSeriesId { get; set; }
    public DateTime? ManualMangaBakaOverrideAtUtc { get; set; }
    public int? ManualMangaBakaOverrideByUserId { get; set; }
    public bool HasComicsOrgMatch { get; set; }
    public int? ComicsOrgSeriesId { get; set; }
    public string? ComicsOrgStatus { get; set; }
    public string? ComicsOrgMatchMethod { get; set; }
    public bool HasManualComicsOrgOverride { get; set; }
    public int? ManualComicsOrgSeriesId { get; set; }
    public DateTime? ManualComicsOrgOverrideAtUtc { get; set; }
    public int? ManualComicsOrgOverrideByUserId { get; set; }
    /// <summary>
    /// Comics.org has a second who-and-when pair, for assignment, beside the override pair above.
    /// </summary>
    public DateTime? ManualComicsOrgAssignedAtUtc { get; set; }
    public int? ManualComicsOrgAssignedByUserId { get; set; }
    public string? LookupSignature { get; set; }
    public string? DatabaseVersion { get; set; }
    public DateTime? MatchedAtUtc { get; set; }
}
