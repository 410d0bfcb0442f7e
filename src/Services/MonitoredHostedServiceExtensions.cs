/*
 * Registers a BackgroundService type as a singleton and adds, as the hosted service, a
 * MonitoredHostedService wrapper built around that same instance, the given display name, and the
 * health, notifier, lifetime and logger services resolved from the container.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace KavitaDiscordWeb.Services
{
    public static class MonitoredHostedServiceExtensions
    {
        public static IServiceCollection AddMonitoredHostedService<TService>(
            this IServiceCollection services,
            string displayName)
            where TService : BackgroundService
        {
            // TService is registered here only as a plain singleton, not as IHostedService, so the
            // host starts it through the wrapper, which resolves this same instance.
            services.AddSingleton<TService>();
            services.AddSingleton<IHostedService>(provider => new MonitoredHostedService<TService>(
                provider.GetRequiredService<TService>(),
                displayName,
                provider.GetRequiredService<SystemHealthService>(),
                provider.GetRequiredService<ServerStatusNotifier>(),
                provider.GetRequiredService<IHostApplicationLifetime>(),
                provider.GetRequiredService<ILogger<MonitoredHostedService<TService>>>()));

            return services;
        }
    }
}
