/*
 * Holds one series' entry in a scan summary, with the same kinds of fields as Series: names,
 * library, counts, reading-time estimates, timestamps, cover and colours, and external catalogue
 * ids. It links to its parent through ScanSummaryId and the optional ScanSummary reference.
 */
using System;

namespace KavitaDiscordWeb.Models;

public class ScanSummarySeriesItem
{
    public int Id { get; set; }
    public int ScanSummaryId { get; set; }
    public int SeriesId { get; set; }
    public int LibraryId { get; set; }
    /// <summary>
    /// SeriesName and LibraryName start as empty strings, so they are not null on a new instance.
    /// The alternative names stay nullable.
    /// </summary>
    public string SeriesName { get; set; } = string.Empty;
    public string? LocalizedName { get; set; }
    public string? OriginalName { get; set; }
    public string? SortName { get; set; }
    public string LibraryName { get; set; } = string.Empty;
    /// <summary>
    /// Format is a plain int rather than an enum, so its meaning depends on the code that sets it.
    /// </summary>
    public int Format { get; set; }
    public int NewFileCount { get; set; }
    public int VolumeCount { get; set; }
    public int ChapterCount { get; set; }
    public int PageCount { get; set; }
    public int WordCount { get; set; }
    public double AvgHoursToRead { get; set; }
    public int MinHoursToRead { get; set; }
    public int MaxHoursToRead { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime LastChapterAddedUtc { get; set; }
    public DateTime LastFolderScannedUtc { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public string? LowestFolderPath { get; set; }
    public string? CoverImage { get; set; }
    public string? PrimaryColor { get; set; }
    public string? SecondaryColor { get; set; }
    public int AniListId { get; set; }
    public string? ComicVineId { get; set; }
    public int HardcoverId { get; set; }
    public int MalId { get; set; }
    public int MangaBakaId { get; set; }
    public int MetronId { get; set; }
    /// <summary>
    /// Optional back-reference to the parent summary, which can be null even when ScanSummaryId
    /// holds a value.
    /// </summary>
    public ScanSummary? ScanSummary { get; set; }
}
