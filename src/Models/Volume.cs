/*
 * Represents one volume of a series, with its name, numbering, timestamps, an optional parent
 * Series and its chapters.
 */
using System;
using System.Collections.Generic;

namespace KavitaDiscordWeb.Models;

public class Volume
{
    public int Id { get; set; }
    public int SeriesId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Number { get; set; }
    public double MinNumber { get; set; }
    public DateTime Created { get; set; }
    public DateTime LastModified { get; set; }
    public Series? Series { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new volume can be enumerated without a null check.
    /// </summary>
    public ICollection<Chapter> Chapters { get; set; } = new List<Chapter>();
}
