/*
 * Wraps a function from an int and two times to a DeadlineOccurrence; period bounds left out
 * default to null.
 */
namespace KavitaDiscordWeb.Services.Achievements;

public sealed record DeadlineSchedule(Func<int, DateTime?, DateTime, DeadlineOccurrence> Compute);

public sealed record DeadlineOccurrence(
    DateTime DueUtc,
    string CorrelationKey,
    DateTime? PeriodStartUtc = null,
    DateTime? PeriodEndUtc = null);
