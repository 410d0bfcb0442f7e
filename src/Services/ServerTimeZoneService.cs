/*
 * Picks the time zone the server should use: first an administrator's stored setting, then the TZ
 * environment variable, and otherwise UTC. ResolveAsync reads the stored value from the
 * ApplicationSettings table and hands it to the static Resolve, which can also be called directly
 * with any id. Every result carries the zone, the id string that matched and a readable text
 * saying where it came from.
 */
using KavitaDiscordWeb.Data;
using Microsoft.EntityFrameworkCore;
using NodaTime;

namespace KavitaDiscordWeb.Services;

public sealed record ResolvedServerTimeZone(DateTimeZone Zone, string Id, string Source);

public class ServerTimeZoneService
{
    private readonly IServiceScopeFactory _scopeFactory;

    public ServerTimeZoneService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public async Task<ResolvedServerTimeZone> ResolveAsync(CancellationToken cancellationToken = default)
    {
        // A fresh scope is created on each call so a scoped AppDbContext can be obtained and
        // disposed here, while the service itself keeps only the factory.
        using var scope = _scopeFactory.CreateScope();
        var appDb = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var stored = await appDb.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == "server_time_zone")
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(cancellationToken);

        return Resolve(stored);
    }

    public static ResolvedServerTimeZone Resolve(string? configuredId)
    {
        if (UserTimeZone.IsKnown(configuredId))
            return new ResolvedServerTimeZone(UserTimeZone.Resolve(configuredId), configuredId!.Trim(), "Set by an administrator");

        var envRaw = Environment.GetEnvironmentVariable("TZ");
        // Candidates are tried in order, and the first one UserTimeZone accepts wins; the source
        // text quotes the raw TZ value, not the candidate.
        foreach (var candidate in GetTimeZoneCandidates(envRaw))
        {
            if (UserTimeZone.IsKnown(candidate))
                return new ResolvedServerTimeZone(UserTimeZone.Resolve(candidate), candidate, $"Detected from TZ={envRaw}");
        }

        return new ResolvedServerTimeZone(DateTimeZone.Utc, "UTC", "Defaulting to UTC — set a zone below or a TZ environment variable.");
    }

    private static IReadOnlyList<string> GetTimeZoneCandidates(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
            return Array.Empty<string>();

        // Leading colons are removed, as in the POSIX ":path" form; for example
        // ":/usr/share/zoneinfo/Europe/Berlin" yields the candidates
        // "/usr/share/zoneinfo/Europe/Berlin" and then "Europe/Berlin".
        var trimmed = rawValue.Trim().TrimStart(':');
        var candidates = new List<string> { trimmed };
        var zoneinfoIndex = trimmed.IndexOf("/zoneinfo/", StringComparison.OrdinalIgnoreCase);
        if (zoneinfoIndex >= 0)
            candidates.Add(trimmed[(zoneinfoIndex + "/zoneinfo/".Length)..]);

        // Drops an empty suffix, such as one from a value ending in "/zoneinfo/", and drops a
        // repeat when the suffix equals the whole value.
        return candidates.Where(candidate => !string.IsNullOrWhiteSpace(candidate)).Distinct(StringComparer.Ordinal).ToList();
    }
}
