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

-- Kavita keeps each series' folder in FolderPath as well as LowestFolderPath.
UPDATE Series SET FolderPath = LowestFolderPath;
