using System.Globalization;
using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// How an earned date is shown.
/// </summary>
public static class EarnedDateDisplay
{
    /// <summary>The verb paired with the date, reflecting how exact the date is.</summary>
    public static string Verb(EarnedAtPrecision precision) =>
        precision == EarnedAtPrecision.Recorded ? "Recorded" : "Earned";

    /// <summary>
    /// The bare date. <see cref="EarnedAtPrecision.Inferred"/> is shown as month and
    /// year, prefixed with the tilde that marks a date as approximate, so nobody
    /// mistakes it for exact data. Dates are formatted in the current culture.
    /// </summary>
    public static string Date(DateTime earnedAtUtc, EarnedAtPrecision precision, bool includeTime = false)
    {
        // The stored value is treated as UTC and shown in the server's local zone, so near
        // midnight the day can differ from the UTC day.
        var local = earnedAtUtc.ToLocalTime();
        // Inferred dates drop the day and ignore includeTime, since only month and year are
        // meaningful.
        return precision == EarnedAtPrecision.Inferred
            ? "~" + local.ToString("MMM yyyy", CultureInfo.CurrentCulture)
            : includeTime
                ? local.ToString("MMM d, yyyy h:mm tt", CultureInfo.CurrentCulture)
                : local.ToString("MMM d, yyyy", CultureInfo.CurrentCulture);
    }

    /// <summary>"Earned Jan 14, 2023" or "Recorded Jan 14, 2023".</summary>
    public static string Full(DateTime earnedAtUtc, EarnedAtPrecision precision, bool includeTime = false) =>
        $"{Verb(precision)} {Date(earnedAtUtc, precision, includeTime)}";

    /// <summary>Why the date is not exact, for situations where the user hovers for detail.</summary>
    public static string? Tooltip(EarnedAtPrecision precision) => precision switch
    {
        EarnedAtPrecision.Inferred => "Worked out from your reading history, so it's approximate.",
        EarnedAtPrecision.Recorded =>
            "Earned before this was tracked. This is when it was first recorded, not when you earned it.",
        _ => null
    };

    /// <summary>True when the date is not exact and the UI should say so.</summary>
    public static bool IsApproximate(EarnedAtPrecision precision) => precision != EarnedAtPrecision.Exact;
}
