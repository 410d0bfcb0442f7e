namespace KavitaDiscordWeb.Models;

/// <summary>
/// A metadata provider chosen for one library in place of its type's default (one row per library).
/// </summary>
public class LibraryProviderSelection
{
    public int Id { get; set; }
    public int LibraryId { get; set; }
    public int Provider { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public int? UpdatedByUserId { get; set; }
}
