namespace KavitaDiscordWeb.Models;

/// <summary>
/// One user's notification preferences and webhooks (one row per user). The server webhooks and
/// mute window are used on admins' rows.
/// </summary>
public class NotificationSettings
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string? GlobalWebhookUrl { get; set; }
    public string? ServerMessageWebhookUrl { get; set; }
    public string? AchievementWebhookUrl { get; set; }
    public string? ServerAchievementWebhookUrl { get; set; }
    public int? ServerAchievementWebhookMuteStartMinutesUtc { get; set; }
    public int? ServerAchievementWebhookMuteEndMinutesUtc { get; set; }
    public string? ServerAchievementWebhookRoleIds { get; set; }
    public bool IsProfilePublic { get; set; }
    public DateTime? CatchUpAlertsPausedUntilUtc { get; set; }
    public DateTime? PublishingAlertsPausedUntilUtc { get; set; }
    public NewChapterScope NewChapterScope { get; set; }
    public int? LastSeenSeriesId { get; set; }
    public int? LastSeenMangaFileId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
