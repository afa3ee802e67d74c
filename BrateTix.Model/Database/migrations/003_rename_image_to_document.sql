-- A rule's attachment may be an image or a PDF, so it is a document now.
ALTER TABLE patch_rules RENAME COLUMN image TO document;
ALTER TABLE patch_rules RENAME COLUMN image_mime TO document_mime;
