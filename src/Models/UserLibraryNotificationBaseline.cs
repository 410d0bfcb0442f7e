/*
 * Stores, per user and library, the last series id and file id seen, as a baseline for
 * notifications, with creation and update times.
 */
using System;

namespace KavitaDiscordWeb.Models;

public class UserLibraryNotificationBaseline
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int LibraryId { get; set; }
    public int LastSeenSeriesId { get; set; }
    public int LastSeenMangaFileId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
