/*
 * Keeps, for each user, when achievement evaluation first and last ran, along with an integer
 * DatingVersion.
 */
using System;

namespace KavitaDiscordWeb.Models;

public class UserAchievementEvaluationState
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public DateTime? FirstEvaluatedAtUtc { get; set; }
    public DateTime LastEvaluatedAtUtc { get; set; }
    public int DatingVersion { get; set; }
}
