using NodaTime;
using NodaTime.TimeZones;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Per-user time zone handling. Stored time zone ids are IANA/tzdb ids (e.g. "Europe/Amsterdam"); NodaTime is the
/// only time-zone math used. An unset id resolves to UTC, so a user without a saved zone keeps rendering in UTC
/// exactly as before this feature existed.
/// </summary>
public static class UserTimeZone
{
    private static readonly IDateTimeZoneProvider Provider = DateTimeZoneProviders.Tzdb;

    /// <summary>
    /// Every supported tzdb id, sorted ordinally. Computed once per process.
    /// </summary>
    public static readonly IReadOnlyList<string> AllZoneIds = Provider.Ids
        .OrderBy(id => id, StringComparer.Ordinal)
        .ToList();

    /// <summary>Resolves a stored id to a zone, falling back to UTC for null/blank/unknown ids.</summary>
    public static DateTimeZone Resolve(string? timeZoneId)
    {
        if (string.IsNullOrWhiteSpace(timeZoneId))
        {
            return DateTimeZone.Utc;
        }

        // An unknown id silently falls back to UTC. Use IsKnown to reject bad input before storing
        // it.
        return Provider.GetZoneOrNull(timeZoneId) ?? DateTimeZone.Utc;
    }

    /// <summary>True when the id is a real tzdb zone rather than blank/unknown.</summary>
    public static bool IsKnown(string? timeZoneId)
    {
        // This mirrors Resolve's lookup, so an id that fails here would render as UTC.
        return !string.IsNullOrWhiteSpace(timeZoneId) && Provider.GetZoneOrNull(timeZoneId) is not null;
    }

    /// <summary>
    /// "Europe/Amsterdam (UTC+01:00)" using the zone's current offset — display only, never stored (DST makes a
    /// stored offset wrong within months).
    /// </summary>
    public static string DescribeZone(string zoneId)
    {
        var zone = Provider.GetZoneOrNull(zoneId);
        if (zone is null)
        {
            // An unknown id is echoed back with no offset suffix.
            return zoneId;
        }

        // This uses the offset at the current instant, so the text changes across DST transitions.
        var offset = zone.GetUtcOffset(SystemClock.Instance.GetCurrentInstant()).ToTimeSpan();
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        // The sign comes from the whole offset and the parts are made absolute. An offset of -3:30
        // prints "UTC-03:30", and zero prints "UTC+00:00".
        return $"{zoneId} (UTC{sign}{Math.Abs(offset.Hours):00}:{Math.Abs(offset.Minutes):00})";
    }
}
