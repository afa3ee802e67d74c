-- Accounts with a licence window and a daily download quota, and the downloads they made.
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
