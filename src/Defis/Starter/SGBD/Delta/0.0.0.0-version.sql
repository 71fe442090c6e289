-- Table of the scripts already run, first of the delta scripts.
CREATE TABLE IF NOT EXISTS version (numversion text, filename text, state boolean, message varchar(255));
--@
