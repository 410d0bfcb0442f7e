namespace KavitaDiscordWeb.Models;

/// <summary>
/// How well an award's EarnedAt is known: Exact when seen as it happened, Recorded when it is only
/// the time the award was filed, Inferred when worked out from reading history, Computed when
/// derived from a metric timeline.
/// </summary>
public enum EarnedAtPrecision
{
    Exact = 0,
    Recorded = 1,
    Inferred = 2,
    Computed = 3
}
