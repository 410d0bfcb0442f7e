/*
 * Shows a signed-in user's Kavita reading progress in pages of four Monday-to-Sunday weeks, and
 * serves series cover images for that page. OnGetAsync works out the week windows for the
 * requested PageIndex and loads the user's progress rows in that span from the Kavita database. It
 * runs them through the user's safe-mode filter, fills the totals, and builds a ReadingWeekGroup
 * for each week that has reading, with one ReadingActivityItem per series. HasOlderWeeks and
 * HasNewerWeeks drive paging. OnGetCoverAsync reads covers from the configured Kavita covers
 * folder, but only after checking that the name is a bare filename belonging to a series in a
 * library the user can access.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace KavitaDiscordWeb.Pages
{
    [Authorize]
    public class ReadingHistoryModel : PageModel
    {
        /// <summary>
        /// Also sets how far each page index moves the window: 4 × 7 = 28 days per page.
        /// </summary>
        private const int WeeksPerPage = 4;

        private readonly KavitaDbContext _kavitaContext;
        private readonly KavitaUrlService _kavitaUrlService;
        private readonly UserManager<AppUser> _userManager;
        private readonly SafeModeService _safeModeService;
        private readonly LibraryAccessService _libraryAccessService;
        private readonly ILogger<ReadingHistoryModel> _logger;
        /// <summary>
        /// Read once at construction; if it is blank, every cover request returns 404.
        /// </summary>
        private readonly string _kavitaCoversPath;

        public List<ReadingWeekGroup> WeeklyHistory { get; set; } = new();
        /// <summary>
        /// True only when a Kavita base URI is configured; series URLs are built from that URI
        /// either way.
        /// </summary>
        public bool SeriesLinksAvailable { get; private set; }
        public int TotalSeriesRead { get; set; }
        public int TotalPagesRead { get; set; }
        public int TotalChaptersRead { get; set; }
        /// <summary>
        /// RangeStart and RangeEnd are the inclusive bounds shown for the whole window. RangeEnd is
        /// one second before the exclusive end used in the query.
        /// </summary>
        public DateTime RangeStart { get; set; }
        public DateTime RangeEnd { get; set; }
        /// <summary>
        /// Set from a separate query for any progress before RangeStart.
        /// </summary>
        public bool HasOlderWeeks { get; set; }
        /// <summary>Page 0 holds the current week, so any positive index has newer weeks.</summary>
        public bool HasNewerWeeks => PageIndex > 0;

        /// <summary>
        /// Bound from the query string on GET; OnGetAsync resets negative values to 0.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageIndex { get; set; }

        public ReadingHistoryModel(KavitaDbContext kavitaContext, KavitaUrlService kavitaUrlService, UserManager<AppUser> userManager, SafeModeService safeModeService, ILogger<ReadingHistoryModel> logger, KavitaPathProvider kavitaPathProvider, LibraryAccessService libraryAccessService)
        {
            _kavitaContext = kavitaContext;
            _kavitaUrlService = kavitaUrlService;
            _userManager = userManager;
            _safeModeService = safeModeService;
            _libraryAccessService = libraryAccessService;
            _logger = logger;
            _kavitaCoversPath = kavitaPathProvider.CoversPath;
        }

        /// <summary>Serve a reading-history cover from Kavita's covers folder, after basic path validation.</summary>
        public async Task<IActionResult> OnGetCoverAsync(string? coverImage)
        {
            if (string.IsNullOrWhiteSpace(coverImage) || string.IsNullOrWhiteSpace(_kavitaCoversPath))
            {
                return NotFound();
            }

            // Kavita cover filenames are flat tokens — reject anything that looks like a path.
            var safeName = Path.GetFileName(coverImage);
            // Path.GetFileName strips directory parts, so input such as "../x.png" or "a/b.png" no
            // longer equals its result and is refused.
            if (!string.Equals(safeName, coverImage, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(safeName))
            {
                return NotFound();
            }

            // Only the cover of a series in a library this user can open is served.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // The name must match the CoverImage of some series in one of the user's accessible
            // libraries. A user with no accessible libraries gets 404 for every cover.
            var libraryIds = (await _libraryAccessService.GetAccessibleLibrariesAsync(user.Id, HttpContext.RequestAborted)).Select(library => library.Id).ToList();
            if (!await _kavitaContext.Series.AnyAsync(series => series.CoverImage == safeName && libraryIds.Contains(series.LibraryId)))
            {
                return NotFound();
            }

            var fullPath = Path.Combine(_kavitaCoversPath, safeName);
            // The disk check comes after the database check, so files are looked up only for names
            // the user may see.
            if (!System.IO.File.Exists(fullPath))
            {
                return NotFound();
            }

            string contentType;
            // The content type comes from the lowercased extension, so "A.JPG" is served as
            // image/jpeg. Unknown extensions fall back to a generic binary type.
            switch (Path.GetExtension(safeName).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    contentType = "image/jpeg";
                    break;
                case ".png":
                    contentType = "image/png";
                    break;
                case ".webp":
                    contentType = "image/webp";
                    break;
                case ".gif":
                    contentType = "image/gif";
                    break;
                case ".avif":
                    contentType = "image/avif";
                    break;
                default:
                    contentType = "application/octet-stream";
                    break;
            }

            return ImageResponseCache.CachedPhysicalFile(Response, fullPath, contentType, ImageResponseCache.DefaultMaxAgeSeconds);
        }

        public async Task OnGetAsync()
        {
            try
            {
                // Clamping keeps the page-offset arithmetic below from moving the window into the
                // future.
                if (PageIndex < 0)
                {
                    PageIndex = 0;
                }

                var user = await _userManager.GetUserAsync(User);
                if (user is null)
                {
                    _logger.LogWarning("User not found when loading reading history");
                    // Returning leaves every list and total empty, so the page renders with no
                    // history.
                    return;
                }

                var kavitaBaseUri = await _kavitaUrlService.GetKavitaBaseUriAsync();
                // Series links are shown only when a Kavita base URI is available.
                SeriesLinksAvailable = kavitaBaseUri != null;

                // Calculate date ranges for each consecutive week (Monday-Sunday).
                var today = DateTime.UtcNow.Date;
                // DayOfWeek counts Sunday as 0 and Monday as 1. For a Sunday this gives (0 - 1 +
                // 7) % 7 = 6, and for a Wednesday (3 - 1 + 7) % 7 = 2. The +7 keeps the Sunday
                // case from going negative.
                var daysSinceMonday = ((int)today.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
                var startOfCurrentWeek = today.AddDays(-daysSinceMonday);

                // Shift the whole 4-week window back PageIndex × 4 weeks.
                var pageOffsetDays = PageIndex * WeeksPerPage * 7;

                // i runs 0 to 3 from newest week to oldest. On PageIndex 1 the offset is 28 days,
                // so i = 0 starts four Mondays back and weeksAgo = 1 × 4 + 0 = 4 gives "4 Weeks
                // Ago".
                var weekDefinitions = Enumerable.Range(0, WeeksPerPage).Select(i =>
                {
                    var start = startOfCurrentWeek.AddDays(-(pageOffsetDays + i * 7));
                    var end = start.AddDays(7);
                    // End is exclusive. The cap applies only to the current week on page 0, so
                    // that its window stops at midnight after today instead of reaching into later
                    // days.
                    if (end > today.AddDays(1))
                    {
                        end = today.AddDays(1); // current week stops at today
                    }

                    var weeksAgo = PageIndex * WeeksPerPage + i;
                    var label = weeksAgo switch
                    {
                        0 => "This Week",
                        1 => "Last Week",
                        _ => $"{weeksAgo} Weeks Ago",
                    };

                    return new { Label = label, Start = start, End = end };
                }).ToList();

                // The earliest start belongs to the oldest week and the latest end to the newest.
                // Subtracting a second makes RangeEnd display as 23:59:59 of the last included
                // day.
                RangeStart = weekDefinitions.Min(w => w.Start);
                var rangeEndExclusive = weekDefinitions.Max(w => w.End);
                RangeEnd = rangeEndExclusive.AddSeconds(-1);

                // Only rows with pages read and a LastModified in [RangeStart, rangeEndExclusive)
                // are loaded, newest first, with their Series included for names, covers and
                // library IDs.
                var progressData = await _kavitaContext.AppUserProgresses
                    .AsNoTracking()
                    .Include(p => p.Series)
                    .Where(p =>
                        p.AppUserId == user.Id &&
                        p.PagesRead > 0 &&
                        p.LastModified >= RangeStart &&
                        p.LastModified < rangeEndExclusive)
                    .OrderByDescending(p => p.LastModified)
                    .ToListAsync();

                // The filter runs in memory after the query, with each row's series and library
                // IDs. The totals and weeks below count only the rows it keeps.
                var safeMode = await _safeModeService.CreateFilterAsync(user.Id, HttpContext.RequestAborted);
                progressData = safeMode.FilterSeries(
                    progressData,
                    p => p.SeriesId,
                    p => (int?)p.Series.LibraryId).ToList();

                // Series and chapters are counted as distinct across the whole window. A chapter
                // read in two different weeks counts once here but appears in both weeks' items.
                TotalSeriesRead = progressData.Select(p => p.SeriesId).Distinct().Count();
                TotalPagesRead = progressData.Sum(p => p.PagesRead);
                TotalChaptersRead = progressData.Select(p => p.ChapterId).Distinct().Count();

                // This check is not passed through the safe-mode filter and has no lower date
                // bound.
                HasOlderWeeks = await _kavitaContext.AppUserProgresses
                    .AsNoTracking()
                    .AnyAsync(p =>
                        p.AppUserId == user.Id &&
                        p.PagesRead > 0 &&
                        p.LastModified < RangeStart);

                // Weeks with no rows are skipped, so WeeklyHistory can hold fewer than four
                // groups, or none.
                foreach (var weekDef in weekDefinitions)
                {
                    var weekProgress = progressData.Where(p => p.LastModified >= weekDef.Start && p.LastModified < weekDef.End).ToList();

                    if (!weekProgress.Any())
                    {
                        continue;
                    }

                    // Each series becomes one item. The name falls back to the localized name,
                    // then to "Series {id}". LastRead is the latest modification, pages are
                    // summed, and chapters are counted as distinct. Items are sorted most recent
                    // first.
                    var activities = weekProgress
                        .GroupBy(p => p.SeriesId)
                        .Select(g => new ReadingActivityItem
                        {
                            SeriesId = g.Key,
                            SeriesName = g.First().Series.Name ?? g.First().Series.LocalizedName ?? $"Series {g.Key}",
                            LocalizedName = g.First().Series.LocalizedName,
                            CoverImage = g.First().Series.CoverImage,
                            LibraryId = g.First().Series.LibraryId,
                            SeriesUrl = _kavitaUrlService.BuildSeriesUrl(kavitaBaseUri, g.First().Series.LibraryId, g.Key),
                            LastRead = g.Max(p => p.LastModified),
                            TotalPagesRead = g.Sum(p => p.PagesRead),
                            ChaptersRead = g.Select(p => p.ChapterId).Distinct().Count()
                        })
                        .OrderByDescending(s => s.LastRead)
                        .ToList();

                    WeeklyHistory.Add(new ReadingWeekGroup
                    {
                        WeekLabel = weekDef.Label,
                        WeekStart = weekDef.Start,
                        WeekEnd = weekDef.End.AddSeconds(-1),
                        Activities = activities
                    });
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the page renders whatever was filled
                // before the failure.
                _logger.LogError(ex, "Error loading reading history");
            }
        }

        /// <summary>
        /// One displayed week with its inclusive start and end, and its per-series activity.
        /// </summary>
        public class ReadingWeekGroup
        {
            public string WeekLabel { get; set; } = string.Empty;
            public DateTime WeekStart { get; set; }
            public DateTime WeekEnd { get; set; }
            public List<ReadingActivityItem> Activities { get; set; } = new();
        }

        /// <summary>
        /// One series' reading within a single week, aggregated from that week's progress rows.
        /// </summary>
        public class ReadingActivityItem
        {
            public int SeriesId { get; set; }
            public string SeriesName { get; set; } = string.Empty;
            public string? LocalizedName { get; set; }
            public string? CoverImage { get; set; }
            public int LibraryId { get; set; }
            public string? SeriesUrl { get; set; }
            public DateTime LastRead { get; set; }
            public int TotalPagesRead { get; set; }
            public int ChaptersRead { get; set; }
        }
    }
}
