/*
 * Lists the signed-in user's stored scan summaries, newest first. OnGetAsync challenges when no
 * user is found. Otherwise it projects the user's ScanSummaries rows into ScanSummaryListItem
 * objects in one read-only query, so only the listed columns are loaded.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Pages;

[Authorize]
public class ScanSummariesModel : PageModel
{
    private readonly AppDbContext _appContext;
    private readonly UserManager<AppUser> _userManager;
    private readonly ILogger<ScanSummariesModel> _logger;

    public ScanSummariesModel(
        AppDbContext appContext,
        UserManager<AppUser> userManager,
        ILogger<ScanSummariesModel> logger)
    {
        _appContext = appContext;
        _userManager = userManager;
        _logger = logger;
    }

    /// <summary>
    /// Starts as an empty list, so the view never sees null even when loading stops early.
    /// </summary>
    public IReadOnlyList<ScanSummaryListItem> Summaries { get; private set; } = Array.Empty<ScanSummaryListItem>();

    public async Task<IActionResult> OnGetAsync()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
        {
            _logger.LogWarning("User not found while loading scan summaries");
            // Challenge sends the request back through authentication instead of rendering an
            // empty list.
            return Challenge();
        }

        Summaries = await _appContext.ScanSummaries
            .AsNoTracking()
            .Where(summary => summary.UserId == user.Id)
            .OrderByDescending(summary => summary.GeneratedAtUtc)
            .Select(summary => new ScanSummaryListItem
            {
                Token = summary.Token,
                Title = summary.Title,
                Kind = summary.Kind,
                ItemCount = summary.ItemCount,
                TotalNewFiles = summary.TotalNewFiles,
                GeneratedAtUtc = summary.GeneratedAtUtc,
            })
            .ToListAsync();

        return Page();
    }

    /// <summary>Flat projection for the list.</summary>
    public sealed class ScanSummaryListItem
    {
        public string Token { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public string Kind { get; set; } = string.Empty;

        public int ItemCount { get; set; }

        public int TotalNewFiles { get; set; }

        public DateTime GeneratedAtUtc { get; set; }

        /// <summary>
        /// Only the exact value "new_series" gets its own label; any other Kind, including empty,
        /// shows as "Series Updates".
        /// </summary>
        public string KindLabel => Kind == "new_series" ? "New Series" : "Series Updates";
    }
}
