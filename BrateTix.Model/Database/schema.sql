-- Current shape of the patch database. Every statement is idempotent, and the script also runs
-- against an older database before the migrations, so it names no column a migration adds.

CREATE TABLE IF NOT EXISTS patch_rules (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    brand         TEXT    NOT NULL,
    feature       TEXT    NOT NULL,
    variant       TEXT    NOT NULL,
    document      BLOB,
    document_mime TEXT,
    is_deleted    INTEGER NOT NULL DEFAULT 0,
    version       INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX IF NOT EXISTS ix_patch_rules_leaf ON patch_rules (brand, feature, variant);

CREATE TABLE IF NOT EXISTS patch_operations (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    rule_id       INTEGER NOT NULL REFERENCES patch_rules (id),
    seq           INTEGER NOT NULL,
    type          TEXT    NOT NULL,
    offset        INTEGER,
    length        INTEGER,
    data_hex      TEXT,
    old_hex       TEXT,
    new_hex       TEXT,
    replace_all   INTEGER,
    range_start   INTEGER,
    range_end     INTEGER,
    min_size      INTEGER,
    max_size      INTEGER,
    source_start  INTEGER,
    source_end    INTEGER,
    target_offset INTEGER,
    phrase        TEXT,
    should_exist  INTEGER
);

CREATE INDEX IF NOT EXISTS ix_patch_operations_rule ON patch_operations (rule_id, seq);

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

CREATE TABLE IF NOT EXISTS application_users (
    id                   INTEGER PRIMARY KEY AUTOINCREMENT,
    email                TEXT    NOT NULL UNIQUE,
    password_hash        TEXT    NOT NULL,
    license_valid_from   TEXT    NOT NULL,
    license_valid_to     TEXT    NOT NULL,
    is_admin             INTEGER NOT NULL DEFAULT 0,
    daily_download_limit INTEGER NOT NULL DEFAULT 3
);

CREATE TABLE IF NOT EXISTS file_downloads (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id   INTEGER NOT NULL REFERENCES application_users (id),
    file_path TEXT    NOT NULL,
    moment    TEXT    NOT NULL
);
