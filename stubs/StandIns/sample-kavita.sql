-- Made-up rows for the Kavita stand-in database (kavita-db --sql). User 1 is the admin, user 2 a reader.
INSERT INTO Library (Id, Name, Type) VALUES (1, 'Manga', 0), (2, 'Comics', 1);
INSERT INTO FolderPath (Id, LibraryId, Path, LastScanned) VALUES
  (1, 1, '/library/manga', '2026-12-01 08:00:00'),
  (2, 2, '/library/comics', '2026-12-01 08:00:00');
INSERT INTO AppUserLibrary (AppUsersId, LibrariesId) VALUES (1, 1), (1, 2), (2, 1), (2, 2);

INSERT INTO Series (Id, Name, NormalizedName, LocalizedName, OriginalName, SortName, CreatedUtc, Created, LastChapterAddedUtc,
  LastFolderScannedUtc, LastModifiedUtc, LastModified, CoverImage, LowestFolderPath, LibraryId, Format, AvgHoursToRead,
  MinHoursToRead, MaxHoursToRead, Pages, WordCount, AniListId, HardcoverId, MalId, MangaBakaId, MetronId) VALUES
  (1, 'Harbor Lights', 'harborlights', 'Harbor Lights', 'Harbor Lights', 'Harbor Lights', '2026-10-01 10:00:00', '2026-10-01 10:00:00', '2026-11-20 10:00:00',
   '2026-11-20 10:00:00', '2026-11-20 10:00:00', '2026-11-20 10:00:00', NULL, '/library/manga/Harbor Lights', 1, 1, 2.5, 2, 3, 120, 0, 0, 0, 0, 0, 0),
  (2, 'Paper Moons', 'papermoons', 'Paper Moons', 'Paper Moons', 'Paper Moons', '2026-10-05 10:00:00', '2026-10-05 10:00:00', '2026-11-25 10:00:00',
   '2026-11-25 10:00:00', '2026-11-25 10:00:00', '2026-11-25 10:00:00', NULL, '/library/manga/Paper Moons', 1, 1, 1.0, 1, 1, 60, 0, 0, 0, 0, 0, 0),
  (3, 'Steel Orchard', 'steelorchard', 'Steel Orchard', 'Steel Orchard', 'Steel Orchard', '2026-10-10 10:00:00', '2026-10-10 10:00:00', '2026-11-28 10:00:00',
   '2026-11-28 10:00:00', '2026-11-28 10:00:00', '2026-11-28 10:00:00', NULL, '/library/comics/Steel Orchard', 2, 1, 0.5, 0, 1, 24, 0, 0, 0, 0, 0, 0);
INSERT INTO SeriesMetadata (Id, SeriesId) VALUES (1, 1), (2, 2), (3, 3);
INSERT INTO Genre (Id, Title, NormalizedTitle) VALUES (1, 'Adventure', 'adventure'), (2, 'Mystery', 'mystery');
INSERT INTO GenreSeriesMetadata (GenresId, SeriesMetadatasId) VALUES (1, 1), (2, 2), (1, 3);

INSERT INTO Volume (Id, SeriesId, Name, Number, MinNumber, Created, LastModified) VALUES
  (1, 1, '1', 1, 1, '2026-10-01 10:00:00', '2026-10-01 10:00:00'),
  (2, 2, '1', 1, 1, '2026-10-05 10:00:00', '2026-10-05 10:00:00'),
  (3, 3, '1', 1, 1, '2026-10-10 10:00:00', '2026-10-10 10:00:00');
INSERT INTO Chapter (Id, VolumeId, Number, Title, Pages, IsSpecial, Created, LastModified) VALUES
  (1, 1, '1', 'Arrival', 40, 0, '2026-10-01 10:00:00', '2026-10-01 10:00:00'),
  (2, 1, '2', 'Fog', 40, 0, '2026-11-01 10:00:00', '2026-11-01 10:00:00'),
  (3, 1, '3', 'Beacon', 40, 0, '2026-11-20 10:00:00', '2026-11-20 10:00:00'),
  (4, 2, '1', 'Folding', 60, 0, '2026-10-05 10:00:00', '2026-10-05 10:00:00'),
  (5, 3, '1', 'Rootstock', 24, 0, '2026-10-10 10:00:00', '2026-10-10 10:00:00');
