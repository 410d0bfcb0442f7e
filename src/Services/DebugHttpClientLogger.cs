/*
 * Logs each HTTP client request's start, completion and failure at Debug level; the start call
 * keeps no context, so later calls use only their own arguments.
 */
using Microsoft.Extensions.Http.Logging;

namespace KavitaDiscordWeb.Services;

/// <summary>
/// An <see cref="IHttpClientLogger"/> that emits each request/response at <see cref="LogLevel.Debug"/>
/// instead of the default Information level.
/// </summary>
public sealed class DebugHttpClientLogger(ILogger<DebugHttpClientLogger> logger) : IHttpClientLogger
{
   public object? LogRequestStart(HttpRequestMessage request)
   {
      logger.LogDebug("Start processing HTTP request {Method} {Uri}", request.Method, request.RequestUri);
      // Null is passed back as the context of the stop or failure call, which neither reads.
      return null;
   }

   /// <summary>
   /// Elapsed time keeps up to four decimals, so 12.34567 logs as 12.3457ms.
   /// </summary>
   public void LogRequestStop(object? context, HttpRequestMessage request, HttpResponseMessage response, TimeSpan elapsed)
      => logger.LogDebug("End processing HTTP request after {ElapsedMilliseconds:0.####}ms - {StatusCode}",
         elapsed.TotalMilliseconds, (int)response.StatusCode);

   /// <summary>
   /// The response is null when no reply arrived, so the status code logs as null.
   /// </summary>
   public void LogRequestFailed(object? context, HttpRequestMessage request, HttpResponseMessage? response, Exception exception, TimeSpan elapsed)
      => logger.LogDebug(exception, "HTTP request failed after {ElapsedMilliseconds:0.####}ms - {StatusCode}",
         elapsed.TotalMilliseconds, response != null ? (int)response.StatusCode : null);
}
