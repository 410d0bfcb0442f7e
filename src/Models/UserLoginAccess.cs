/*
 * A per-user login access switch that records who changed it and when.
 */
using System;

namespace KavitaDiscordWeb.Models;

public class UserLoginAccess
{
    public int Id { get; set; }
    public int UserId { get; set; }
    /// <summary>
    /// Defaults to true, so a new row allows login unless it is set otherwise.
    /// </summary>
    public bool IsLoginEnabled { get; set; } = true;
    public int? UpdatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
