namespace KavitaDiscordWeb.Models;

/// <summary>
/// How well an award's EarnedAt is known: Exact when seen as it happened or pinned to the
/// crossing a metric timeline gives (Computed names the same value), Recorded when it is only the
/// time the award was filed, Inferred when worked out from reading history.
/// </summary>
public enum EarnedAtPrecision
{
    Exact = 0,
    Recorded = 1,
    Inferred = 2,
    Computed = Exact
}
