/*
 * Stores one user's bookmark share cap override, who last changed it, and when.
 */
using System;

namespace KavitaDiscordWeb.Models;

public class UserBookmarkShareSetting
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int ShareCapOverride { get; set; }
    public int? UpdatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
