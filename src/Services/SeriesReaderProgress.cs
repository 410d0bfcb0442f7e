using KavitaDiscordWeb.Data;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Display model for one reader's progress on a series, with derived values for rendering.
/// </summary>
public sealed class SeriesReaderProgress
{
    public int UserId { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string? ProfileSlug { get; init; }
    public bool IsSelf { get; init; }
    public SeriesReadProgressSnapshot Progress { get; init; } = new();
    public DateTime LastReadUtc { get; init; }
    public string LastReadLabel { get; init; } = string.Empty;

    // A series counts as "finished" once ReadCount reaches TotalCount.
    // Zero-total rows don't qualify.
    public bool IsFinished => Progress.TotalCount > 0 && Progress.ReadCount >= Progress.TotalCount;

    // Avatar bar width as a 0-100 percentage, clamped.
    public double BarPercentage => Math.Clamp(Progress.ReadPercentage, 0d, 100d);

    // First character of the display name, uppercased, or "?" when there is none.
    public string Initial => !string.IsNullOrWhiteSpace(DisplayName)
        ? DisplayName.Trim()[0].ToString().ToUpperInvariant()
        : "?";
}
