using KavitaDiscordWeb.Services.Notifications;
using Microsoft.Extensions.DependencyInjection;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Delivers an operational notice to every server operations destination resolved by
/// <see cref="NotificationRouter"/>.
/// </summary>
/// <remarks>
/// Delivery is best-effort and never throws - a dead webhook must not take down the caller.
/// Calls made from a loop should pass a cancellation token so a stop request is observed
/// between sends.
/// </remarks>
public sealed class ServerStatusNotifier
{
    /// <summary>
    /// Upper bound on any single webhook send. The caller's cancellation token can end the
    /// wait earlier.
    /// </summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly DiscordWebhookService _webhookService;
    private readonly ILogger<ServerStatusNotifier> _logger;

    public ServerStatusNotifier(
        IServiceScopeFactory scopeFactory,
        DiscordWebhookService webhookService,
        ILogger<ServerStatusNotifier> logger)
    {
        _scopeFactory = scopeFactory;
        _webhookService = webhookService;
        _logger = logger;
    }

    /// <summary>
    /// Returns the number of destinations the notice was delivered to. Zero means nothing was
    /// sent, so callers can tell a delivered notice from one that reached no destination.
    /// </summary>
    /// <param name="routine">
    /// True for a notice about normal operation rather than a defect; passed to the router when
    /// resolving destinations.
    /// </param>
    public async Task<int> NotifyAsync(
        string title,
        string description,
        bool isError,
        IReadOnlyCollection<DiscordWebhookService.ServerMessageField>? fields = null,
        CancellationToken cancellationToken = default,
        bool routine = false)
    {
        // Everything, including scope creation and destination lookup, is caught so the caller
        // never sees an exception.
        try
        {
            // The router is resolved from its own scope, which lets this notifier be used from
            // singletons that have no scope.
            using var scope = _scopeFactory.CreateScope();

            var router = scope.ServiceProvider.GetRequiredService<NotificationRouter>();
            // Routine notices may resolve to fewer destinations, because admins can opt out of
            // them.
            var urls = await router.ResolveServerOperationsDestinationsAsync(routine, cancellationToken);

            // Zero destinations returns 0 so the caller can tell an undelivered notice from a
            // delivered one.
            if (urls.Count == 0)
            {
                _logger.LogInformation(
                    "No server operations channel is configured (or this is a first run, or every admin opted out of routine notices); '{Title}' was not delivered.",
                    title);
                return 0;
            }

            var delivered = 0;
            foreach (var url in urls)
            {
                // Each destination gets its own try, so one dead webhook does not stop delivery to
                // the rest.
                try
                {
                    // WaitAsync caps each send at SendTimeout or ends it on cancellation; the send
                    // itself is not cancelled and may still finish later, but it will not count as
                    // delivered.
                    if (await _webhookService.SendServerMessageNotificationAsync(url, title, description, isError, fields)
                        .WaitAsync(SendTimeout, cancellationToken))
                    {
                        // Only sends that report success are counted, so the result can be lower
                        // than the number of destinations.
                        delivered++;
                    }
                }
                catch (Exception sendEx)
                {
                    _logger.LogWarning(sendEx, "Failed to deliver server status notification '{Title}' to a configured endpoint.", title);
                }
            }
            return delivered;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read Server Status Delivery webhook settings to send '{Title}'.", title);
            return 0;
        }
    }
}
