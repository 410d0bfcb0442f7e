/*
 * Handles the background posts made by the authenticated walkthrough: acknowledging steps, saving
 * a personal Discord webhook, and sending a test message to a webhook. Each handler first resolves
 * the signed-in user through the identity user manager and answers 401 when none is found. It then
 * returns a small JSON object with an ok flag and, for the webhook handlers, a message for the
 * client to show. Webhook URLs are trimmed and checked by the webhook service before anything is
 * stored or sent, and rejected input comes back through Invalid as a 400 response.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Pages;

[Authorize]
public class OnboardingModel : PageModel
{
    private readonly AppDbContext _appContext;
    private readonly UserManager<AppUser> _userManager;
    private readonly UserOnboardingService _onboardingService;
    private readonly DiscordWebhookService _webhookService;
    private readonly ILogger<OnboardingModel> _logger;

    public OnboardingModel(AppDbContext appContext, UserManager<AppUser> userManager, UserOnboardingService onboardingService, DiscordWebhookService webhookService, ILogger<OnboardingModel> logger)
    {
        _appContext = appContext;
        _userManager = userManager;
        _onboardingService = onboardingService;
        _webhookService = webhookService;
        _logger = logger;
    }

    public IActionResult OnGet() => RedirectToPage("/Index");

    /// <summary>Mark walkthrough steps as acknowledged. keys is a comma-separated list (client uses sendBeacon).</summary>
    public async Task<IActionResult> OnPostMarkSeenAsync(string keys)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        // A null keys value becomes an empty string, so the service gets an empty array. Blank
        // entries are dropped and the rest trimmed, so "intro, ,webhook," gives ["intro",
        // "webhook"]. Duplicates are passed on unchanged.
        var parsed = (keys ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The request-aborted token lets the save stop if the client disconnects.
        await _onboardingService.MarkSeenAsync(user.Id, parsed, HttpContext.RequestAborted);
        return new JsonResult(new { ok = true });
    }

    /// <summary>Save (or clear) an optional personal Discord webhook from the walkthrough.</summary>
    public async Task<IActionResult> OnPostSaveWebhookAsync(string globalWebhookUrl)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        var trimmed = globalWebhookUrl?.Trim();
        // An empty submission simply skips connecting — no need to create a settings row for it.
        if (string.IsNullOrEmpty(trimmed))
        {
            return new JsonResult(new { ok = true, message = "" });
        }

        if (!_webhookService.IsValidDiscordWebhookUrl(trimmed))
        {
            return Invalid("That doesn't look like a Discord webhook URL (https://discord.com/api/webhooks/...).");
        }

        // The user's first settings row is reused if one exists. Otherwise a new row is created
        // with CreatedAt set. On update only the URL and UpdatedAt change, so the user's other
        // notification settings stay as they were.
        var settings = await _appContext.NotificationSettings
            .FirstOrDefaultAsync(s => s.UserId == user.Id, HttpContext.RequestAborted);

        if (settings == null)
        {
            settings = new NotificationSettings { UserId = user.Id, GlobalWebhookUrl = trimmed, CreatedAt = DateTime.UtcNow };
            _appContext.NotificationSettings.Add(settings);
        }
        else
        {
            settings.GlobalWebhookUrl = trimmed;
            settings.UpdatedAt = DateTime.UtcNow;
        }
        // Both the insert and the update are persisted by this single save; nothing is written to
        // the database before it.
        await _appContext.SaveChangesAsync(HttpContext.RequestAborted);

        _logger.LogInformation("User {UserId} set their global webhook via the walkthrough.", user.Id);
        return new JsonResult(new { ok = true, message = "Discord connected." });
    }

    /// <summary>Send a test message to a webhook before saving it (walkthrough + settings page).</summary>
    public async Task<IActionResult> OnPostTestWebhookAsync(string webhookUrl)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        var trimmed = webhookUrl?.Trim();
        // Unlike the save handler, an empty URL is an error here because there is nothing to test.
        if (string.IsNullOrEmpty(trimmed) || !_webhookService.IsValidDiscordWebhookUrl(trimmed))
        {
            return Invalid("Enter a valid Discord webhook URL (https://discord.com/api/webhooks/...) before testing.");
        }

        // The message is sent to the trimmed URL without storing it. The "Sent by" field falls
        // back to "User {id}" when the account has no user name.
        var sent = await _webhookService.SendServerMessageNotificationAsync(
            trimmed,
            "✅ Marginalia test message",
            "This is a test from Marginalia. If you can see this, your webhook is set up correctly and you'll get series updates here.",
            false,
            new List<DiscordWebhookService.ServerMessageField>
            {
                new("Sent by", user.UserName ?? $"User {user.Id}", true),
            });

        // ok mirrors the service's boolean result, so a rejected send still returns HTTP 200 with
        // ok false, while bad input earlier returns 400.
        return new JsonResult(new
        {
            ok = sent,
            message = sent ? "Test sent — check your Discord channel." : "Discord rejected the test. Double-check the webhook URL and try again."
        });
    }

    /// <summary>
    /// Validation failures use the same ok/message fields as successes but with status 400, so the
    /// client can read one response shape.
    /// </summary>
    private static JsonResult Invalid(string message)
        => new JsonResult(new { ok = false, message }) { StatusCode = StatusCodes.Status400BadRequest };
}
