using KavitaDiscordWeb.Models;

namespace KavitaDiscordWeb.Services.Achievements;

/// <summary>
/// Pure counting over dated Kavita rows. No database, no clock, so the boundaries below can be
/// pinned without one.
/// </summary>
/// <remarks>
/// Values compared here are expected to be UTC; pass stored values through
/// <see cref="KavitaTime.AsUtc(DateTime)"/> first.
/// </remarks>
public static class ImpermanenceMetrics
{
    /// <summary>How long a series may sit on a shelf before it counts as having waited.</summary>
    public static readonly TimeSpan ShelfPatience = TimeSpan.FromDays(2 * 365);

    /// <summary>How long a series must go unopened before coming back to it counts as a return.</summary>
    public static readonly TimeSpan AwayWindow = TimeSpan.FromDays(2 * 365);

    /// <summary>How long a started-but-untouched series must sit before any of it counts as set down.</summary>
    public static readonly TimeSpan SetDownWindow = TimeSpan.FromDays(2 * 365);

    /// <summary>
    /// Shelving dates before this are not trusted as real shelving times.
    /// </summary>
    public static readonly DateTime ShelfDateFloor = new(2015, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Starts after a gap of <paramref name="away"/> or more. The first open in a series is never a
    /// return — that is starting the book, not coming back to it.
    /// </summary>
    public static IReadOnlyList<DateTime> Resumptions(IEnumerable<DateTime> opensUtc, TimeSpan away)
    {
        // Sorting first means the input may come in any order; for example, opens on day 0, day 10
        // and day 800 with a 730-day window give one resumption, on day 800.
        var opens = opensUtc.Order().ToList();
        var resumptions = new List<DateTime>();
        // Starting at 1 makes the first open never count, and empty or single-open input returns
        // an empty list.
        for (var index = 1; index < opens.Count; index++)
        {
            // The gap is inclusive: exactly two years away counts as a return.
            if (opens[index] - opens[index - 1] >= away)
            {
                resumptions.Add(opens[index]);
            }
        }

        // Repeated timestamps give a zero gap and never count.
        return resumptions;
    }

    /// <summary>
    /// True when the series was shelved no earlier than <see cref="ShelfDateFloor"/> and was first
    /// opened at least <paramref name="patience"/> after it was shelved.
    /// </summary>
    public static bool WaitedOnTheShelf(DateTime shelvedUtc, DateTime openedUtc, TimeSpan patience)
        => shelvedUtc >= ShelfDateFloor && (openedUtc - shelvedUtc) >= patience;
}
