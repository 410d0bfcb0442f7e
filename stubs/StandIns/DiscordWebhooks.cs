// Stand-in for Discord's webhook API as the program calls it: POST /api/webhooks/{id}/{token} with a JSON
// body or a multipart body (payload_json + files[n]) answers 204 (200 with the message under ?wait=true),
// GET on the same path answers the webhook object with its channel_id and guild_id, and every message
// received is printed and kept. POST /discord/rate-limit?times=N&retryAfter=S[&global=true] makes the
// next N messages answer 429 with Retry-After; GET /discord/messages lists the messages received.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns;

public sealed record DiscordFile(string FieldName, string FileName, string ContentType, long Length);

public sealed record DiscordMessage(string Id, string WebhookId, string ChannelId, JsonNode Payload, IReadOnlyList<DiscordFile> Files)
{
    /// <summary>Every embed title of the message, then its top-level content.</summary>
    public IEnumerable<string> Titles => (Payload["embeds"]?.AsArray() ?? [])
        .Select(embed => embed?["title"]?.GetValue<string>() ?? "")
        .Append(Payload["content"]?.GetValue<string>() ?? "");
}

public sealed class DiscordWebhooks
{
    private static readonly JsonSerializerOptions PrintOptions = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly ConcurrentQueue<DiscordMessage> _messages = new();
    private long _nextMessageId = 1;
    private int _rateLimitedLeft;
    private double _retryAfterSeconds;
    private bool _globalRateLimit;

    public IReadOnlyList<DiscordMessage> Messages => _messages.ToList();

    /// <summary>A webhook's channel follows from its id, so two URLs of one webhook share a channel.</summary>
    public static string ChannelIdFor(string webhookId) => "7" + webhookId.PadLeft(17, '0');

    public static DiscordWebhooks Map(WebApplication app)
    {
        var discord = new DiscordWebhooks();
        // Answers for any id and token with a fixed guild_id, unlike Discord, which rejects an
        // unknown webhook or a wrong token with an error.
        app.MapGet("/api/webhooks/{id}/{token}", (string id, string token) => Results.Json(new
        {
            id,
            type = 1,
            token,
            name = "Stand-in webhook " + id,
            channel_id = ChannelIdFor(id),
            guild_id = "100000000000000001"
        }));
        app.MapPost("/api/webhooks/{id}/{token}", (string id, HttpRequest request) => discord.ReceiveAsync(id, request));
        app.MapPost("/discord/rate-limit", (int times, double retryAfter, bool? global) =>
        {
            discord.RateLimitNext(times, retryAfter, global == true);
            return Results.NoContent();
        });
        app.MapGet("/discord/messages", () => Results.Json(discord.Messages.Select(m => new
        {
            m.Id, m.WebhookId, m.ChannelId, payload = m.Payload, files = m.Files
        })));
        return discord;
    }

    /// <summary>The next <paramref name="times"/> messages answer 429 with the given Retry-After.</summary>
    public void RateLimitNext(int times, double retryAfterSeconds, bool global = false)
    {
        _retryAfterSeconds = retryAfterSeconds;
        _globalRateLimit = global;
        Interlocked.Exchange(ref _rateLimitedLeft, times);
    }

    private async Task<IResult> ReceiveAsync(string webhookId, HttpRequest request)
    {
        if (Interlocked.Decrement(ref _rateLimitedLeft) >= 0)
        {
            var retryAfter = _retryAfterSeconds.ToString(CultureInfo.InvariantCulture);
            request.HttpContext.Response.Headers["Retry-After"] = retryAfter;
            request.HttpContext.Response.Headers["X-RateLimit-Remaining"] = "0";
            request.HttpContext.Response.Headers["X-RateLimit-Reset-After"] = retryAfter;
            if (_globalRateLimit)
            {
                request.HttpContext.Response.Headers["X-RateLimit-Global"] = "true";
            }

            Console.WriteLine($"[discord] webhook {webhookId}: answered 429 (retry after {retryAfter}s)");
            return Results.Json(new { message = "You are being rate limited.", retry_after = _retryAfterSeconds, global = _globalRateLimit },
                statusCode: StatusCodes.Status429TooManyRequests);
        }

        Interlocked.Exchange(ref _rateLimitedLeft, 0);
        JsonNode? payload;
        var files = new List<DiscordFile>();
        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            payload = JsonNode.Parse(form["payload_json"].ToString());
            files.AddRange(form.Files.Select(f => new DiscordFile(f.Name, f.FileName, f.ContentType, f.Length)));
        }
        else
        {
            // A body that is not valid JSON makes the parser throw here, where Discord answers
            // 400.
            payload = await JsonNode.ParseAsync(request.Body);
        }

        if (payload is not JsonObject || (payload["content"] is null && payload["embeds"] is null && files.Count == 0))
        {
            return Results.Json(new { message = "Cannot send an empty message", code = 50006 }, statusCode: StatusCodes.Status400BadRequest);
        }

        var message = new DiscordMessage(
            Interlocked.Increment(ref _nextMessageId).ToString(CultureInfo.InvariantCulture),
            webhookId, ChannelIdFor(webhookId), payload, files);
        _messages.Enqueue(message);
        Console.WriteLine($"[discord] webhook {webhookId} message {message.Id}: {payload.ToJsonString(PrintOptions)}");
        foreach (var file in files)
        {
            Console.WriteLine($"[discord]   {file.FieldName}: {file.FileName} ({file.ContentType}, {file.Length} bytes)");
        }

        // With wait=true only id, type, channel_id, webhook_id, content and embeds come back,
        // while Discord's message object also carries fields such as author and timestamp.
        return request.Query["wait"] == "true"
            ? Results.Json(new { id = message.Id, type = 0, channel_id = message.ChannelId, webhook_id = webhookId, content = payload["content"], embeds = payload["embeds"] })
            : Results.NoContent();
    }
}
