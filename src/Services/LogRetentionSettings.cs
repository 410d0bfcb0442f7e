/*
 * Turns the stored log retention text into a day count: unparseable input gets the
 * application-wide default unchanged, and any parsed integer is clamped into the allowed range.
 */
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Helpers for resolving and clamping the stored log retention setting.
/// </summary>
public static class LogRetentionSettings
{
    public const int MinRetentionDays = 1;
    public const int MaxRetentionDays = 365;

    public static int ResolveRetainedFileCount(string? rawValue)
    {
        if (!int.TryParse(rawValue, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            return ApplicationSetting.DefaultLogRetentionDays;

        // For example, 0 becomes 1 and 500 becomes 365.
        return System.Math.Clamp(parsed, MinRetentionDays, MaxRetentionDays);
    }
}
