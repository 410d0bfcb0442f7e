using System.Net;
using System.Text;
using KavitaDiscordWeb.Services;

namespace KavitaDiscordWeb.Middleware;

/// <summary>
/// Renders the "Software Failure. Guru Meditation #DEADBEEF" screen for any
/// request that arrives while the application is in maintenance mode because
/// a critical subsystem failed its startup self-check. The page is fully
/// self-contained — no CSS, JS, images or fonts are fetched — and explains
/// what failed, why it failed, and what to do next.
/// The health endpoint is exempt so external monitors can still probe the state.
/// </summary>
public sealed class GuruMeditationMiddleware
{
    public const string HealthEndpointPath = "/health";

    private readonly RequestDelegate _next;
    private readonly SystemHealthService _health;

    public GuruMeditationMiddleware(RequestDelegate next, SystemHealthService health)
    {
        _next = next;
        _health = health;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // StartsWithSegments matches "/health" and anything below it such as "/health/live", but
        // not "/healthz"; the match ignores case.
        if (!_health.IsInMaintenanceMode ||
            context.Request.Path.StartsWithSegments(HealthEndpointPath, StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        // The 503 status with Retry-After of 30 seconds tells monitors and clients that the outage
        // is temporary and when to try again.
        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Headers.RetryAfter = "30";

        // The page is written directly and _next is never called, so nothing further down the
        // pipeline runs while maintenance mode is on.
        await context.Response.WriteAsync(BuildHtml(_health.FirstCriticalFailure));
    }

    /// <summary>
    /// A null failure still yields a complete page, with generic component and problem text and the
    /// current time as the detection time.
    /// </summary>
    private static string BuildHtml(SystemHealthService.ComponentHealth? failure)
    {
        var name = failure?.DisplayName ?? "A critical subsystem";
        var summary = failure?.Summary ?? "A critical subsystem failed its startup self-check.";
        var detail = failure?.Detail;
        // Uses the failure's recorded time when there is one. For example, a time of 14:05:09 on 2
        // March 2025 renders as "2025-03-02 14:05:09 UTC".
        var detected = (failure?.UpdatedAtUtc ?? DateTime.UtcNow)
            .ToString("yyyy-MM-dd HH:mm:ss 'UTC'");

        var sb = new StringBuilder();
        sb.Append("""
            <!doctype html>
            <html lang="en">
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <title>Guru Meditation #DEADBEEF</title>
            <style>
              html, body { margin: 0; height: 100%; background: #000; }
              body { display: flex; align-items: center; justify-content: center; padding: 24px;
                      font-family: 'Courier New', Courier, monospace; color: #ff2d2d; }
              .guru { width: min(900px, 94vw); background: #000; border: 4px solid #ff2d2d;
                       padding: 26px 30px; box-sizing: border-box;
                       animation: guru-blink 1.1s steps(1, end) infinite; }
              @keyframes guru-blink { 50% { border-color: #000; } }
              .guru h1 { margin: 0 0 1.2rem; font-size: 1.05rem; font-weight: bold;
                          text-align: center; letter-spacing: .03em; }
              .code { text-align: center; font-weight: bold; font-size: 1.15rem;
                       letter-spacing: .18em; margin: .25rem 0 1.4rem; }
              .detail { color: #ff6b6b; font-size: .86rem; line-height: 1.6;
                         border-top: 1px solid #5a0000; padding-top: 1.1rem; margin-top: 1.1rem;
                         white-space: pre-wrap; word-break: break-word; }
              .detail .row { margin: .15rem 0; }
              .detail .label { color: #ff9a9a; }
              .hint { color: #b30000; font-size: .8rem; text-align: center; margin-top: 1.3rem; }
            </style>
            </head>
            <body>
              <div class="guru" role="alert">
                <h1>Software Failure.&nbsp;&nbsp;Startup halted to await the administrator.</h1>
                <div class="code">Guru Meditation&nbsp;&nbsp;#DEADBEEF.DEADBEEF</div>
                <div class="detail">
            """);
        // Every value passes through HtmlEncodeOrUnknown, because the failure text can be arbitrary and is
        // inserted into raw HTML.
        sb.Append($"\n      <div class=\"row\"><span class=\"label\">Component:</span> {HtmlEncodeOrUnknown(name)}</div>\n");
        sb.Append($"      <div class=\"row\"><span class=\"label\">Problem:</span> {HtmlEncodeOrUnknown(summary)}</div>\n");
        sb.Append($"      <div class=\"row\"><span class=\"label\">Detected:</span> {HtmlEncodeOrUnknown(detected)}</div>");
        // The Detail row is left out entirely when the detail is null, empty or only whitespace,
        // rather than showing "(unknown)".
        if (!string.IsNullOrWhiteSpace(detail))
        {
            sb.Append($"\n      <div class=\"row\"><span class=\"label\">Detail:</span> {HtmlEncodeOrUnknown(detail)}</div>");
        }

        sb.Append("\n    </div>\n    <div class=\"hint\">The web UI is running in maintenance mode. Resolve the issue above and restart the service.</div>\n  </div>\n</body>\n</html>");

        return sb.ToString();
    }

    /// <summary>
    /// Encodes free-form text for inclusion in the maintenance HTML. The whole
    /// page is self-contained and never goes through the Razor view engine, so
    /// we use <see cref="WebUtility.HtmlEncode(string?)"/> directly.
    /// </summary>
    internal static string HtmlEncodeOrUnknown(string? value) => WebUtility.HtmlEncode(value ?? "(unknown)");
}
