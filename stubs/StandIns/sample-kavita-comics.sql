-- More made-up comic series for the Kavita stand-in (kavita-db --sql sample-kavita.sql --sql sample-kavita-comics.sql),
-- for the ComicVine dump and comics.org matches: "Copper Sky" sits under a publisher folder and its
-- chapter links a ComicVine issue; "Night Ferry (2019)" carries its year in the name.
INSERT INTO Series (Id, Name, NormalizedName, LocalizedName, OriginalName, SortName, CreatedUtc, Created, LastChapterAddedUtc,
  LastFolderScannedUtc, LastModifiedUtc, LastModified, CoverImage, LowestFolderPath, LibraryId, Format, AvgHoursToRead,
  MinHoursToRead, MaxHoursToRead, Pages, WordCount, AniListId, HardcoverId, MalId, MangaBakaId, MetronId) VALUES
  (101, 'Copper Sky', 'coppersky', 'Copper Sky', 'Copper Sky', 'Copper Sky', '2026-10-12 10:00:00', '2026-10-12 10:00:00', '2026-10-12 10:00:00',
   '2026-10-12 10:00:00', '2026-10-12 10:00:00', '2026-10-12 10:00:00', NULL, '/library/comics/Ember Press/Copper Sky', 2, 1, 0.5, 0, 1, 22, 0, 0, 0, 0, 0, 0),
  (102, 'Night Ferry (2019)', 'nightferry2019', 'Night Ferry (2019)', 'Night Ferry (2019)', 'Night Ferry (2019)', '2026-10-14 10:00:00', '2026-10-14 10:00:00', '2026-10-14 10:00:00',
   '2026-10-14 10:00:00', '2026-10-14 10:00:00', '2026-10-14 10:00:00', NULL, '/library/comics/Night Ferry (2019)', 2, 1, 0.5, 0, 1, 20, 0, 0, 0, 0, 0, 0);
INSERT INTO SeriesMetadata (Id, SeriesId) VALUES (101, 101), (102, 102);
INSERT INTO Volume (Id, SeriesId, Name, Number, MinNumber, Created, LastModified) VALUES
  (101, 101, '1', 1, 1, '2026-10-12 10:00:00', '2026-10-12 10:00:00'),
  (102, 102, '1', 1, 1, '2026-10-14 10:00:00', '2026-10-14 10:00:00');
INSERT INTO Chapter (Id, VolumeId, Number, Title, Pages, IsSpecial, Created, LastModified, WebLinks) VALUES
  (101, 101, '1', 'First Light', 22, 0, '2026-10-12 10:00:00', '2026-10-12 10:00:00', 'https://comicvine.gamespot.com/copper-sky-1/4000-700101/'),
  (102, 102, '1', 'Last Crossing', 20, 0, '2026-10-14 10:00:00', '2026-10-14 10:00:00', NULL);
INSERT INTO MangaFile (Id, ChapterId, FilePath, Bytes) VALUES
  (101, 101, '/library/comics/Ember Press/Copper Sky/Copper Sky 001.cbz', 28000000),
  (102, 102, '/library/comics/Night Ferry (2019)/Night Ferry 001.cbz', 26000000);
INSERT INTO AppUserProgresses (AppUserId, SeriesId, VolumeId, ChapterId, PagesRead, Created, LastModified, CreatedUtc, LastModifiedUtc) VALUES
  (2, 102, 102, 102, 20, '2026-11-30 21:00:00', '2026-11-30 21:15:00', '2026-11-30 21:00:00', '2026-11-30 21:15:00');

-- Kavita keeps each series' folder in FolderPath as well as LowestFolderPath.
UPDATE Series SET FolderPath = LowestFolderPath WHERE FolderPath IS NULL;
