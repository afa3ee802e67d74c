-- Operations no longer carry a free-text description.
ALTER TABLE patch_operations DROP COLUMN description;