INSERT INTO MangaFile (Id, ChapterId, FilePath, Bytes) VALUES
  (1, 1, '/library/manga/Harbor Lights/Harbor Lights ch001.cbz', 41000000),
  (2, 2, '/library/manga/Harbor Lights/Harbor Lights ch002.cbz', 39000000),
  (3, 3, '/library/manga/Harbor Lights/Harbor Lights ch003.cbz', 40500000),
  (4, 4, '/library/manga/Paper Moons/Paper Moons ch001.cbz', 52000000),
  (5, 5, '/library/comics/Steel Orchard/Steel Orchard 001.cbz', 30000000);

INSERT INTO AppUserProgresses (AppUserId, SeriesId, VolumeId, ChapterId, PagesRead, Created, LastModified, CreatedUtc, LastModifiedUtc) VALUES
  (2, 1, 1, 1, 40, '2026-11-02 20:00:00', '2026-11-02 20:30:00', '2026-11-02 20:00:00', '2026-11-02 20:30:00'),
  (2, 1, 1, 2, 40, '2026-11-03 20:00:00', '2026-11-03 20:30:00', '2026-11-03 20:00:00', '2026-11-03 20:30:00'),
  (2, 2, 2, 4, 12, '2026-11-26 21:00:00', '2026-11-26 21:10:00', '2026-11-26 21:00:00', '2026-11-26 21:10:00'),
  (1, 3, 3, 5, 24, '2026-11-29 19:00:00', '2026-11-29 19:20:00', '2026-11-29 19:00:00', '2026-11-29 19:20:00');
INSERT INTO AppUserRating (AppUserId, SeriesId, HasBeenRated, Rating, CreatedUtc, LastModifiedUtc) VALUES
  (2, 1, 1, 4.5, '2026-11-03 21:00:00', '2026-11-03 21:00:00');
INSERT INTO AppUserBookmark (AppUserId, SeriesId, VolumeId, ChapterId, Page, FileName, ImageOffset, CreatedUtc, LastModifiedUtc) VALUES
  (2, 1, 1, 2, 7, 'harbor-lights-2-7.png', 0, '2026-11-03 20:10:00', '2026-11-03 20:10:00');

-- Reader pages: a third library only the admin is granted, series with covers and MangaBaka ids, more
-- bookmarks, and the admin sharing their progress on a series.
INSERT INTO Library (Id, Name, Type, PrimaryColor) VALUES (3, 'Archive', 0, '#8a5cf6');
INSERT INTO FolderPath (Id, LibraryId, Path, LastScanned) VALUES (3, 3, '/library/archive', '2026-12-01 08:00:00');
INSERT INTO AppUserLibrary (AppUsersId, LibrariesId) VALUES (1, 3);
INSERT INTO Series (Id, Name, NormalizedName, LocalizedName, OriginalName, SortName, CreatedUtc, Created, LastChapterAddedUtc,
  LastFolderScannedUtc, LastModifiedUtc, LastModified, CoverImage, LowestFolderPath, LibraryId, Format, AvgHoursToRead,
  MinHoursToRead, MaxHoursToRead, Pages, WordCount, AniListId, HardcoverId, MalId, MangaBakaId, MetronId) VALUES
  (4, 'Quiet Lantern', 'quietlantern', 'Quiet Lantern', 'Quiet Lantern', 'Quiet Lantern', '2026-10-12 10:00:00', '2026-10-12 10:00:00', '2026-11-10 10:00:00',
   '2026-11-10 10:00:00', '2026-11-10 10:00:00', '2026-11-10 10:00:00', 'series-4.png', '/library/archive/Quiet Lantern', 3, 1, 1, 1, 1, 30, 0, 0, 0, 0, 110, 0),
  (5, 'Ember Road', 'emberroad', 'Ember Road', 'Ember Road', 'Ember Road', '2026-10-15 10:00:00', '2026-10-15 10:00:00', '2026-12-01 10:00:00',
   '2026-12-01 10:00:00', '2026-12-01 10:00:00', '2026-12-01 10:00:00', 'series-5.png', '/library/manga/Ember Road', 1, 1, 1, 1, 1, 50, 0, 0, 0, 0, 111, 0),
  (6, 'Glass Tide', 'glasstide', 'Glass Tide', 'Glass Tide', 'Glass Tide', '2026-10-20 10:00:00', '2026-10-20 10:00:00', '2026-11-15 10:00:00',
   '2026-11-15 10:00:00', '2026-11-15 10:00:00', '2026-11-15 10:00:00', 'series-6.png', '/library/manga/Glass Tide', 1, 1, 1, 1, 1, 40, 0, 0, 0, 0, 112, 0);
