using System.Globalization;

namespace KavitaDiscordWeb.Services.Backups;

/// <summary>
/// Backups of the application database.
/// </summary>
public sealed class DatabaseBackupService
{
    /// <summary>
    /// Binary units with at most one decimal, e.g. 1536 bytes shows as "1.5 KB".
    /// </summary>
    public static string FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return index == 0
            ? bytes.ToString(CultureInfo.InvariantCulture) + " B"
            : value.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[index];
    }
}
