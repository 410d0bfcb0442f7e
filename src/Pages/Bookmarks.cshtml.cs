/*
 * Serves the signed-in user's bookmark page, reading bookmarks, series and chapters from the
 * Kavita database and keeping shares, notes and settings in the app database. OnGetAsync loads
 * everything once and builds series groups with cards for the view. The JSON handlers create or
 * revoke a share link and save a note, and each reports the new state so the page can update one
 * card without reloading. The share cap and the notes switch come from GetBookmarkShareCapAsync
 * and GetBookmarkNotesEnabledAsync, which the page load and the handlers both call. Every query is
 * filtered by the signed-in user's Id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using KavitaDiscordWeb.Data;
using KavitaDiscordWeb.Models;
using KavitaDiscordWeb.Services;
using Microsoft.AspNetCore.WebUtilities;
using System.Linq;
using System.Security.Cryptography;

namespace KavitaDiscordWeb.Pages
{
	[Authorize]
	public class BookmarksModel : PageModel
	{
		/// <summary>
		/// One series section of the page, built in OnGetAsync from that series' bookmarks after
		/// the safe mode filter has run.
		/// </summary>
		public sealed class SeriesBookmarkGroup
		{
			public int SeriesId { get; set; }
			public int LibraryId { get; set; }
			public string SeriesName { get; set; } = string.Empty;
			/// <summary>
			/// Puts Name ahead of LocalizedName, the reverse of SeriesName, so the view has a
			/// second title to show.
			/// </summary>
			public string FallbackSeriesName { get; set; } = string.Empty;
			public string? CoverImage { get; set; }
			public string? SeriesUrl { get; set; }
			/// <summary>
			/// The newest LastModifiedUtc among the group's bookmarks, used to order the groups
			/// newest first.
			/// </summary>
			public DateTime LatestBookmarkAt { get; set; }
			public IReadOnlyList<BookmarkCardItem> Bookmarks { get; set; } = Array.Empty<BookmarkCardItem>();
		}

		public sealed class BookmarkCardItem
		{
			public int BookmarkId { get; set; }
			public string? ChapterTitle { get; set; }
			public string ChapterNumber { get; set; } = string.Empty;
			public int Page { get; set; }
			public string? FileName { get; set; }
			public bool HasImage { get; set; }
			public int ImageOffset { get; set; }
			public DateTime CreatedUtc { get; set; }
			public DateTime LastModifiedUtc { get; set; }
			/// <summary>
			/// Null when the bookmark has no active share, and HasActiveShare is derived from that.
			/// </summary>
			public string? ShareUrl { get; set; }
			public bool HasActiveShare => !string.IsNullOrWhiteSpace(ShareUrl);
			public string? NoteMarkdown { get; set; }
			public string? NoteHtml { get; set; }
			public bool HasNote => !string.IsNullOrWhiteSpace(NoteMarkdown);
		}

		/// <summary>
		/// JSON body of the create and revoke share handlers.
		/// </summary>
		public sealed class BookmarkShareRequest
		{
			public int BookmarkId { get; set; }
		}

		/// <summary>
		/// JSON body of the save note handler, where a null or blank Note means delete.
		/// </summary>
		public sealed class BookmarkNoteRequest
		{
			public int BookmarkId { get; set; }
			public string? Note { get; set; }
		}

		private readonly AppDbContext _appContext;
		private readonly KavitaDbContext _kavitaContext;
		private readonly BookmarkImageService _bookmarkImageService;
		private readonly KavitaUrlService _kavitaUrlService;
		private readonly BookmarkNoteMarkdownService _noteMarkdownService;
		private readonly UserManager<AppUser> _userManager;
		private readonly SafeModeService _safeModeService;
		private readonly ILogger<BookmarksModel> _logger;

		public bool BookmarkImagesAvailable => _bookmarkImageService.BookmarkImagesAvailable;
		public bool SeriesLinksAvailable { get; private set; }
		public bool BookmarkNotesEnabled { get; private set; }
		/// <summary>
		/// SaveNote checks the trimmed note against this limit, so spaces around the text don't
		/// count.
		/// </summary>
		public int NoteMaxLength => BookmarkNote.MaxLength;
		public IReadOnlyList<SeriesBookmarkGroup> SeriesGroups { get; private set; } = Array.Empty<SeriesBookmarkGroup>();
		public int TotalBookmarks { get; private set; }
		public int TotalSeries { get; private set; }
		public int ActiveShareCount { get; private set; }
		/// <summary>
		/// Holds the default until OnGetAsync replaces it with the resolved cap for the user.
		/// </summary>
		public int ShareLimit { get; private set; } = ApplicationSetting.DefaultBookmarkShareCap;

		public BookmarksModel(
			AppDbContext appContext,
			KavitaDbContext kavitaContext,
			BookmarkImageService bookmarkImageService,
			KavitaUrlService kavitaUrlService,
			BookmarkNoteMarkdownService noteMarkdownService,
			UserManager<AppUser> userManager,
			SafeModeService safeModeService,
			ILogger<BookmarksModel> logger)
		{
			_appContext = appContext;
			_kavitaContext = kavitaContext;
			_bookmarkImageService = bookmarkImageService;
			_kavitaUrlService = kavitaUrlService;
			_noteMarkdownService = noteMarkdownService;
			_userManager = userManager;
			_safeModeService = safeModeService;
			_logger = logger;
		}

		/// <summary>
		/// Returns a bookmark's page image only when the bookmark belongs to the caller. The query
		/// also filters on AppUserId, so asking for another user's id gives NotFound, the same
		/// answer as for an id that doesn't exist.
		/// </summary>
		public async Task<IActionResult> OnGetImageAsync(int id)
		{
			var user = await _userManager.GetUserAsync(User);
			if (user == null)
			{
				return Challenge();
			}

			if (!BookmarkImagesAvailable)
			{
				return NotFound();
			}

			var fileName = await _kavitaContext.AppUserBookmarks
				.AsNoTracking()
				.Where(bookmark => bookmark.Id == id && bookmark.AppUserId == user.Id)
				.Select(bookmark => bookmark.FileName)
				.FirstOrDefaultAsync();

			if (string.IsNullOrWhiteSpace(fileName))
			{
				return NotFound();
			}

			// Null means the service could not map the stored file name to a path, and a path
			// whose file is missing gives NotFound too.
			var path = _bookmarkImageService.TryResolveBookmarkImagePath(fileName);
			if (path == null || !System.IO.File.Exists(path))
			{
				return NotFound();
			}

			// Bookmark images are cached for 24 hours.
			return ImageResponseCache.CachedPhysicalFile(Response, path, BookmarkImageService.GetContentType(path), ImageResponseCache.DefaultMaxAgeSeconds);
		}

		/// <summary>
		/// Checks in this order: the bookmark is the caller's, its library allows sharing, an
		/// active share can be reused, the cap has room. Only after that does it issue a token. Any
		/// exception is logged and turned into a JSON error, so the client always gets a body.
		/// </summary>
		public async Task<IActionResult> OnPostCreateShareAsync([FromBody] BookmarkShareRequest request)
		{
			try
			{
				var user = await _userManager.GetUserAsync(User);
				if (user == null)
				{
					return new JsonResult(new { success = false, error = "User not found" });
				}

				var bookmarkLibraryId = await _kavitaContext.AppUserBookmarks
					.AsNoTracking()
					.Where(bookmark => bookmark.Id == request.BookmarkId && bookmark.AppUserId == user.Id)
					.Select(bookmark => (int?)bookmark.Series.LibraryId)
					.FirstOrDefaultAsync();

				if (!bookmarkLibraryId.HasValue)
				{
					return new JsonResult(new { success = false, error = "Bookmark not found" });
				}

				// FirstOrDefaultAsync on a bool gives false when the library has no mapping row,
				// so unmapped libraries allow sharing.
				var librarySharingBlocked = await _appContext.LibraryPathMappings
					.AsNoTracking()
					.Where(mapping => mapping.LibraryId == bookmarkLibraryId.Value)
					.Select(mapping => mapping.BlockOutsideSharing)
					.FirstOrDefaultAsync();

				if (librarySharingBlocked)
				{
					return new JsonResult(new { success = false, error = "An admin has blocked outside sharing for this library, so its bookmarks can't be shared." });
				}

				// Tracked on purpose (no AsNoTracking), so changing a revoked row further down and
				// calling SaveChangesAsync updates that row.
				var existingShare = await _appContext.BookmarkShares
					.FirstOrDefaultAsync(share => share.BookmarkId == request.BookmarkId && share.UserId == user.Id);

				// Counted before any change, which is why the success response further down
				// reports activeShareCount + 1.
				var activeShareCount = await _appContext.BookmarkShares
					.CountAsync(share => share.UserId == user.Id && share.ShareToken != null && share.RevokedUtc == null);

				var shareCap = await GetBookmarkShareCapAsync(user.Id);

				// An active share is returned as is, before the cap check, so a user already at
				// the cap still gets the link they already have and uses no extra slot.
				if (!string.IsNullOrWhiteSpace(existingShare?.ShareToken) && existingShare.RevokedUtc == null)
				{
					return new JsonResult(new
					{
						success = true,
						bookmarkId = request.BookmarkId,
						hasActiveShare = true,
						shareUrl = BuildBookmarkShareUrl(existingShare.ShareToken),
						shareCount = activeShareCount,
						shareLimit = shareCap,
						message = "Share link is ready."
					});
				}

				// With a cap of 10 and 10 open shares the request is refused; at 9, a new share is
				// made and 10 is reported.
				if (activeShareCount >= shareCap)
				{
					return new JsonResult(new
					{
						success = false,
						bookmarkId = request.BookmarkId,
						shareCount = activeShareCount,
						shareLimit = shareCap,
						message = $"You can have up to {shareCap} bookmark shares open at once. Revoke another share to create a new one."
					});
				}

				var token = await GenerateUniqueShareTokenAsync();
				var now = DateTime.UtcNow;

				// A revoked row is reused with a fresh token and a cleared RevokedUtc, so each
				// user and bookmark keep a single share row.
				if (existingShare == null)
				{
					existingShare = new BookmarkShare
					{
						UserId = user.Id,
						BookmarkId = request.BookmarkId,
						ShareToken = token,
						CreatedUtc = now
					};
					_appContext.BookmarkShares.Add(existingShare);
				}
				else
				{
					existingShare.ShareToken = token;
					existingShare.RevokedUtc = null;
					existingShare.UpdatedUtc = now;
				}

				await _appContext.SaveChangesAsync();

				return new JsonResult(new
				{
					success = true,
					bookmarkId = request.BookmarkId,
					hasActiveShare = true,
					shareUrl = BuildBookmarkShareUrl(token),
					shareCount = activeShareCount + 1,
					shareLimit = shareCap,
					message = "Share link created."
				});
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error creating bookmark share for bookmark {BookmarkId}", request.BookmarkId);
				return new JsonResult(new { success = false, error = "An error occurred while creating the share link." });
			}
		}

		/// <summary>
		/// Revoking when no active share exists still succeeds and returns the current count, so
		/// repeated clicks do no harm.
		/// </summary>
		public async Task<IActionResult> OnPostRevokeShareAsync([FromBody] BookmarkShareRequest request)
		{
			try
			{
				var user = await _userManager.GetUserAsync(User);
				if (user == null)
				{
					return new JsonResult(new { success = false, error = "User not found" });
				}

				var existingShare = await _appContext.BookmarkShares
					.FirstOrDefaultAsync(share => share.BookmarkId == request.BookmarkId && share.UserId == user.Id && share.ShareToken != null && share.RevokedUtc == null);

				if (existingShare != null)
				{
					// Both the token and RevokedUtc change, because the active share queries in
					// this class test ShareToken != null and RevokedUtc == null. Clearing the
					// token also stops the old link from resolving to this row.
					existingShare.ShareToken = null;
					existingShare.RevokedUtc = DateTime.UtcNow;
					// UpdatedUtc takes the same timestamp as the revocation.
					existingShare.UpdatedUtc = existingShare.RevokedUtc;
					await _appContext.SaveChangesAsync();
				}

				var activeShareCount = await _appContext.BookmarkShares
					.CountAsync(share => share.UserId == user.Id && share.ShareToken != null && share.RevokedUtc == null);

				var shareCap = await GetBookmarkShareCapAsync(user.Id);

				return new JsonResult(new
				{
					success = true,
					bookmarkId = request.BookmarkId,
					hasActiveShare = false,
					shareUrl = (string?)null,
					shareCount = activeShareCount,
					shareLimit = shareCap,
					message = "Share link revoked."
				});
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error revoking bookmark share for bookmark {BookmarkId}", request.BookmarkId);
				return new JsonResult(new { success = false, error = "An error occurred while revoking the share link." });
			}
		}

		/// <summary>
		/// Saves, replaces or deletes the caller's note on one of their own bookmarks. It refuses
		/// when notes are turned off, and the returned HTML comes from the note markdown service.
		/// </summary>
		public async Task<IActionResult> OnPostSaveNoteAsync([FromBody] BookmarkNoteRequest request)
		{
			try
			{
				var user = await _userManager.GetUserAsync(User);
				if (user == null)
				{
					return new JsonResult(new { success = false, error = "User not found" });
				}

				if (!await GetBookmarkNotesEnabledAsync())
				{
					return new JsonResult(new { success = false, error = "Bookmark notes are disabled." });
				}

				var bookmarkExists = await _kavitaContext.AppUserBookmarks
					.AsNoTracking()
					.AnyAsync(bookmark => bookmark.Id == request.BookmarkId && bookmark.AppUserId == user.Id);

				if (!bookmarkExists)
				{
					return new JsonResult(new { success = false, error = "Bookmark not found" });
				}

				// Trimming comes first, so a note of only spaces counts as empty and takes the
				// delete path.
				var note = (request.Note ?? string.Empty).Trim();
				if (note.Length > NoteMaxLength)
				{
					return new JsonResult(new
					{
						success = false,
						bookmarkId = request.BookmarkId,
						message = $"Notes are limited to {NoteMaxLength} characters."
					});
				}

				var existingNote = await _appContext.BookmarkNotes
					.FirstOrDefaultAsync(bookmarkNote => bookmarkNote.BookmarkId == request.BookmarkId && bookmarkNote.UserId == user.Id);

				// An empty note deletes any stored note, and with no note stored nothing is
				// written; both cases return hasNote = false.
				if (note.Length == 0)
				{
					if (existingNote != null)
					{
						_appContext.BookmarkNotes.Remove(existingNote);
						await _appContext.SaveChangesAsync();
					}

					return new JsonResult(new
					{
						success = true,
						bookmarkId = request.BookmarkId,
						hasNote = false,
						noteMarkdown = string.Empty,
						noteHtml = string.Empty,
						message = "Note removed."
					});
				}

				// Adds a new row with CreatedUtc, or updates the tracked one with UpdatedUtc; one
				// SaveChangesAsync call covers both.
				var now = DateTime.UtcNow;
				if (existingNote == null)
				{
					_appContext.BookmarkNotes.Add(new BookmarkNote
					{
						UserId = user.Id,
						BookmarkId = request.BookmarkId,
						NoteMarkdown = note,
						CreatedUtc = now
					});
				}
				else
				{
					existingNote.NoteMarkdown = note;
					existingNote.UpdatedUtc = now;
				}

				await _appContext.SaveChangesAsync();

				return new JsonResult(new
				{
					success = true,
					bookmarkId = request.BookmarkId,
					hasNote = true,
					noteMarkdown = note,
					noteHtml = _noteMarkdownService.RenderSafeHtml(note),
					message = "Note saved."
				});
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error saving bookmark note for bookmark {BookmarkId}", request.BookmarkId);
				return new JsonResult(new { success = false, error = "An error occurred while saving the note." });
			}
		}

		/// <summary>
		/// Builds the page state: share cap, notes switch, share and note lookups, and then the
		/// series groups drawn from the filtered bookmarks.
		/// </summary>
		public async Task OnGetAsync()
		{
			var user = await _userManager.GetUserAsync(User);
			// With no user the properties keep their defaults and the page renders empty.
			if (user == null)
			{
				_logger.LogWarning("User not found while loading bookmarks page");
				return;
			}

			ShareLimit = await GetBookmarkShareCapAsync(user.Id);
			BookmarkNotesEnabled = await GetBookmarkNotesEnabledAsync();
			var kavitaBaseUri = await _kavitaUrlService.GetKavitaBaseUriAsync();

			// Series links show only when a Kavita base URI is set; BuildSeriesUrl gets the same
			// value, null or not.
			SeriesLinksAvailable = kavitaBaseUri != null;

			// Keyed by BookmarkId. This assumes at most one active share per bookmark, since a
			// duplicate key makes ToDictionaryAsync throw.
			var activeShares = await _appContext.BookmarkShares
				.AsNoTracking()
				.Where(share => share.UserId == user.Id && share.ShareToken != null && share.RevokedUtc == null)
				.ToDictionaryAsync(share => share.BookmarkId, share => share.ShareToken!);

			ActiveShareCount = activeShares.Count;

			// When notes are off an empty dictionary is used, so every card gets null note fields
			// and HasNote is false.
			var notesByBookmarkId = BookmarkNotesEnabled
				? await _appContext.BookmarkNotes
					.AsNoTracking()
					.Where(note => note.UserId == user.Id)
					.ToDictionaryAsync(note => note.BookmarkId, note => note.NoteMarkdown)
				: new Dictionary<int, string>();

			// Loads all of the user's bookmarks with their series and chapter, newest first.
			// Series and Chapter are read directly during grouping, so both Includes are needed.
			var bookmarks = await _kavitaContext.AppUserBookmarks
				.AsNoTracking()
				.Include(bookmark => bookmark.Series)
				.Include(bookmark => bookmark.Chapter)
				.Where(bookmark => bookmark.AppUserId == user.Id)
				.OrderByDescending(bookmark => bookmark.LastModifiedUtc)
				.ToListAsync();

			// The safe mode filter runs in memory after loading, and the totals and groups are
			// computed from its result, so hidden series count toward neither.
			var safeModeFilter = await _safeModeService.CreateFilterAsync(user.Id, HttpContext.RequestAborted);
			bookmarks = safeModeFilter
				.FilterSeries(bookmarks, bookmark => bookmark.SeriesId, bookmark => (int?)bookmark.Series.LibraryId)
				.ToList();

			TotalBookmarks = bookmarks.Count;
			TotalSeries = bookmarks.Select(bookmark => bookmark.SeriesId).Distinct().Count();
			// The group key holds the display names and the cover as well as the series id, so
			// they come from the key rather than from any one bookmark. Inside a group, cards sort
			// by LastModifiedUtc and then by page, both descending. A card uses its own
			// ChapterTitle unless blank; otherwise the chapter's Title; otherwise "Chapter " plus
			// Number. Groups sort newest first, with ties broken by SeriesName ignoring case.
			SeriesGroups = bookmarks
				.GroupBy(bookmark => new
				{
					bookmark.SeriesId,
					bookmark.Series.LibraryId,
					SeriesName = bookmark.Series.LocalizedName ?? bookmark.Series.Name ?? $"Series {bookmark.SeriesId}",
					FallbackSeriesName = bookmark.Series.Name ?? bookmark.Series.LocalizedName ?? $"Series {bookmark.SeriesId}",
					bookmark.Series.CoverImage
				})
				.Select(group => new SeriesBookmarkGroup
				{
					SeriesId = group.Key.SeriesId,
					LibraryId = group.Key.LibraryId,
					SeriesName = group.Key.SeriesName,
					FallbackSeriesName = group.Key.FallbackSeriesName,
					CoverImage = group.Key.CoverImage,
					SeriesUrl = _kavitaUrlService.BuildSeriesUrl(kavitaBaseUri, group.Key.LibraryId, group.Key.SeriesId),
					LatestBookmarkAt = group.Max(bookmark => bookmark.LastModifiedUtc),
					Bookmarks = group
						.OrderByDescending(bookmark => bookmark.LastModifiedUtc)
						.ThenByDescending(bookmark => bookmark.Page)
						.Select(bookmark => new BookmarkCardItem
						{
							BookmarkId = bookmark.Id,
							ChapterTitle = string.IsNullOrWhiteSpace(bookmark.ChapterTitle)
								? bookmark.Chapter.Title ?? ("Chapter " + bookmark.Chapter.Number)
								: bookmark.ChapterTitle,
							ChapterNumber = bookmark.Chapter.Number,
							Page = bookmark.Page,
							FileName = bookmark.FileName,
							CreatedUtc = bookmark.CreatedUtc,
							LastModifiedUtc = bookmark.LastModifiedUtc,
							HasImage = !string.IsNullOrWhiteSpace(bookmark.FileName),
							ImageOffset = bookmark.ImageOffset,
							ShareUrl = activeShares.TryGetValue(bookmark.Id, out var shareToken) ? BuildBookmarkShareUrl(shareToken) : null,
							NoteMarkdown = notesByBookmarkId.TryGetValue(bookmark.Id, out var noteMarkdown) ? noteMarkdown : null,
							NoteHtml = notesByBookmarkId.TryGetValue(bookmark.Id, out noteMarkdown) ? _noteMarkdownService.RenderSafeHtml(noteMarkdown) : null
						})
						.ToList()
				})
				.OrderByDescending(group => group.LatestBookmarkAt)
				.ThenBy(group => group.SeriesName, StringComparer.OrdinalIgnoreCase)
				.ToList();
		}

		/// <summary>
		/// 24 random bytes encode to a 32 character Base64Url token with no padding. A token
		/// already stored in BookmarkShares is replaced by a new draw, up to 5 attempts. After that
		/// it throws, and the create handler's catch turns that into its JSON error.
		/// </summary>
		private async Task<string> GenerateUniqueShareTokenAsync(CancellationToken cancellationToken = default)
		{
			for (var attempt = 0; attempt < 5; attempt++)
			{
				var bytes = RandomNumberGenerator.GetBytes(24);
				var token = WebEncoders.Base64UrlEncode(bytes);

				var exists = await _appContext.BookmarkShares
					.AsNoTracking()
					.AnyAsync(share => share.ShareToken == token, cancellationToken);

				if (!exists)
				{
					return token;
				}
			}

			throw new InvalidOperationException("Could not generate a unique bookmark share token.");
		}

		/// <summary>
		/// Builds an absolute link from the current request's scheme and host, so the link matches
		/// the address the user reached the site through; a blank token gives null.
		/// </summary>
		private string? BuildBookmarkShareUrl(string? shareToken)
		{
			if (string.IsNullOrWhiteSpace(shareToken))
			{
				return null;
			}

			var scheme = HttpContext.Request.Scheme;
			var host = HttpContext.Request.Host;
			return $"{scheme}://{host}/bookmark-share/{shareToken}";
		}

		/// <summary>
		/// The per-user override wins when it is positive. Otherwise the "bookmark_share_cap"
		/// setting is used if it parses to a positive int, and failing that the default. An
		/// override of 0 with a setting of "abc" gives the default.
		/// </summary>
		private async Task<int> GetBookmarkShareCapAsync(int userId)
		{
			var userOverride = await _appContext.UserBookmarkShareSettings
				.AsNoTracking()
				.Where(setting => setting.UserId == userId)
				.Select(setting => (int?)setting.ShareCapOverride)
				.FirstOrDefaultAsync();

			if (userOverride.HasValue && userOverride.Value > 0)
			{
				return userOverride.Value;
			}

			var value = await _appContext.ApplicationSettings
				.AsNoTracking()
				.Where(setting => setting.Key == "bookmark_share_cap")
				.Select(setting => setting.Value)
				.FirstOrDefaultAsync();

			return int.TryParse(value, out var parsedValue) && parsedValue > 0 ? parsedValue : ApplicationSetting.DefaultBookmarkShareCap;
		}

		/// <summary>
		/// A missing or unparsable "bookmark_notes_enabled" setting leaves notes on; only a value
		/// that parses to false, such as "False", turns them off.
		/// </summary>
		private async Task<bool> GetBookmarkNotesEnabledAsync()
		{
			var value = await _appContext.ApplicationSettings
				.AsNoTracking()
				.Where(setting => setting.Key == "bookmark_notes_enabled")
				.Select(setting => setting.Value)
				.FirstOrDefaultAsync();

			return bool.TryParse(value, out var parsedValue) ? parsedValue : true;
		}
	}
}
