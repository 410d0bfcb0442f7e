using System;
using Microsoft.AspNetCore.Http;
using Serilog;
using Serilog.AspNetCore;
using Serilog.Events;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// Request-completion logging policy for the application.
/// </summary>
/// <remarks>
/// 5xx and unhandled exceptions are <b>errors</b>, slow requests are <b>warnings</b>,
/// static/health noise is demoted to verbose and all other requests log at debug.
/// </remarks>
public static class RequestLogging
{
    /// <summary>
    /// Completed requests at or over this threshold log at Warning.
    /// </summary>
    public const int SlowRequestThresholdMs = 3000;

    private static readonly string[] QuietPathPrefixes =
    [
        "/css/", "/js/", "/lib/", "/images/", "/favicon", "/_framework/", "/sw.js", "/health",
    ];

    public static void Configure(RequestLoggingOptions options)
    {
        options.MessageTemplate = "HTTP {RequestMethod} {RequestPath} responded {StatusCode} in {Elapsed:0.0000} ms (user {User}, {RequestHost})";
        options.IncludeQueryInRequestPath = true;
        options.GetLevel = GetLevel;
        options.EnrichDiagnosticContext = Enrich;
    }

    internal static LogEventLevel GetLevel(HttpContext context, double elapsedMs, Exception? exception)
    {
        // Failures are checked before duration, so a slow 5xx or a request that threw logs as
        // Error, not Warning.
        if (exception is not null || context.Response.StatusCode >= 500)
        {
            return LogEventLevel.Error;
        }

        if (elapsedMs >= SlowRequestThresholdMs)
        {
            return LogEventLevel.Warning;
        }

        // Quiet paths drop to Verbose only when fast and successful; a failing or slow static
        // request still shows.
        return IsQuietPath(context.Request.Path)
            ? LogEventLevel.Verbose
            : LogEventLevel.Debug;
    }

    private static bool IsQuietPath(PathString path)
    {
        var value = path.Value;
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        foreach (var prefix in QuietPathPrefixes)
        {
            // Prefix match ignoring case, so "/favicon" also covers "/favicon.ico" and "/health"
            // covers "/healthz".
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static void Enrich(IDiagnosticContext diagnosticContext, HttpContext context)
    {
        diagnosticContext.Set("User", context.User.Identity?.Name ?? "anonymous");
        diagnosticContext.Set("RequestHost", context.Request.Host.Value ?? "-");
        if (context.RequestAborted.IsCancellationRequested)
        {
            // Set only on aborted requests, so the property is absent rather than false otherwise.
            diagnosticContext.Set("ClientDisconnected", true);
        }
    }
}
