-- More made-up comic series for the Kavita stand-in (kavita-db --sql sample-kavita.sql --sql sample-kavita-comics.sql),
-- for the ComicVine dump and comics.org matches: "Glass Tide" sits under a publisher folder and its
-- chapter links a ComicVine issue; "Night Ferry (2019)" carries its year in the name.
INSERT INTO Series (Id, Name, NormalizedName, LocalizedName, OriginalName, SortName, CreatedUtc, Created, LastChapterAddedUtc,
  LastFolderScannedUtc, LastModifiedUtc, LastModified, CoverImage, LowestFolderPath, LibraryId, Format, AvgHoursToRead,
  MinHoursToRead, MaxHoursToRead, Pages, WordCount, AniListId, HardcoverId, MalId, MangaBakaId, MetronId) VALUES
  (4, 'Glass Tide', 'glasstide', 'Glass Tide', 'Glass Tide', 'Glass Tide', '2026-10-12 10:00:00', '2026-10-12 10:00:00', '2026-10-12 10:00:00',
   '2026-10-12 10:00:00', '2026-10-12 10:00:00', '2026-10-12 10:00:00', NULL, '/library/comics/Ember Press/Glass Tide', 2, 1, 0.5, 0, 1, 22, 0, 0, 0, 0, 0, 0),
  (5, 'Night Ferry (2019)', 'nightferry2019', 'Night Ferry (2019)', 'Night Ferry (2019)', 'Night Ferry (2019)', '2026-10-14 10:00:00', '2026-10-14 10:00:00', '2026-10-14 10:00:00',
   '2026-10-14 10:00:00', '2026-10-14 10:00:00', '2026-10-14 10:00:00', NULL, '/library/comics/Night Ferry (2019)', 2, 1, 0.5, 0, 1, 20, 0, 0, 0, 0, 0, 0);
INSERT INTO SeriesMetadata (Id, SeriesId) VALUES (4, 4), (5, 5);
INSERT INTO Volume (Id, SeriesId, Name, Number, MinNumber, Created, LastModified) VALUES
  (4, 4, '1', 1, 1, '2026-10-12 10:00:00', '2026-10-12 10:00:00'),
  (5, 5, '1', 1, 1, '2026-10-14 10:00:00', '2026-10-14 10:00:00');
INSERT INTO Chapter (Id, VolumeId, Number, Title, Pages, IsSpecial, Created, LastModified, WebLinks) VALUES
  (6, 4, '1', 'Low Water', 22, 0, '2026-10-12 10:00:00', '2026-10-12 10:00:00', 'https://comicvine.gamespot.com/glass-tide-1/4000-700101/'),
  (7, 5, '1', 'Last Crossing', 20, 0, '2026-10-14 10:00:00', '2026-10-14 10:00:00', NULL);
INSERT INTO MangaFile (Id, ChapterId, FilePath, Bytes) VALUES
  (6, 6, '/library/comics/Ember Press/Glass Tide/Glass Tide 001.cbz', 28000000),
  (7, 7, '/library/comics/Night Ferry (2019)/Night Ferry 001.cbz', 26000000);
