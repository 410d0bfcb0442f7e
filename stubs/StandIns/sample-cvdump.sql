-- Made-up rows for the ComicVine dump stand-in (cvdump-db --sql). Volume 7001 owns issue 700101, which the
-- Kavita sample's "Copper Sky" chapter links to; "Night Ferry (2019)" matches volume 7002 by title and year.
INSERT INTO volumes (id, name, start_year, publisher, count_of_issues, description, image_url) VALUES
  (7001, 'Copper Sky', 2015, 'Ember Press', 12, 'A lighthouse keeper and a drowned city.', NULL),
  (7004, 'Copper Sky', 2021, 'Lantern Comics', 6, 'The relaunch.', NULL),
  (7002, 'Night Ferry', 2019, 'Lantern Comics', 8, 'Crossings after midnight.', NULL),
  (7005, 'Night Ferry', 2008, 'Ember Press', 4, NULL, NULL),
  (7003, 'Steel Orchard', 2011, 'Ember Press', 24, NULL, NULL),
  (7006, 'Steel Orchard Tales', 2014, 'Ember Press', 3, NULL, NULL);
INSERT INTO issues (id, volume_id, issue_number, cover_date) VALUES
  (700101, 7001, '1', '2015-03-01'), (700102, 7001, '2', '2015-04-01'),
  (700401, 7004, '1', '2021-06-01'),
  (700201, 7002, '1', '2019-09-01'),
  (700301, 7003, '1', '2011-01-01');
