-- Soft delete: rules are hidden instead of removed.
ALTER TABLE patch_rules ADD COLUMN is_deleted INTEGER NOT NULL DEFAULT 0;
