/*
 * Parses and orders semantic version strings such as release tags. TryParse accepts an optional
 * leading v and drops build metadata. It then splits off the pre-release and requires exactly
 * three plain non-negative numbers. CompareTo and the operators rank versions by their core
 * numbers and then by pre-release identifiers. ToString writes the version back without the v or
 * the build metadata.
 */
using System.Globalization;

namespace KavitaDiscordWeb.Services.Updates;

/// <summary>
/// A semantic version <c>MAJOR.MINOR.PATCH[-PRERELEASE][+BUILD]</c>, ordered by SemVer 2.0
/// precedence: build metadata is ignored and a pre-release sorts before its release.
/// </summary>
public readonly record struct SemVer(int Major, int Minor, int Patch, string? PreRelease) : IComparable<SemVer>
{
    public bool IsPreRelease => PreRelease is not null;

    public static bool TryParse(string? value, out SemVer version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(value)) return false;

        var text = value.Trim();
        if (text.StartsWith('v') || text.StartsWith('V')) text = text[1..];
        // Build metadata is cut first, so a hyphen inside it is never taken for a pre-release.
        // Example: "v1.2.3-rc.1+build-5" leaves "1.2.3-rc.1", which gives core "1.2.3" and
        // pre-release "rc.1".
        var plus = text.IndexOf('+');
        if (plus >= 0) text = text[..plus];

        string? preRelease = null;
        var dash = text.IndexOf('-');
        if (dash >= 0)
        {
            preRelease = text[(dash + 1)..];
            text = text[..dash];
            if (preRelease.Length == 0 || preRelease.Split('.').Any(part => part.Length == 0)) return false;
        }

        var parts = text.Split('.');
        if (parts.Length != 3) return false;
        var numbers = new int[3];
        for (var i = 0; i < 3; i++)
        {
            // NumberStyles.None rejects signs and whitespace, and a number too big for an int
            // fails the parse.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return false;
        }

        version = new SemVer(numbers[0], numbers[1], numbers[2], preRelease);
        return true;
    }

    public int CompareTo(SemVer other)
    {
        var result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        if (result != 0) return result;

        if (PreRelease is null || other.PreRelease is null)
        {
            // When the cores are equal, a release ranks above any pre-release, so 1.0.0-rc.1 <
            // 1.0.0.
            return PreRelease is null ? (other.PreRelease is null ? 0 : 1) : -1;
        }

        var left = PreRelease.Split('.');
        var right = other.PreRelease.Split('.');
        for (var i = 0; i < Math.Min(left.Length, right.Length); i++)
        {
            var leftNumeric = int.TryParse(left[i], NumberStyles.None, CultureInfo.InvariantCulture, out var leftNumber);
            var rightNumeric = int.TryParse(right[i], NumberStyles.None, CultureInfo.InvariantCulture, out var rightNumber);
            // Numeric identifiers compare as numbers, so rc.2 < rc.10, and they rank below
            // alphanumeric identifiers.
            result = leftNumeric && rightNumeric ? leftNumber.CompareTo(rightNumber)
                : leftNumeric ? -1
                : rightNumeric ? 1
                : string.CompareOrdinal(left[i], right[i]);
            if (result != 0) return result;
        }

        // When all shared identifiers match, the longer list ranks higher, so alpha < alpha.1.
        return left.Length.CompareTo(right.Length);
    }

    public static bool operator <(SemVer left, SemVer right) => left.CompareTo(right) < 0;
    public static bool operator >(SemVer left, SemVer right) => left.CompareTo(right) > 0;
    public static bool operator <=(SemVer left, SemVer right) => left.CompareTo(right) <= 0;
    public static bool operator >=(SemVer left, SemVer right) => left.CompareTo(right) >= 0;

    public override string ToString() =>
        PreRelease is null ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}-{PreRelease}";
}