INSERT INTO SeriesMetadata (Id, SeriesId) VALUES (4, 4), (5, 5), (6, 6);
INSERT INTO Genre (Id, Title, NormalizedTitle) VALUES (3, 'Slice of Life', 'sliceoflife');
INSERT INTO GenreSeriesMetadata (GenresId, SeriesMetadatasId) VALUES (3, 4), (1, 5), (3, 5), (3, 6);
INSERT INTO Volume (Id, SeriesId, Name, Number, MinNumber, Created, LastModified) VALUES
  (4, 4, '1', 1, 1, '2026-10-12 10:00:00', '2026-10-12 10:00:00'),
  (5, 5, '1', 1, 1, '2026-10-15 10:00:00', '2026-10-15 10:00:00'),
  (6, 6, '1', 1, 1, '2026-10-20 10:00:00', '2026-10-20 10:00:00');
INSERT INTO Chapter (Id, VolumeId, Number, Title, Pages, IsSpecial, Created, LastModified) VALUES
  (6, 4, '1', 'Wick', 30, 0, '2026-10-12 10:00:00', '2026-10-12 10:00:00'),
  (7, 5, '1', 'Cinders', 25, 0, '2026-10-15 10:00:00', '2026-10-15 10:00:00'),
  (8, 5, '2', 'Milestones', 25, 0, '2026-12-01 10:00:00', '2026-12-01 10:00:00'),
  (9, 6, '1', 'Low Water', 40, 0, '2026-10-20 10:00:00', '2026-10-20 10:00:00');
INSERT INTO MangaFile (Id, ChapterId, FilePath, Bytes) VALUES
  (6, 6, '/library/archive/Quiet Lantern/Quiet Lantern ch001.cbz', 20000000),
  (7, 7, '/library/manga/Ember Road/Ember Road ch001.cbz', 21000000),
  (8, 8, '/library/manga/Ember Road/Ember Road ch002.cbz', 22000000),
  (9, 9, '/library/manga/Glass Tide/Glass Tide ch001.cbz', 30000000);
INSERT INTO AppUserSeriesPreference (AppUserId, SeriesId, ShareReviews) VALUES (1, 1, 1);
INSERT INTO AppUserBookmark (AppUserId, SeriesId, VolumeId, ChapterId, Page, FileName, ChapterTitle, ImageOffset, CreatedUtc, LastModifiedUtc) VALUES
  (2, 6, 6, 9, 12, 'reader/glass-tide-9-12.png', 'Low Water', 0, '2026-11-30 20:20:00', '2026-11-30 20:20:00'),
  (2, 3, 3, 5, 3, 'steel-orchard-5-3.png', NULL, 0, '2026-11-29 21:00:00', '2026-11-29 21:00:00'),
  (1, 4, 4, 6, 5, 'quiet-lantern-6-5.png', NULL, 0, '2026-11-27 18:10:00', '2026-11-27 18:10:00');

-- Kavita keeps each series' folder in FolderPath as well as LowestFolderPath.
UPDATE Series SET FolderPath = LowestFolderPath;
