/*
 * Builds the signed-in user's bookmarks page from two SQLite stores: OnGetAsync reads bookmarks,
 * chapters, volumes and series straight from the configured Kavita database, groups them by
 * series, attaches each bookmark's stored image flag and note from the separate bookmark database,
 * and then overlays active share links. The image, share and note handlers re-read settings and
 * the KavitaUserId claim on every call, and reject a missing or non-numeric id before doing
 * anything else. OnGetImage checks ownership against the Kavita database before it serves bytes.
 * The post handlers pass the claim string to the share service and return JSON.
 */
using Kavita_Discord_web.Modals;
using Kavita_Discord_web.Services;
using Markdig;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.Sqlite;

namespace KavitaDiscordWeb.Pages;

/// <summary>
/// Requires an authenticated user, but every handler still reads the Kavita claims itself and
/// treats a missing or non-numeric user id as a broken session.
/// </summary>
[Authorize]
public class BookmarksModel(Kavita_Discord_web.Services.NotificationService notification, ILogger<BookmarksModel> logger, MasterDatabaseContext masterDb, Kavita_Discord_web.Services.IBookmarkShareService shareService) : PageModel
{
    /// <summary>
    /// One card per bookmark. The share fields keep their defaults (false, null) unless
    /// ApplyShareState later finds an active share for this bookmark.
    /// </summary>
    public class BookmarkCardItem
    {
        public int BookmarkId { get; set; }
        public int ChapterId { get; set; }
        public int Page { get; set; }
        /// <summary>
        /// Holds "(none)" when the database column is null.
        /// </summary>
        public string ChapterNumber { get; set; } = "";
        public string ChapterTitle { get; set; } = "";
        public DateTime CreatedUtc { get; set; }
        public bool HasImage { get; set; }
        public bool HasActiveShare { get; set; }
        public string? ShareUrl { get; set; }
        /// <summary>
        /// True only when the stored note has non-whitespace content, and NoteHtml is null exactly
        /// when this is false.
        /// </summary>
        public bool HasNote { get; set; }
        public string? NoteMarkdown { get; set; }
        public string? NoteHtml { get; set; }
    }

    /// <summary>
    /// One group per distinct pair of series name and cover image, so two series rows with the same
    /// name but different covers produce two groups.
    /// </summary>
    public class SeriesBookmarkGroup
    {
        public string SeriesName { get; set; } = "";
        /// <summary>
        /// Set to the same value as SeriesName by OnGetAsync.
        /// </summary>
        public string FallbackSeriesName { get; set; } = "";
        public string? CoverImage { get; set; }
        public string? SeriesUrl { get; set; }
        /// <summary>
        /// The newest Created value among the group's bookmarks, converted to UTC.
        /// </summary>
        public DateTime LatestBookmarkAt { get; set; }
        public List<BookmarkCardItem> Bookmarks { get; set; } = [];
    }

    private readonly Kavita_Discord_web.Services.IBookmarkShareService _shareService = shareService;
    /// <summary>
    /// Built over the injected master database. Every handler calls GetSettings and falls back to a
    /// default UserSetting when it returns null.
    /// </summary>
    private readonly Kavita_Discord_web.Services.SettingsService _settingsService = new Kavita_Discord_web.Services.SettingsService(masterDb);

    public List<SeriesBookmarkGroup> SeriesGroups { get; set; } = [];
    public int TotalBookmarks { get; set; }
    public int TotalSeries { get; set; }
    /// <summary>
    /// Comes from the reconcile result, not from counting the cards.
    /// </summary>
    public int ActiveShareCount { get; set; }
    /// <summary>
    /// Only tells whether the images directory exists. The per-card HasImage flag comes from
    /// GetBookmarkImage.
    /// </summary>
    public bool BookmarkImagesAvailable { get; set; }
    public bool SeriesLinksAvailable { get; set; }
    public bool BookmarkNotesEnabled { get; set; }
    public int ShareLimit { get; set; } = Kavita_Discord_web.Services.BookmarkShareService.DefaultShareLimit;
    // Matches the client `maxlength` on the note textarea.
    public int NoteMaxLength { get; set; } = Kavita_Discord_web.Services.BookmarkShareService.DefaultNoteMaxLength;

