/*
 * Holds one user's profile settings: public name and slug, completed-series and safe-mode content
 * filters, a linked Discord id, a time zone, and markers for walkthroughs and changelog already
 * seen.
 */
using System;

namespace KavitaDiscordWeb.Models;

public class UserProfile
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string? PublicProfileName { get; set; }
    public string? PublicProfileSlug { get; set; }
    public bool HideCompletedSeries { get; set; }
    public bool SafeMode { get; set; }
    public string? SafeModeMaxContentRating { get; set; }
    public bool SafeModeHideUnrated { get; set; }
    public string? DiscordUserId { get; set; }
    public string? TimeZoneId { get; set; }
    /// <summary>
    /// Stored as a single string, and nothing in this class defines how several keys are encoded
    /// within it.
    /// </summary>
    public string? WalkthroughSeenKeys { get; set; }
    public string? ChangelogSeenVersion { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
