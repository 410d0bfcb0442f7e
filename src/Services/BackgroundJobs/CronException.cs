namespace KavitaDiscordWeb.Services;

/// <summary>A cron expression that cannot be parsed.</summary>
public sealed class CronException : Exception
{
    public CronException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
