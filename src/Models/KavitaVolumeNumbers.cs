namespace KavitaDiscordWeb.Models;

/// <summary>
/// Kavita's virtual <c>Volume.MinNumber</c> sentinels for non-issue files:
/// loose-leaf (-100000) and special (100000).
/// </summary>
public static class KavitaVolumeNumbers
{
    /// <summary>
    /// Real volumes run from 0 up to, but not including, 100000. For example, 0 and 99999.5 count,
    /// while -1 and 100000 do not.
    /// </summary>
    public const double LooseLeaf = -100000.0;
    public const double Special = 100000.0;

    /// <summary>
    /// True when <paramref name="minNumber"/> is a real volume number —
    /// not a loose-leaf file, not a special.
    /// </summary>
    public static bool IsRealVolume(double minNumber) =>
        minNumber is >= 0 and < Special;
}
