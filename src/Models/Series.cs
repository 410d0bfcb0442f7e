/*
 * Describes one series in a library: names in several forms, folder paths, cover and colours,
 * reading statistics, external catalogue ids and per-user progress. Created and modified times
 * appear in both a Utc form and a plain form.
 */
using System;
using System.Collections.Generic;

namespace KavitaDiscordWeb.Models;

public class Series
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? NormalizedName { get; set; }
    public string? LocalizedName { get; set; }
    public string? OriginalName { get; set; }
    public string? SortName { get; set; }
    public DateTime CreatedUtc { get; set; }
    /// <summary>
    /// Created and LastModified sit beside their Utc counterparts, and nothing here keeps each pair
    /// in step, so each field has to be set on its own.
    /// </summary>
    public DateTime Created { get; set; }
    public DateTime LastChapterAddedUtc { get; set; }
    public DateTime LastFolderScannedUtc { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    public DateTime LastModified { get; set; }
    public string? CoverImage { get; set; }
    public string? FolderPath { get; set; }
    public string? LowestFolderPath { get; set; }
    public int LibraryId { get; set; }
    public int Format { get; set; }
    public double AvgHoursToRead { get; set; }
    public int MinHoursToRead { get; set; }
    public int MaxHoursToRead { get; set; }
    /// <summary>
    /// The page total here is called Pages, while ScanSummarySeriesItem calls it PageCount.
    /// </summary>
    public int Pages { get; set; }
    public int WordCount { get; set; }
    public string? PrimaryColor { get; set; }
    public string? SecondaryColor { get; set; }
    public int AniListId { get; set; }
    public string? ComicVineId { get; set; }
    public int HardcoverId { get; set; }
    public int MalId { get; set; }
    public int MangaBakaId { get; set; }
    public int MetronId { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new instance can be enumerated or added to without a null
    /// check.
    /// </summary>
    public ICollection<AppUserProgress> UserProgress { get; set; } = new List<AppUserProgress>();
}
