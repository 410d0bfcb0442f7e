using NodaTime;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// The timekeeping every UTC-midnight period in this product rests on.
/// </summary>
/// <remarks>
/// Stored timestamps are UTC but may come back without a <see cref="DateTimeKind"/>. Local periods
/// are resolved through <see cref="ToLocalDate(DateTime, DateTimeZone)"/> and the other helpers here.
/// </remarks>
public static class KavitaTime
{
    /// <summary>
    /// Re-stamps a stored value as UTC. An <c>Unspecified</c> value is taken as UTC as it is, a
    /// local value is converted.
    /// </summary>
    public static DateTime AsUtc(DateTime stored)
        => stored.Kind switch
        {
            DateTimeKind.Unspecified => DateTime.SpecifyKind(stored, DateTimeKind.Utc),
            DateTimeKind.Utc => stored,
            _ => stored.ToUniversalTime()
        };

    /// <summary>
    /// Null passes through as null.
    /// </summary>
    public static DateTime? AsUtc(DateTime? stored)
        => stored.HasValue ? AsUtc(stored.Value) : null;

    /// <summary>The local wall clock for a stored UTC timestamp.</summary>
    public static DateTime ToLocal(DateTime storedUtc, DateTimeZone zone)
        => Instant.FromDateTimeUtc(AsUtc(storedUtc)).InZone(zone).ToDateTimeUnspecified();

    /// <summary>
    /// The local calendar date of a stored UTC timestamp.
    /// </summary>
    public static DateOnly ToLocalDate(DateTime storedUtc, DateTimeZone zone)
        => DateOnly.FromDateTime(ToLocal(storedUtc, zone));

    /// <summary>
    /// The date comes from the zone's wall clock, so near midnight it can differ from the UTC date
    /// by a day.
    /// </summary>
    public static DateOnly TodayIn(DateTimeZone zone)
        => DateOnly.FromDateTime(ToLocal(DateTime.UtcNow, zone));

    /// <summary>
    /// The bounds of the month the configured zone is in now: local midnight on the 1st through
    /// local midnight on the 1st a month on — the period a <c>communitystats</c> post covers.
    /// </summary>
    /// <remarks>
    /// Local times are mapped to instants leniently, so a midnight skipped by a DST gap is shifted
    /// forward rather than rejected.
    /// </remarks>
    public static (DateTime MonthStartUtc, DateTime MonthEndUtc) CurrentMonthBoundsUtc(DateTimeZone zone)
    {
        // Year and month come from the local wall clock, so a month that has already begun in the
        // zone is used even while UTC is still in the previous month.
        var local = Instant.FromDateTimeUtc(DateTime.UtcNow).InZone(zone).LocalDateTime;
        var monthStart = new LocalDateTime(local.Year, local.Month, 1, 0, 0);
        // PlusMonths works on local calendar dates, so months of any length and year ends roll
        // over correctly, with December moving to January of the next year.
        var nextMonth = monthStart.PlusMonths(1);
        return (
            monthStart.InZoneLeniently(zone).ToInstant().ToDateTimeUtc(),
            nextMonth.InZoneLeniently(zone).ToInstant().ToDateTimeUtc());
    }

    /// <summary>The configured zone's current wall clock.</summary>
    public static DateTime NowIn(DateTimeZone zone) => ToLocal(DateTime.UtcNow, zone);
}
