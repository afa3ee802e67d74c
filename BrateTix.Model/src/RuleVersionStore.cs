/*
 * Keeps a numbered history of each patch rule in SQLite. Saving reads the live rule row and its
 * ordered operations into a snapshot, diffs it against the newest stored version and, unless the
 * differ reports no change, inserts the next version and copies its number back onto the rule row.
 * Document bytes are kept once per SHA-256 hash in a shared table, and versions refer to them by
 * that hash. Restoring writes a version's fields, document and operations back into the live rule
 * inside one transaction, then saves again with a restore entry so the restore itself becomes a
 * new version.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace BrateTix.Model;

/// <summary>
/// Persists and retrieves per-rule version history.
/// Every PatchRule gets at least version 1 (initial snapshot) the first time
/// it's saved via <see cref="SaveSnapshotIfChanged"/>. Subsequent saves create
/// a new version with a diff against the previous version.
/// </summary>
public sealed class RuleVersionStore
{
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Turns the list of change entries into the comment text stored with each version; the
    /// one-argument constructor supplies RuleVersionDiffer.FormatComment with a null second
    /// argument.
    /// </summary>
    private readonly Func<IEnumerable<RuleChangeEntry>, string> _commentFormatter;

    public RuleVersionStore(SqliteConnection connection)
        : this(connection, (entries) => RuleVersionDiffer.FormatComment(entries, null)) { }

    /// <summary>
    /// Both dependencies are stored as given; the connection must already be open, since every
    /// method runs commands on it directly.
    /// </summary>
    public RuleVersionStore(SqliteConnection connection, Func<IEnumerable<RuleChangeEntry>, string> commentFormatter)
    {
        _connection = connection;
        _commentFormatter = commentFormatter;
    }

    // ─── Save (auto-version) ───

    /// <summary>
    /// Captures the rule's current state and, if it differs from the latest
    /// version, inserts a new version row. Shared documents are deduplicated
    /// in patch_rule_documents. Returns the new version or null if unchanged.
    /// extraChanges lets the caller inject additional entries (e.g.
    /// RuleVersion_RestoredFromVersion) when the call is part of a restore operation.
    /// </summary>
    public PatchRuleVersion? SaveSnapshotIfChanged(long ruleId, string? author, IReadOnlyList<RuleChangeEntry>? extraChanges = null)
    {
        // CaptureCurrent also writes the rule's document into the shared table, so that happens
        // even when no version is written below.
        var current = CaptureCurrent(ruleId);
        if (current.HasValue == false)
        {
            return null;
        }

        var (snapshot, operationsJson) = current.Value;
        // The old side of the diff is the newest stored version, not an earlier read of the rule
        // row, so every edit made since that version is seen together.
        var latest = GetLatestVersion(ruleId);

        // With no earlier version the differ receives null as the old side; stored versions carry
        // no document size, so ToSnapshot leaves it null.
        var changes = RuleVersionDiffer.Diff(latest is null ? null : ToSnapshot(latest), snapshot).ToList();
        if (extraChanges is { Count: > 0 })
        {
            // The extra entries go in front, so a restore entry leads the generated comment ahead
            // of the field diffs. An extra entry takes the place of a diff entry with its key, so a
            // rename the differ also finds is named once.
            changes.RemoveAll(change => extraChanges.Any(extra => extra.Key == change.Key));
            changes.InsertRange(0, extraChanges);
        }

        // Don't version if literally nothing changed (but always when there
        // are extra changes — restore counts as a change even if fields match)
        if (latest is not null && (extraChanges is null || extraChanges.Count == 0))
        {
            // Only a diff made of exactly the single no-change entry skips the save; a rule's
            // first save never reaches this check, so it always yields a version.
            if (IsNoChanges(changes))
            {
                return null;
            }
        }

        // Numbers continue from the newest stored row: newest 3 gives 4, no rows gives 1.
        var nextVersion = (latest?.Version ?? 0) + 1;
        var comment = _commentFormatter(changes);

        // UpdateRuleVersionPointer then copies the new number onto the rule row, so
        // patch_rules.version matches the newest history entry.
        var id = InsertVersion(ruleId, nextVersion, author, comment, current.Value);
        UpdateRuleVersionPointer(ruleId, nextVersion);

        // The returned object is built from memory: its CreatedAtUtc comes from a second
        // DateTime.UtcNow call, so it can differ slightly from the timestamp InsertVersion stored.
        return new PatchRuleVersion
        {
            Id = id,
            RuleId = ruleId,
            Version = nextVersion,
            CreatedAtUtc = DateTime.UtcNow,
            Author = author,
            Comment = comment,
            Brand = snapshot.Brand,
            Feature = snapshot.Feature,
            Variant = snapshot.Variant,
            OperationsJson = operationsJson,
            DocumentSha256 = snapshot.DocumentSha256,
            DocumentMime = snapshot.DocumentMime
        };
    }

    // ─── Restore ───

    /// <summary>
    /// Copies the configuration (metadata, operations, document) of the chosen
    /// version back into the live rule, writing a new version snapshot with
    /// extra changes recording the restore.
    /// </summary>
    public PatchRuleVersion RestoreVersion(long ruleId, int version, string? author)
    {
        // An unknown version number throws before anything is changed.
        var target = GetVersion(ruleId, version)
                     ?? throw new KeyNotFoundException($"Rule {ruleId} has no version {version}.");

        // Get document bytes
        byte[]? documentBytes = null;
        var shaHex = target.DocumentSha256;
        // A version without a document hash restores the rule with no document. With a hash, the
        // bytes come from the shared document table; if no row matches, ExecuteScalar yields no
        // byte array and the rule's document is set to NULL as well.
        if (shaHex is not null)
        {
            using var docCmd = _connection.CreateCommand();
            docCmd.CommandText = "SELECT bytes FROM patch_rule_documents WHERE sha256 = @sha";
            docCmd.Parameters.AddWithValue("@sha", shaHex);
            documentBytes = docCmd.ExecuteScalar() as byte[];
        }

        // The rule row update, the operations delete and the re-insert are committed together; if
        // any of them throws, the transaction is disposed without commit and the rule stays as it
        // was.
        using var transaction = _connection.BeginTransaction();

        // 1) Update the rule row itself
        using (var update = _connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText = """
                UPDATE patch_rules
                   SET brand = @brand, feature = @feature, variant = @variant,
                       document = @doc, document_mime = @mime
                 WHERE id = @id
                """;
            update.Parameters.AddWithValue("@brand", target.Brand);
            update.Parameters.AddWithValue("@feature", target.Feature);
            update.Parameters.AddWithValue("@variant", target.Variant);
            update.Parameters.AddWithValue("@doc", documentBytes is null ? DBNull.Value : documentBytes);
            update.Parameters.AddWithValue("@mime", (object?)target.DocumentMime ?? DBNull.Value);
            update.Parameters.AddWithValue("@id", ruleId);
            update.ExecuteNonQuery();
        }

        // 2) Clear existing operations
        using (var del = _connection.CreateCommand())
        {
            del.Transaction = transaction;
            del.CommandText = "DELETE FROM patch_operations WHERE rule_id = @id";
            del.Parameters.AddWithValue("@id", ruleId);
            del.ExecuteNonQuery();
        }

        // 2b) Re-insert operations from the target version's JSON
        var restoredOps = PatchOperationJson.Deserialize(target.OperationsJson);
        // The loop index is passed as each operation's position, so operations go back in the
        // stored order.
        for (var i = 0; i < restoredOps.Count; i++)
        {
            PatchRepository.InsertOperationRaw(_connection, transaction, ruleId, i, restoredOps[i]);
        }

        // The new snapshot is taken only after the commit, so it reads the restored state back
        // from the rule tables.
        transaction.Commit();

        // 3) Create a new version snapshot with restore entries
        var restoreChanges = new[]
        {
            new RuleChangeEntry("RuleVersion_RestoredFromVersion", version),
        };

        // Because extra changes are passed, the no-change check is skipped and a version is
        // written even when the restored state equals the newest one; null comes back only if the
        // rule row is missing, and then the newest stored version is returned instead.
        return SaveSnapshotIfChanged(ruleId, author, restoreChanges)
               ?? GetLatestVersion(ruleId)!;
    }

    // ─── Read ───

    /// <summary>Returns the latest version for a rule, or null if none exists.</summary>
    public PatchRuleVersion? GetLatestVersion(long ruleId)
    {
        using var command = _connection.CreateCommand();
        // ReadVersion reads columns by position, so the column order of this SELECT must match it.
        command.CommandText = """
            SELECT id, rule_id, version, created_at_utc, author, comment,
                   brand, feature, variant, operations_json, document_sha256, document_mime
            FROM patch_rule_versions
            WHERE rule_id = @id
            ORDER BY version DESC
            LIMIT 1
            """;
        command.Parameters.AddWithValue("@id", ruleId);
        using var reader = command.ExecuteReader();
        // No row means the rule has never been versioned, which SaveSnapshotIfChanged treats as
        // the first save.
        return reader.Read() ? ReadVersion(reader) : null;
    }

    /// <summary>Returns a specific version or null.</summary>
    public PatchRuleVersion? GetVersion(long ruleId, int version)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT id, rule_id, version, created_at_utc, author, comment,
                   brand, feature, variant, operations_json, document_sha256, document_mime
            FROM patch_rule_versions
            WHERE rule_id = @id AND version = @v
            LIMIT 1
            """;
        command.Parameters.AddWithValue("@id", ruleId);
        command.Parameters.AddWithValue("@v", version);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadVersion(reader) : null;
    }

    /// <summary>All versions for a rule, newest first.</summary>
    public List<PatchRuleVersion> GetVersions(long ruleId)
    {
        using var command = _connection.CreateCommand();
        // Descending order puts the newest version at index 0.
        command.CommandText = """
            SELECT id, rule_id, version, created_at_utc, author, comment,
                   brand, feature, variant, operations_json, document_sha256, document_mime
            FROM patch_rule_versions
            WHERE rule_id = @id
            ORDER BY version DESC
            """;
        command.Parameters.AddWithValue("@id", ruleId);
        var list = new List<PatchRuleVersion>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(ReadVersion(reader));
        }
        return list;
    }

    /// <summary>
    /// Backfills version 1 for every existing rule that doesn't have it yet.
    /// Safe to call repeatedly — only rules without versions are processed.
    /// </summary>
    public void BackfillInitialVersions()
    {
        // Collect rule ids without versions first, so we don't hold a reader
        // open while we call SaveSnapshotIfChanged (which inserts).
        var ruleIds = new List<long>();
        using (var cmd = _connection.CreateCommand())
        {
            cmd.CommandText = """
                SELECT r.id FROM patch_rules r
                WHERE NOT EXISTS (SELECT 1 FROM patch_rule_versions v WHERE v.rule_id = r.id)
                """;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                ruleIds.Add(reader.GetInt64(0));
            }
        }

        // Each of these rules has no stored version, so every call takes the first-save path and
        // writes version 1 with a null author, unless the rule row has been removed in the
        // meantime.
        foreach (var ruleId in ruleIds)
        {
            SaveSnapshotIfChanged(ruleId, author: null, extraChanges: null);
        }
    }

    // ─── Internal helpers ───

    /// <summary>
    /// Reads the rule's metadata + serialized operations JSON + document bytes from the live DB.
    /// Returns null if the rule doesn't exist.
    /// </summary>
    private (RuleSnapshot snapshot, string operationsJson)? CaptureCurrent(long ruleId)
    {
        // The first three columns are read as non-null strings; the document and its MIME type may
        // be NULL.
        string brand, feature, variant;
        byte[]? docBytes;
        string? docMime;
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = """
                SELECT brand, feature, variant, document, document_mime
                FROM patch_rules
                WHERE id = @id
                LIMIT 1
                """;
            command.Parameters.AddWithValue("@id", ruleId);
            using var reader = command.ExecuteReader();
            if (reader.Read() == false)
            {
                return null;
            }

            brand = reader.GetString(0);
            feature = reader.GetString(1);
            variant = reader.GetString(2);
            docBytes = reader.IsDBNull(3) ? null : (byte[])reader.GetValue(3);
            docMime = reader.IsDBNull(4) ? null : reader.GetString(4);
        }

        var ops = LoadOperationsRaw(ruleId);

        // The per-operation strings are rejoined as a JSON array, so two operations A and B become
        // [A,B]; this text is stored in operations_json and later split again by SplitJsonArray.
        var operationsJson = "[" + string.Join(",", ops) + "]";
        string? sha = null;
        long? docSize = null;

        // Only a present document gets a hash, a size and a row in the shared document table; an
        // empty byte array still counts as present.
        if (docBytes is not null)
        {
            sha = ComputeSha256Hex(docBytes);
            docSize = docBytes.Length;
            EnsureDocumentStored(sha, docBytes, docMime);
        }

        // Document size is known only here, from the live bytes; snapshots rebuilt from stored
        // versions carry null for it.
        var snapshot = new RuleSnapshot(brand, feature, variant, ops, sha, docMime, docSize);
        return (snapshot, operationsJson);
    }

    /// <summary>
    /// Reads the rule's operations in seq order and turns each one into its own JSON string.
    /// </summary>
    private List<string> LoadOperationsRaw(long ruleId)
    {
        using var command = _connection.CreateCommand();
        // Column positions here are the indexes MaterializeOperation reads, so adding or
        // reordering columns means updating both.
        command.CommandText = """
            SELECT type, offset, length, data_hex, old_hex, new_hex,
                   replace_all, range_start, range_end,
                   min_size, max_size,
                   source_start, source_end, target_offset,
                   phrase, should_exist
            FROM patch_operations
            WHERE rule_id = @id
            ORDER BY seq
            """;
        command.Parameters.AddWithValue("@id", ruleId);

        var rows = new List<PatchOperation>();
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                rows.Add(MaterializeOperation(reader));
            }
        }

        var result = new List<string>(rows.Count);
        foreach (var op in rows)
        {
            // Each operation is serialized as a one-element array and the surrounding brackets are
            // trimmed, giving the single-entry text that CaptureCurrent joins and the differ
            // compares entry by entry.
            result.Add(PatchOperationJson.Serialize(new PatchOperation[] { op }).TrimStart('[').TrimEnd(']'));
        }

        return result;
    }

    /// <summary>
    /// Chooses the operation class from the type column and reads only the columns that type uses:
    /// fill_range takes source_start and source_end (columns 11 and 12) as its range, a NULL
    /// replace_all counts as false, a NULL should_exist counts as true, and optional size or range
    /// bounds stay null. An unrecognised type throws PatchException, which aborts the whole save.
    /// </summary>
    private static PatchOperation MaterializeOperation(SqliteDataReader reader)
    {
        var type = reader.GetString(0);
        return type switch
        {
            "fill" => new FillOperation(reader.GetInt64(1), reader.GetInt32(2), Convert.FromHexString(reader.GetString(3))),
            "fill_range" => new FillRangeOperation(reader.GetInt64(11), reader.GetInt64(12), Convert.FromHexString(reader.GetString(3))),
            "write" => new WriteOperation(reader.GetInt64(1), Convert.FromHexString(reader.GetString(3))),
            "assert_bytes" => new AssertBytesOperation(reader.GetInt64(1), Convert.FromHexString(reader.GetString(3))),
            "assert_file_size" => new AssertFileSizeOperation(
                reader.IsDBNull(9) ? null : reader.GetInt64(9),
                reader.IsDBNull(10) ? null : reader.GetInt64(10)),
            "replace_by_value" => new ReplaceByValueOperation(
                Convert.FromHexString(reader.GetString(4)),
                Convert.FromHexString(reader.GetString(5)),
                !reader.IsDBNull(6) && reader.GetBoolean(6),
                reader.IsDBNull(7) ? null : reader.GetInt64(7),
                reader.IsDBNull(8) ? null : reader.GetInt64(8)),
            "copy_block" => new CopyBlockOperation(
                reader.GetInt64(11), reader.GetInt64(12), reader.GetInt64(13)),
            "read_bytes" => new ReadBytesOperation(reader.GetInt64(1), reader.GetInt32(2)),
            "assert_ascii_phrase" => new AssertAsciiPhraseOperation(
                reader.GetString(14), reader.IsDBNull(15) || reader.GetBoolean(15)),
            _ => throw new PatchException($"Unknown operation type: {type}")
        };
    }

    /// <summary>
    /// Idempotently stores a document by its sha256 hex name, deduping on identical content.
    /// </summary>
    private void EnsureDocumentStored(string sha256, byte[] data, string? mime)
    {
        using var command = _connection.CreateCommand();
        // Because conflicts on sha256 are ignored, the first MIME type stored for given content is
        // kept, and later calls with another MIME type leave it unchanged.
        command.CommandText = """
            INSERT INTO patch_rule_documents (sha256, bytes, mime)
            VALUES (@sha, @bytes, @mime)
            ON CONFLICT(sha256) DO NOTHING
            """;
        command.Parameters.AddWithValue("@sha", sha256);
        command.Parameters.AddWithValue("@bytes", data);
        command.Parameters.AddWithValue("@mime", (object?)mime ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    private long InsertVersion(long ruleId, int version, string? author, string comment, (RuleSnapshot snapshot, string operationsJson) current)
    {
        using var command = _connection.CreateCommand();
        // Both statements run in one command; ExecuteScalar returns the first column of the first
        // row produced, which is the new row id from the SELECT.
        command.CommandText = """
            INSERT INTO patch_rule_versions
                (rule_id, version, created_at_utc, author, comment,
                 brand, feature, variant, operations_json,
                 document_sha256, document_mime)
            VALUES
                (@rule_id, @version, @created, @author, @comment,
                 @brand, @feature, @variant, @ops,
                 @sha, @mime);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("@rule_id", ruleId);
        command.Parameters.AddWithValue("@version", version);
        // Stored in round-trip "o" format, which ReadVersion parses back with RoundtripKind so the
        // value stays marked as UTC.
        command.Parameters.AddWithValue("@created", DateTime.UtcNow.ToString("o"));
        command.Parameters.AddWithValue("@author", (object?)author ?? DBNull.Value);
        command.Parameters.AddWithValue("@comment", comment);
        command.Parameters.AddWithValue("@brand", current.snapshot.Brand);
        command.Parameters.AddWithValue("@feature", current.snapshot.Feature);
        command.Parameters.AddWithValue("@variant", current.snapshot.Variant);
        command.Parameters.AddWithValue("@ops", current.operationsJson);
        command.Parameters.AddWithValue("@sha", (object?)current.snapshot.DocumentSha256 ?? DBNull.Value);
        command.Parameters.AddWithValue("@mime", (object?)current.snapshot.DocumentMime ?? DBNull.Value);

        return (long)command.ExecuteScalar()!;
    }

    private void UpdateRuleVersionPointer(long ruleId, int version)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "UPDATE patch_rules SET version = @v WHERE id = @id";
        command.Parameters.AddWithValue("@v", version);
        command.Parameters.AddWithValue("@id", ruleId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Rebuilds a diffable snapshot from a stored version; the document is compared by hash and
    /// MIME only.
    /// </summary>
    private static RuleSnapshot ToSnapshot(PatchRuleVersion v)
    {
        // Parse operations_json back into individual operation JSON entries
        var ops = SplitJsonArray(v.OperationsJson);
        return new RuleSnapshot(v.Brand, v.Feature, v.Variant, ops, v.DocumentSha256, v.DocumentMime, null);
    }

    /// <summary>Splits a JSON array string into individual object entries (approximate: matches balanced braces).</summary>
    private static List<string> SplitJsonArray(string jsonArray)
    {
        var result = new List<string>();
        // Blank or non-bracketed text yields an empty list rather than an error, so such a version
        // looks like one with no operations.
        if (string.IsNullOrWhiteSpace(jsonArray))
        {
            return result;
        }

        var trimmed = jsonArray.Trim();
        if (trimmed.Length < 2 || trimmed[0] != '[' || trimmed[^1] != ']')
        {
            return result;
        }

        // Walks the text between the outer brackets, tracking brace depth and whether it is inside
        // a string, so braces inside string values are not counted. For [{"a":"}"},{"b":1}] the
        // first object ends at its second closing brace, giving two entries. Top-level elements
        // that are not objects, such as numbers, are skipped.
        var depth = 0;
        var start = -1;
        var inString = false;
        var escape = false;
        for (var i = 1; i < trimmed.Length - 1; i++)
        {
            var ch = trimmed[i];
            if (inString)
            {
                // A backslash inside a string makes the next character literal, so an escaped
                // quote does not end the string.
                if (escape) { escape = false; continue; }
                if (ch == '\\') { escape = true; continue; }
                if (ch == '"') { inString = false; }
                continue;
            }

            if (ch == '"') { inString = true; continue; }
            if (ch == '{')
            {
                if (depth == 0)
                {
                    start = i;
                }

                depth++;
                continue;
            }

            if (ch == '}')
            {
                depth--;
                // When depth returns to zero, the complete object from its opening brace through
                // this closing brace is added.
                if (depth == 0 && start >= 0)
                {
                    result.Add(trimmed.Substring(start, i - start + 1));
                    start = -1;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Columns are read by position in the order shared by the three SELECT statements above;
    /// author, document hash and MIME may be NULL.
    /// </summary>
    private static PatchRuleVersion ReadVersion(SqliteDataReader r)
    {
        return new PatchRuleVersion
        {
            Id = r.GetInt64(0),
            RuleId = r.GetInt64(1),
            Version = r.GetInt32(2),
            CreatedAtUtc = DateTime.Parse(r.GetString(3), null, System.Globalization.DateTimeStyles.RoundtripKind),
            Author = r.IsDBNull(4) ? null : r.GetString(4),
            Comment = r.GetString(5),
            Brand = r.GetString(6),
            Feature = r.GetString(7),
            Variant = r.GetString(8),
            OperationsJson = r.GetString(9),
            DocumentSha256 = r.IsDBNull(10) ? null : r.GetString(10),
            DocumentMime = r.IsDBNull(11) ? null : r.GetString(11)
        };
    }

    private static bool IsNoChanges(IReadOnlyList<RuleChangeEntry> changes)
    {
        // An unchanged rule is recognised only as exactly one entry with the key
        // RuleVersion_NoChanges; any other list, including an empty one, counts as a change.
        return changes.Count == 1 && changes[0].Key == "RuleVersion_NoChanges";
    }

    private static string ComputeSha256Hex(byte[] data)
    {
        // Convert.ToHexString gives 64 uppercase hex characters, and that exact text is the key
        // used in patch_rule_documents and in version rows.
        var hash = SHA256.HashData(data);
        return Convert.ToHexString(hash);
    }
}
