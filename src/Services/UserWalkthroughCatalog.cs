namespace KavitaDiscordWeb.Services;

/// <summary>
/// One replayable walkthrough card. Order here is render order.
/// Segment rendering lives in _WalkthroughSegments.cshtml and must stay in sync with these keys.
/// </summary>
public sealed record WalkthroughSegment(string Key);

/// <summary>
/// The fixed content registry for the existing-user walkthrough banner (see _UserWalkthrough.cshtml / site.js).
/// Narrowly scoped: only the collapsible banner on the signed-in home dashboard uses these keys; other page
/// tours (admin log-viewer / admin-users, public Discover) keep their own in-page static content.
/// </summary>
public static class WalkthroughCatalog
{
    /// <summary>
    /// These values are stored in comma-separated profile data, so they must not contain commas.
    /// Renaming one re-shows the card, and the old value survives as an unknown key.
    /// </summary>
    public const string Welcome = "welcome";
    public const string SeriesTracking = "series-tracking";
    public const string WatchNotifications = "watch-notifications";
    public const string ConnectWebhook = "connect-webhook";
    public const string Discover = "discover";
    public const string MakeItYours = "make-it-yours";
    public const string NotificationRouting = "notification-routing";

    /// <summary>
    /// This order sets both the pending order and the stored key order.
    /// </summary>
    public static readonly IReadOnlyList<WalkthroughSegment> Segments =
    [
        new WalkthroughSegment(Welcome),
        new WalkthroughSegment(SeriesTracking),
        new WalkthroughSegment(WatchNotifications),
        new WalkthroughSegment(ConnectWebhook),
        new WalkthroughSegment(Discover),
        new WalkthroughSegment(MakeItYours),
        new WalkthroughSegment(NotificationRouting)
    ];

    /// <summary>
    /// Static initializers run in textual order. This must stay below Segments, or Segments is
    /// still null when it runs.
    /// </summary>
    public static readonly IReadOnlyList<string> AllKeys = Segments.Select(s => s.Key).ToArray();
}