    /// <summary>
    /// Fills SeriesGroups and the totals in two independent try blocks, loading the bookmarks first
    /// and then the share state, and reports problems through the notification service instead of
    /// throwing.
    /// </summary>
    public async Task OnGetAsync()
    {
        var userToken = User.FindFirst("KavitaToken")?.Value;
        var kavitaUserId = User.FindFirst("KavitaUserId")?.Value;
        var settings = _settingsService.GetSettings() ?? new Kavita_Discord_web.Services.UserSetting();
        var bookmarkDatabasePath = Kavita_Discord_web.Services.BookmarkImageService.GetBookmarkDatabasePath(settings.KavitaDbPath);
        var bookmarkImagesDirectory = Kavita_Discord_web.Services.BookmarkImageService.GetBookmarkImagesDirectory(bookmarkDatabasePath);
        // These flags are set before the claim check, so the page can read them even when the
        // method returns early.
        BookmarkImagesAvailable = Directory.Exists(bookmarkImagesDirectory);
        SeriesLinksAvailable = !string.IsNullOrWhiteSpace(settings.KavitaUrl);
        BookmarkNotesEnabled = settings.BookmarkNotesEnabled;

        // The early returns here and below also skip ClearCookie at the end of the method.
        if (string.IsNullOrEmpty(userToken) || string.IsNullOrEmpty(kavitaUserId))
        {
            notification.Error("Kavita user information not found. Please log in again.");
            return;
        }

        var kavitaDbPath = settings.KavitaDbPath?.Trim();

        if (string.IsNullOrEmpty(kavitaDbPath))
        {
            notification.Error("Kavita database path is not configured.");
            return;
        }

        // Busy Timeout is in milliseconds, so a locked database is waited on for up to 30 seconds
        // before the command fails.
        const string ConnectionStringFormat = "Data Source={0};Mode=ReadWrite;Pooling=True;Busy Timeout=30000";
        var connectionString = string.Format(ConnectionStringFormat, kavitaDbPath);

        try
        {
            await using var kavitaConnection = new SqliteConnection(connectionString);
            await kavitaConnection.OpenAsync();

            // CAST to REAL sorts chapters numerically, so chapter "2" comes before "10", where a
            // text sort would give "10", "2".
            const string sql = @"
                SELECT
                    b.Id AS BookmarkId,
                    b.ChapterId,
                    s.Name AS SeriesName,
                    s.CoverImage,
                    v.Number AS VolumeNumber,
                    c.Number AS ChapterNumber,
                    c.TitleName,
                    b.Page,
                    b.Created
                FROM AppUserBookmark b
                INNER JOIN Chapter c ON c.Id = b.ChapterId
                INNER JOIN Volume v ON v.Id = c.VolumeId
                INNER JOIN Series s ON s.Id = v.SeriesId
                WHERE b.AppUserId = @UserId
                ORDER BY s.Name, v.Number, CAST(c.Number AS REAL), b.Page";

            // A non-numeric claim falls back to 0, and the query then runs for user id 0.
            var kavitaUserIdInt = int.TryParse(kavitaUserId, out var parsedUserId) ? parsedUserId : 0;

            // The anonymous objects are read through dynamic, so member access is resolved at run
            // time and a misspelled property fails only then.
            var bookmarksRaw = new List<dynamic>();
            await using (var command = new SqliteCommand(sql, kavitaConnection))
            {
                command.Parameters.AddWithValue("@UserId", kavitaUserIdInt);

                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Null columns are replaced here: a missing cover becomes null, missing volume
                    // or chapter numbers become "(none)", and a missing title becomes empty.
                    bookmarksRaw.Add(new
                    {
                        BookmarkId = reader.GetInt32(reader.GetOrdinal("BookmarkId")),
                        ChapterId = reader.GetInt32(reader.GetOrdinal("ChapterId")),
                        SeriesName = reader.GetString(reader.GetOrdinal("SeriesName")),
                        CoverImage = reader.IsDBNull(reader.GetOrdinal("CoverImage")) ? null : reader.GetString(reader.GetOrdinal("CoverImage")),
                        VolumeNumber = reader.IsDBNull(reader.GetOrdinal("VolumeNumber")) ? "(none)" : reader.GetString(reader.GetOrdinal("VolumeNumber")),
                        ChapterNumber = reader.IsDBNull(reader.GetOrdinal("ChapterNumber")) ? "(none)" : reader.GetString(reader.GetOrdinal("ChapterNumber")),
                        ChapterTitle = reader.IsDBNull(reader.GetOrdinal("TitleName")) ? string.Empty : reader.GetString(reader.GetOrdinal("TitleName")),
                        Page = reader.GetInt32(reader.GetOrdinal("Page")),
                        Created = reader.GetDateTime(reader.GetOrdinal("Created"))
                    });
                }
            }

            // GroupBy keeps groups and their elements in first-appearance order, which follows the
            // SQL ORDER BY. groupIndex is therefore the group's position before the final sort by
            // name.
            var groups = bookmarksRaw
                .GroupBy(bookmark => new { bookmark.SeriesName, bookmark.CoverImage })
                .Select((group, groupIndex) =>
                {
                    // For example, the third group with the name "(none)" becomes "Series 3".
                    var fallbackSeriesName = group.Key.SeriesName == "(none)" ? $"Series {groupIndex + 1}" : group.Key.SeriesName;
                    // The subgroups keep the SQL order, and each is sorted again by page before
                    // they are flattened.
                    var subgroups = group.GroupBy(bookmark => new { bookmark.VolumeNumber, bookmark.ChapterNumber });

                    var orderedBookmarks = subgroups.SelectMany(subgroup => subgroup.OrderBy(bookmark => bookmark.Page)).ToList();

                    return new SeriesBookmarkGroup
                    {
                        SeriesName = fallbackSeriesName,
                        FallbackSeriesName = fallbackSeriesName,
                        CoverImage = group.Key.CoverImage,
                        SeriesUrl = Kavita_Discord_web.Services.SeriesLinkFormatter.BuildLink(settings.KavitaUrl, settings.KavitaLocale, fallbackSeriesName),
                        LatestBookmarkAt = group.Max(bookmark => bookmark.Created).ToUniversalTime(),
                        Bookmarks = orderedBookmarks
                            .Select(bookmark =>
                            {
                                // Each bookmark triggers two lookups in the bookmark database, an
                                // image lookup and a note lookup, so 50 bookmarks mean 100 calls.
                                var image = Kavita_Discord_web.Services.BookmarkImageService.GetBookmarkImage(bookmarkDatabasePath, bookmark.BookmarkId);
                                var note = Kavita_Discord_web.Services.BookmarkImageService.GetNote(bookmarkDatabasePath, bookmark.BookmarkId);
                                return new BookmarkCardItem
                                {
                                    BookmarkId = bookmark.BookmarkId,
                                    ChapterId = bookmark.ChapterId,
                                    Page = bookmark.Page,
                                    ChapterNumber = bookmark.ChapterNumber,
                                    ChapterTitle = bookmark.ChapterTitle,
                                    CreatedUtc = bookmark.Created.ToUniversalTime(),
                                    HasImage = image?.HasImage ?? false,
                                    HasNote = !string.IsNullOrWhiteSpace(note),
                                    NoteMarkdown = note,
                                    NoteHtml = string.IsNullOrWhiteSpace(note) ? null : Markdown.ToHtml(note)
                                };
                            })
                            .ToList()
                    };
                })
                .OrderBy(group => group.SeriesName)
                .ToList();

            SeriesGroups = groups;
            // Counts every row read, while TotalSeries counts the groups.
            TotalBookmarks = bookmarksRaw.Count;
            TotalSeries = groups.Count;

            if (groups.Count == 0)
            {
                notification.Info("No bookmarks found.");
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to load bookmarks.");
            notification.Error($"An error occurred while loading your bookmarks: {GetFriendlyMessage(ex)}");
        }

        // Kept in its own try so a sharing failure only adds a warning and keeps the bookmarks
        // already loaded. It also runs after a loading failure, when SeriesGroups is still empty.
        try
        {
            // Reconciliation runs before the active shares are read for the user.
            var reconcileResult = BookmarkShareService.ReconcileShareState(bookmarkDatabasePath);
            ActiveShareCount = reconcileResult.ActiveCount;

            // If the claim is not numeric, the share overlay is skipped and every card keeps
            // HasActiveShare false.
            if (TryGetKavitaUserId(out var userId))
            {
                var activeShares = BookmarkShareService.GetActiveShares(bookmarkDatabasePath, userId);
                ApplyShareState(activeShares);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to apply bookmark share state.");
            notification.Warning($"Bookmark sharing state could not be loaded: {GetFriendlyMessage(ex)}");
        }

        notification.ClearCookie();
    }

    /// <summary>
    /// Streams a bookmark image only when the bookmark exists for the current user in the Kavita
    /// database. Otherwise it returns 404, or redirects to login when the claim is unusable.
    /// </summary>
    public IActionResult OnGetImage(int id)
    {
        var user = User;
        var kavitaUserId = user.FindFirst("KavitaUserId")?.Value;

        if (string.IsNullOrEmpty(kavitaUserId) || !int.TryParse(kavitaUserId, out var userId))
        {
            return RedirectToPage("/Login");
        }

        var settings = _settingsService.GetSettings() ?? new Kavita_Discord_web.Services.UserSetting();
        var databasePath = Kavita_Discord_web.Services.BookmarkImageService.GetBookmarkDatabasePath(settings.KavitaDbPath);
        // Ownership is checked against the Kavita database path, while the image itself is read
        // from the bookmark database path derived from it.
        if (!BookmarkBelongsToUser(settings.KavitaDbPath, id, userId))
        {
            return NotFound();
        }

        var image = Kavita_Discord_web.Services.BookmarkImageService.GetBookmarkImage(databasePath, id);

        // A missing image, an image flagged as absent, or a blank content type all give the same
        // 404 as a bookmark owned by someone else.
        if (image is null || !image.HasImage || string.IsNullOrWhiteSpace(image.ContentType))
        {
            return NotFound();
        }

        return File(image.ImageData!, image.ContentType);
    }

    /// <summary>
    /// Passes the validated claim and the requested bookmark id to the share service and serializes
    /// whatever result it returns.
    /// </summary>
    public async Task<IActionResult> OnPostCreateShareAsync([FromBody] BookmarkShareRequest request)
    {
        var user = User;
        var kavitaUserId = user.FindFirst("KavitaUserId")?.Value;

        if (string.IsNullOrEmpty(kavitaUserId) || !int.TryParse(kavitaUserId, out _))
        {
            return BadRequest(new BookmarkShareActionResult(false, "Your Kavita session is missing required user information. Please log in again."));
        }

        var settings = _settingsService.GetSettings() ?? new Kavita_Discord_web.Services.UserSetting();
        var databasePath = Kavita_Discord_web.Services.BookmarkImageService.GetBookmarkDatabasePath(settings.KavitaDbPath);
        logger.LogDebug("Creating bookmark share for bookmark {BookmarkId}.", request.BookmarkId);
        return new JsonResult(_shareService.CreateShare(databasePath, kavitaUserId, request.BookmarkId));
    }

    /// <summary>
    /// Mirrors OnPostCreateShareAsync, but calls RevokeShare.
    /// </summary>
    public IActionResult OnPostRevokeShare([FromBody] BookmarkShareRequest request)
    {
        var user = User;
        var kavitaUserId = user.FindFirst("KavitaUserId")?.Value;

        if (string.IsNullOrEmpty(kavitaUserId) || !int.TryParse(kavitaUserId, out _))
        {
            return BadRequest(new BookmarkShareActionResult(false, "Your Kavita session is missing required user information. Please log in again."));
        }

        var settings = _settingsService.GetSettings() ?? new Kavita_Discord_web.Services.UserSetting();
        var databasePath = Kavita_Discord_web.Services.BookmarkImageService.GetBookmarkDatabasePath(settings.KavitaDbPath);
        logger.LogDebug("Revoking bookmark share for bookmark {BookmarkId}.", request.BookmarkId);
        return new JsonResult(_shareService.RevokeShare(databasePath, kavitaUserId, request.BookmarkId));
    }

    /// <summary>
    /// Saves a bookmark note and returns the rendered HTML alongside the save result.
    /// </summary>
    public IActionResult OnPostSaveNote([FromBody] BookmarkNoteRequest request)
    {
        var user = User;
        var kavitaUserId = user.FindFirst("KavitaUserId")?.Value;

        if (string.IsNullOrEmpty(kavitaUserId) || !int.TryParse(kavitaUserId, out _))
        {
            return BadRequest(new BookmarkShareActionResult(false, "Your Kavita session is missing required user information. Please log in again."));
        }

        var settings = _settingsService.GetSettings() ?? new Kavita_Discord_web.Services.UserSetting();
        var databasePath = Kavita_Discord_web.Services.BookmarkImageService.GetBookmarkDatabasePath(settings.KavitaDbPath);

        // Rendered immediately so the page can update the card without a reload.
        var markdown = request.Note ?? string.Empty;
        var trimmedNote = markdown.Trim();
        // Trimming only decides whether the note is empty. The untrimmed text is what gets
        // rendered and echoed, so "  hi " renders from "  hi ", while "   " yields empty HTML and
        // hasNote false.
        var html = trimmedNote.Length == 0 ? string.Empty : Markdown.ToHtml(markdown);

        // The raw request value, possibly null, goes to the service rather than the normalized
        // markdown.
        var result = _shareService.SaveNote(databasePath, kavitaUserId, request.BookmarkId, request.Note);
        // hasNote, noteMarkdown and noteHtml are computed locally, so they are returned even when
        // result.Success is false.
        return new JsonResult(new
        {
            success = result.Success,
            message = result.Message,
            hasNote = trimmedNote.Length > 0,
            noteMarkdown = markdown,
            noteHtml = html
        });
    }

    /// <summary>
    /// Marks each loaded card with its active share link. ToDictionary throws on a duplicate
    /// BookmarkId, and OnGetAsync turns that into a warning.
    /// </summary>
    private void ApplyShareState(IEnumerable<BookmarkShareRecord> activeShares)
    {
        var sharesByBookmarkId = activeShares.ToDictionary(share => share.BookmarkId);

        foreach (var group in SeriesGroups)
        {
            foreach (var bookmark in group.Bookmarks)
            {
                var hasActiveShare = sharesByBookmarkId.TryGetValue(bookmark.BookmarkId, out var share);
                bookmark.HasActiveShare = hasActiveShare;
                bookmark.ShareUrl = hasActiveShare ? share!.ShareUrl : null;
            }
        }
    }

    /// <summary>
    /// Returns false for a blank path. Otherwise it counts rows matching both the bookmark id and
    /// the user id, so a bookmark of another user counts as absent.
    /// </summary>
    private static bool BookmarkBelongsToUser(string? kavitaDbPath, int bookmarkId, int userId)
    {
        if (string.IsNullOrWhiteSpace(kavitaDbPath))
        {
            return false;
        }

        using var connection = new SqliteConnection($"Data Source={kavitaDbPath.Trim()};Mode=ReadWrite;Pooling=True;Busy Timeout=30000");
        connection.Open();
        using var command = new SqliteCommand("SELECT COUNT(1) FROM AppUserBookmark WHERE Id = @Id AND AppUserId = @UserId", connection);
        command.Parameters.AddWithValue("@Id", bookmarkId);
        command.Parameters.AddWithValue("@UserId", userId);
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Returns false for a missing or non-numeric claim, leaving userId at 0.
    /// </summary>
    private bool TryGetKavitaUserId(out int userId)
    {
        var kavitaUserId = User.FindFirst("KavitaUserId")?.Value;
        return int.TryParse(kavitaUserId, out userId);
    }

    /// <summary>
    /// Produces the text shown to the user in error and warning notifications.
    /// </summary>
    private static string GetFriendlyMessage(Exception ex)
    {
        return Kavita_Discord_web.Services.ExceptionFriendlyExtensions.ToFriendlyMessage(ex);
    }
}
