-- The database that the harvester fills.
CREATE TABLE Document (protocol_id INTEGER, url TEXT, xml TEXT, blob BLOB);
