/*
 * Caches the result of matching a series to a MangaBaka entry, together with the status, the match
 * method, and the lookup signature and database version it was computed against.
 */
using System;

namespace KavitaDiscordWeb.Models;

public class SeriesMetadataCache
{
    public int Id { get; set; }
    public int SeriesId { get; set; }
    public int LibraryId { get; set; }
    public bool HasMatch { get; set; }
    public int? MangaBakaSeriesId { get; set; }
    public string? Status { get; set; }
    public string? MatchMethod { get; set; }
    public string LookupSignature { get; set; } = string.Empty;
    public string DatabaseVersion { get; set; } = string.Empty;
    public DateTime RefreshedAtUtc { get; set; }
    /// <summary>
    /// MatchedAtUtc is nullable but RefreshedAtUtc is not, so a row always has a refresh time even
    /// when it has no match time.
    /// </summary>
    public DateTime? MatchedAtUtc { get; set; }
}
