/*
 * Holds the names of event categories as compile-time string constants, and each value is spelled
 * the same as its member.
 */
namespace KavitaDiscordWeb
{
    public static class EventTypes
    {
        public const string NewSeries = "NewSeries";
        public const string NewChapters = "NewChapters";
        public const string SystemNotifications = "SystemNotifications";
        public const string CatchUpAlerts = "CatchUpAlerts";
        public const string PublishingStatus = "PublishingStatus";
    }
}
