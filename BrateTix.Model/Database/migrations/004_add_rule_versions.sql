-- Version history: the rule's current version number, one snapshot row per version, and the
-- snapshots' documents stored once per content hash.
ALTER TABLE patch_rules ADD COLUMN version INTEGER NOT NULL DEFAULT 0;

CREATE TABLE IF NOT EXISTS patch_rule_versions (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    rule_id         INTEGER NOT NULL REFERENCES patch_rules (id),
    version         INTEGER NOT NULL,
    created_at_utc  TEXT    NOT NULL,
    author          TEXT,
    comment         TEXT    NOT NULL,
    brand           TEXT    NOT NULL,
    feature         TEXT    NOT NULL,
    variant         TEXT    NOT NULL,
    operations_json TEXT    NOT NULL,
    document_sha256 TEXT,
    document_mime   TEXT,
    UNIQUE (rule_id, version)
);

CREATE TABLE IF NOT EXISTS patch_rule_documents (
    sha256 TEXT PRIMARY KEY,
    bytes  BLOB NOT NULL,
    mime   TEXT
);
