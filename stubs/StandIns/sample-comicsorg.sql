-- Made-up rows for the comics.org stand-in (comicsorg-db --sql): two publishers, English and French series.
INSERT INTO gcd_publisher (id, name) VALUES (1, 'Ember Press'), (2, 'Lantern Comics');
INSERT INTO stddata_language (id, code) VALUES (1, 'en'), (2, 'fr');
INSERT INTO gcd_series (id, name, year_began, year_ended, is_current, publisher_id, language_id, issue_count, deleted) VALUES
  (9001, 'Steel Orchard', 2011, 2013, 0, 1, 1, 24, 0),
  (9002, 'Steel Orchard', 2012, NULL, 1, 1, 2, 10, 0),
  (9003, 'Steel Orchard Tales', 2014, 2014, 0, 1, 1, 3, 0),
  (9004, 'Night Ferry', 2019, NULL, 1, 2, 1, 8, 0),
  (9005, 'Night Ferry', 2008, 2008, 0, 1, 1, 4, 0),
  (9006, 'Copper Sky', 2015, 2016, 0, 1, 1, 12, 0),
  (9007, 'Paper Lanterns', 1999, 2001, 0, 2, 1, 30, 1);
INSERT INTO gcd_issue (id, series_id, number, key_date, deleted) VALUES
  (90011, 9001, '1', '2011-02-00', 0), (90012, 9001, '24', '2013-01-00', 0),
  (90041, 9004, '1', '2019-09-00', 0);
