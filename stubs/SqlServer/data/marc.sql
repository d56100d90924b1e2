-- The library system's MARC database: records, the index of field 900a and the stored files.
-- In ITEM, ^ stands for the field separator 0x1E and $ for the subfield mark 0x1F.
CREATE TABLE DOC (doc_id INTEGER PRIMARY KEY, ITEM TEXT);
CREATE TABLE idx900a (idx_id INTEGER PRIMARY KEY, term TEXT);
CREATE TABLE idx900ax (idx_id INTEGER, doc_id INTEGER);
CREATE TABLE mobject (name TEXT, typ TEXT, crdate INTEGER, item BLOB);
INSERT INTO DOC VALUES
  (1, '00000nam^001  $aa1^020  $a80-85983-01-2^1001 $aNovak, Jan^24510$aFirst harvest$bnotes on a1^260  $aPraha$bKnihovna$c2001^900  $aa1'),
  (2, '00000nam^001  $ab2^020  $a80-85983-02-0^1001 $aDvorak, Eva^24510$aSecond harvest$bnotes on b2^260  $aBrno$bKnihovna$c2004^900  $ab2');
UPDATE DOC SET ITEM = replace(replace(ITEM, '^', char(30)), '$', char(31));
INSERT INTO idx900a VALUES (1, 'a1'), (2, 'b2');
INSERT INTO idx900ax VALUES (1, 1), (2, 2);
INSERT INTO mobject VALUES ('a1', 'pdf', 40000, randomblob(250)), ('b2', 'pdf', 42000, randomblob(200));
