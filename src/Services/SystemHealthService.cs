using System.Collections.Concurrent;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Process-wide record of how the application's subsystems are doing, shown at /admin/health so an administrator
/// can see exactly which component failed. Each component reports into it — the Kavita HTTP client on its first
/// failed/successful call, the startup migration, the background services, the sync jobs.
///
/// The one deliberate severity rule: only a CRITICAL component being Unhealthy puts the site into maintenance mode
/// (<see cref="IsInMaintenanceMode"/>). A degraded configuration secret or one background service going down never
/// locks every user out — those still show here for the administrator. Registered as a singleton.
/// </summary>
public sealed class SystemHealthService
{
    /// <summary>Code shown on the maintenance page while the backend is down.</summary>
    public const string ErrorCode = "DEADBEEF";

    /// <summary>Stable keys for the components /health reports on.</summary>
    public static class Components
    {
        public const string KavitaDatabase = "kavita-database";
        public const string ApplicationDatabase = "application-database";
        public const string KavitaWebService = "kavita-web-service";
        public const string BackgroundServices = "background-services";
        public const string MangaBakaDatabase = "mangabaka-database";
        public const string DatabaseStorage = "database-storage";
    }

    public enum HealthState
    {
        Healthy,
        Degraded,
        Unhealthy
    }

    public sealed record ComponentHealth(
        string Key,
        string DisplayName,
        HealthState State,
        bool IsCritical,
        string? Summary,
        string? Detail,
        DateTime UpdatedAtUtc);

    /// <summary>
    /// Ordinal keys, so keys differing only in case count as separate components. The dictionary is
    /// concurrent because this one instance takes reports from background services and requests at
    /// the same time.
    /// </summary>
    private readonly ConcurrentDictionary<string, ComponentHealth> _components = new(StringComparer.Ordinal);

    /// <summary>Records (or replaces) a component's last observed state.</summary>
    public void Report(string key, string displayName, HealthState state, bool isCritical, string? summary = null, string? detail = null)
    {
        // Replaces the whole record, so the last report wins. The timestamp is refreshed on every
        // report, including a repeated Unhealthy, and FirstCriticalFailure orders by that
        // timestamp.
        _components[key] = new ComponentHealth(key, displayName, state, isCritical, summary, detail, DateTime.UtcNow);
    }

    /// <summary>Records a component coming back to healthy (clears any earlier failure record).</summary>
    public void ReportHealthy(string key, string displayName, bool isCritical)
    {
        // Summary and detail default to null, so any earlier failure text is dropped, not carried
        // over.
        Report(key, displayName, HealthState.Healthy, isCritical);
    }

    /// <summary>Every reported component, ordered by display name.</summary>
    public IReadOnlyList<ComponentHealth> Snapshot() =>
        _components.Values.OrderBy(component => component.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// True when a CRITICAL component is Unhealthy — the only thing that locks ordinary users out. Everything
    /// non-critical and merely degraded just shows on /admin/health.
    /// </summary>
    public bool IsInMaintenanceMode =>
        _components.Values.Any(component => component.IsCritical && component.State == HealthState.Unhealthy);

    /// <summary>The critical failure that triggered maintenance mode, for the error code display. Null if none.</summary>
    public ComponentHealth? FirstCriticalFailure => _components.Values
        .Where(component => component.IsCritical && component.State == HealthState.Unhealthy)
        .OrderBy(component => component.UpdatedAtUtc)
        .FirstOrDefault();

    /// <summary>Worst state across everything reported, for a one-line banner on the admin page.</summary>
    public HealthState OverallState
    {
        get
        {
            // Before any component has reported, such as early in startup, the banner reads
            // Healthy.
            if (_components.IsEmpty)
            {
                return HealthState.Healthy;
            }

            // Criticality is ignored here, unlike IsInMaintenanceMode. A non-critical Unhealthy
            // component still turns the banner Unhealthy. Unhealthy is checked before Degraded so
            // the worst state wins.
            if (_components.Values.Any(component => component.State == HealthState.Unhealthy))
            {
                return HealthState.Unhealthy;
            }

            if (_components.Values.Any(component => component.State == HealthState.Degraded))
            {
                return HealthState.Degraded;
            }

            return HealthState.Healthy;
        }
    }
}
