/*
 * Shows a public, read-only view of a bookmark from a share token, and serves that bookmark's page
 * image through a second handler. Both handlers resolve the token the same way. An unrevoked share
 * row in the app database points to a bookmark in the Kavita database. That bookmark must still
 * belong to the sharing user, and its library must not block outside sharing. The page handler
 * fills display properties, drops to a neutral unavailable state when resolution fails, and
 * renders a note only when the notes setting allows it.
 */
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace KavitaDiscordWeb.Pages;

public class SharedBookmarkModel : PageModel
{
    private readonly AppDbContext _appContext;
    private readonly BookmarkImageService _bookmarkImageService;
    private readonly KavitaDbContext _kavitaContext;
    private readonly ILogger<SharedBookmarkModel> _logger;
    private readonly BookmarkNoteMarkdownService _noteMarkdownService;

    public SharedBookmarkModel(AppDbContext appContext,
        BookmarkImageService bookmarkImageService,
        KavitaDbContext kavitaContext,
        BookmarkNoteMarkdownService noteMarkdownService,
        ILogger<SharedBookmarkModel> logger)
    {
        _appContext = appContext;
        _bookmarkImageService = bookmarkImageService;
        _kavitaContext = kavitaContext;
        _noteMarkdownService = noteMarkdownService;
        _logger = logger;
    }

    public bool HasBookmarkImage { get; private set; }

    /// <summary>
    /// Starts true, and only ShowUnavailableShare turns it false, so the view can tell a resolved
    /// share from a failed one.
    /// </summary>
    public bool IsShareAvailable { get; private set; } = true;

    public string ShareToken { get; private set; } = string.Empty;

    public string SeriesName { get; private set; } = "Shared bookmark";

    public string? ChapterTitle { get; private set; }

    public string ChapterNumber { get; private set; } = string.Empty;

    public int PageNumber { get; private set; }

    public DateTime SavedAtUtc { get; private set; }

    public string? NoteHtml { get; private set; }

    public async Task<IActionResult> OnGetAsync(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            ShowUnavailableShare();
            return Page();
        }

        var bookmark = await ResolveSharedBookmarkAsync(token);

        if (bookmark is null)
        {
            _logger.LogWarning("Shared bookmark token '{Token}' was not found or is no longer active", token);
            ShowUnavailableShare();
            return Page();
        }

        ShareToken = token;
        // Falls back step by step: with LocalizedName and Name both null and SeriesId 42, the
        // heading becomes "Series 42".
        SeriesName = bookmark.Series.LocalizedName ?? bookmark.Series.Name ?? $"Series {bookmark.SeriesId}";
        // A non-blank title stored on the bookmark wins. Otherwise the chapter title is used, or,
        // when that is null, a label such as "Chapter 3" for Number "3".
        ChapterTitle = !string.IsNullOrWhiteSpace(bookmark.ChapterTitle)
            ? bookmark.ChapterTitle
            : bookmark.Chapter.Title ?? "Chapter " + bookmark.Chapter.Number;
        ChapterNumber = bookmark.Chapter.Number;
        PageNumber = bookmark.Page;
        SavedAtUtc = bookmark.CreatedUtc;
        var imagePath = !string.IsNullOrWhiteSpace(bookmark.FileName)
            ? _bookmarkImageService.TryResolveBookmarkImagePath(bookmark.FileName)
            : null;
        // Uses the same path and file-exists checks as OnGetImageAsync, so the page only offers an
        // image the image handler can find on disk.
        HasBookmarkImage = imagePath is not null && System.IO.File.Exists(imagePath);
        if (await GetBookmarkNotesEnabledAsync())
        {
            // When no note row exists, noteMarkdown is null and is still passed to RenderSafeHtml.
            var noteMarkdown = await _appContext.BookmarkNotes
                .AsNoTracking()
                .Where(note => note.BookmarkId == bookmark.Id)
                .Select(note => note.NoteMarkdown)
                .FirstOrDefaultAsync();

            var renderedHtml = _noteMarkdownService.RenderSafeHtml(noteMarkdown);
            // Empty rendered output is stored as null, so the view has a single "no note" case.
            NoteHtml = string.IsNullOrEmpty(renderedHtml) ? null : renderedHtml;
        }

        return Page();
    }

    private async Task<bool> GetBookmarkNotesEnabledAsync()
    {
        var settingValue = await _appContext.ApplicationSettings
            .AsNoTracking()
            .Where(setting => setting.Key == "bookmark_notes_enabled")
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync();

        // A missing or unparseable setting counts as enabled; only a value that parses as false,
        // such as "false" or "False", hides notes.
        return bool.TryParse(settingValue, out var parsedValue) ? parsedValue : true;
    }

    public async Task<IActionResult> OnGetImageAsync(string token)
    {
        // Returns 404 before any database query when the token is blank or bookmark images are
        // switched off.
        if (string.IsNullOrWhiteSpace(token) || !_bookmarkImageService.BookmarkImagesAvailable) return NotFound();

        var bookmark = await ResolveSharedBookmarkAsync(token);
        if (bookmark is null || string.IsNullOrWhiteSpace(bookmark.FileName)) return NotFound();

        var filePath = _bookmarkImageService.TryResolveBookmarkImagePath(bookmark.FileName);
        if (filePath is null || !System.IO.File.Exists(filePath)) return NotFound();

        // Cache lifetime is given in seconds: 86400, one day.
        return ImageResponseCache.CachedPhysicalFile(
            Response,
            filePath,
            BookmarkImageService.GetContentType(filePath),
            ImageResponseCache.DefaultMaxAgeSeconds);
    }

    private async Task<AppUserBookmark?> ResolveSharedBookmarkAsync(string token)
    {
        // Revoked shares never match, so revoking a share breaks both the page and the image link.
        var share = await _appContext.BookmarkShares
            .AsNoTracking()
            .FirstOrDefaultAsync(share => share.ShareToken == token && share.RevokedUtc == null);
        if (share is null) return null;

        // Requiring AppUserId to equal the share's UserId means a share only resolves to a
        // bookmark owned by the user who created it.
        var bookmark = await _kavitaContext.AppUserBookmarks
            .AsNoTracking()
            .Include(bookmark => bookmark.Series)
            .Include(bookmark => bookmark.Chapter)
            .FirstOrDefaultAsync(bookmark => bookmark.Id == share.BookmarkId && bookmark.AppUserId == share.UserId);
        if (bookmark is null) return null;

        // With no mapping row for the library, FirstOrDefaultAsync yields false, so sharing is
        // allowed by default.
        var blockOutsideSharing = await _appContext.LibraryPathMappings
            .AsNoTracking()
            .Where(mapping => mapping.LibraryId == bookmark.Series.LibraryId)
            .Select(mapping => mapping.BlockOutsideSharing)
            .FirstOrDefaultAsync();

        return blockOutsideSharing ? null : bookmark;
    }

    /// <summary>
    /// Clears every token-derived field, so a failed lookup shows only the generic title and
    /// current time.
    /// </summary>
    private void ShowUnavailableShare()
    {
        IsShareAvailable = false;
        ShareToken = string.Empty;
        SeriesName = "Shared bookmark";
        ChapterTitle = null;
        ChapterNumber = string.Empty;
        PageNumber = 0;
        SavedAtUtc = DateTime.UtcNow;
        HasBookmarkImage = false;
    }
}
