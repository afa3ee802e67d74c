/*
 * Loads patch rules from a JSON file into the SQLite database, creating the schema first. Run
 * parses the top-level "rules" array and works inside one transaction. It skips any rule whose
 * brand, feature and variant already exist; otherwise it inserts the rule with an optional
 * document blob found on disk, then its operations numbered in array order. The connection is
 * switched to WAL journaling before the transaction starts. Counts of imported and skipped rules
 * go to the optional log callback.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BrateTix.Model;

public sealed class SeedImporter(string jsonPath, string documentsPath, string databasePath)
{
    private readonly string _jsonPath = jsonPath;
    private readonly string _documentsPath = documentsPath;
    private readonly string _databasePath = databasePath;

    public delegate void LogHandler(string message);

    public void Run(LogHandler? log = null)
    {
        DatabaseInitializer.EnsureCreated(_databasePath);

        string json = File.ReadAllText(_jsonPath);
        // The JSON must be an object holding a "rules" array; if the key is missing, AsArray is
        // called on null and throws rather than importing nothing.
        JsonArray rules = JsonNode.Parse(json)!["rules"]!.AsArray();

        using var conn = new SqliteConnection($"Data Source={_databasePath}");
        conn.Open();
        EnableWal(conn);

        int imported = 0;
        int skipped = 0;

        using SqliteTransaction tx = conn.BeginTransaction();
        foreach (JsonNode? node in rules)
        {
            if (node is null) continue;

            // Each rule needs brand, feature and variant objects with a string name; if one is
            // missing this throws, Commit is never reached and disposing the transaction rolls the
            // whole import back.
            string brand   = node["brand"]!["name"]!.GetValue<string>();
            string feature = node["feature"]!["name"]!.GetValue<string>();
            string variant = node["variant"]!["name"]!.GetValue<string>();

            // Both document fields are optional; when _meta is absent, both stay null.
            string? docRef  = node["_meta"]?["documentRef"]?.GetValue<string>();
            string? docMime = node["_meta"]?["documentMimeType"]?.GetValue<string>();

            // Any existing row with the same three names counts, so rerunning the import leaves
            // earlier rules untouched.
            if (RuleExists(conn, brand, feature, variant))
            {
                skipped++;
                continue;
            }

            byte[]? docData = null;
            // A reference with no matching file still inserts the rule, without a blob but with
            // the MIME type as given.
            if (docRef is not null)
                docData = TryLoadDocument(docRef);

            long ruleId = InsertRule(conn, brand, feature, variant, docData, docMime);

            JsonArray? ops = node["operations"]?.AsArray();
            if (ops is not null)
            {
                // seq counts only non-null entries, so [op, null, op] yields seq 0 and 1 with no
                // gap.
                int seq = 0;
                foreach (JsonNode? op in ops)
                    if (op is not null)
                        InsertOperation(conn, ruleId, seq++, op);
            }

            imported++;
            log?.Invoke($"[{imported}] {brand} / {feature} / {variant}");
        }

        // Nothing is visible in the database until this commit succeeds.
        tx.Commit();

        log?.Invoke($"Done. Imported: {imported}, skipped (already exist): {skipped}.");
    }

    // -------------------------------------------------------------------------

    private byte[]? TryLoadDocument(string docRef)
    {
        // try known extensions first, then any file with the same base name
        foreach (string ext in new[] { ".jpg", ".jpeg", ".png", ".pdf", "" })
        {
            // Extensions are tried in fixed order, so doc.jpg wins over doc.png; the empty
            // extension matches a file named exactly docRef.
            string path = Path.Combine(_documentsPath, docRef + ext);
            if (File.Exists(path)) return File.ReadAllBytes(path);
        }

        // The fallback compares base names case-insensitively in the top directory only; with
        // several matches the first from GetFiles is used, and that order isn't guaranteed.
        List<string> matches = Directory.GetFiles(_documentsPath)
            .Where(f => Path.GetFileNameWithoutExtension(f).Equals(docRef, StringComparison.OrdinalIgnoreCase))
            .ToList();

        return matches.Count > 0 ? File.ReadAllBytes(matches[0]) : null;
    }

    private static bool RuleExists(SqliteConnection conn, string brand, string feature, string variant)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM patch_rules WHERE brand=@b AND feature=@f AND variant=@v";
        cmd.Parameters.AddWithValue("@b", brand);
        cmd.Parameters.AddWithValue("@f", feature);
        cmd.Parameters.AddWithValue("@v", variant);
        // ExecuteScalar returns null when no row matches, which means false here.
        return cmd.ExecuteScalar() is not null;
    }

    private static long InsertRule(SqliteConnection conn,
        string brand, string feature, string variant,
        byte[]? docData, string? docMime)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        // The trailing SELECT returns the new row id from the same command, and ExecuteScalar
        // reads it.
        cmd.CommandText = """
            INSERT INTO patch_rules (brand, feature, variant, document, document_mime)
            VALUES (@b, @f, @v, @img, @mime);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("@b", brand);
        cmd.Parameters.AddWithValue("@f", feature);
        cmd.Parameters.AddWithValue("@v", variant);
        // A null blob or MIME type is bound as DBNull so the column stores SQL NULL.
        cmd.Parameters.AddWithValue("@img",   (object?)docData  ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@mime",  (object?)docMime  ?? DBNull.Value);
        return (long)cmd.ExecuteScalar()!;
    }

    private static void InsertOperation(SqliteConnection conn,
        long ruleId, int seq, JsonNode op)
    {
        string type = op["type"]!.GetValue<string>();

        using SqliteCommand cmd = conn.CreateCommand();
        // The range parameters fill both the range and the source columns, so the source bounds
        // always start equal to the range bounds.
        cmd.CommandText = """
            INSERT INTO patch_operations
                (rule_id, seq, type, offset, length, data_hex, old_hex, new_hex,
                 replace_all, range_start, range_end, source_start, source_end)
            VALUES
                (@rule_id, @seq, @type, @offset, @length, @data_hex, @old_hex, @new_hex,
                 @replace_all, @range_start, @range_end, @range_start, @range_end)
            """;
        cmd.Parameters.AddWithValue("@rule_id",     ruleId);
        cmd.Parameters.AddWithValue("@seq",         seq);
        cmd.Parameters.AddWithValue("@type",        type);
        cmd.Parameters.AddWithValue("@offset",      NullableInt64(op, "offset"));
        cmd.Parameters.AddWithValue("@length",      NullableInt32(op, "length"));
        // data_hex takes dataHex, else patternHex, else NULL.
        cmd.Parameters.AddWithValue("@data_hex",    NullableString(op, "dataHex") ?? NullableString(op, "patternHex") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@old_hex",     NullableString(op, "oldHex")    ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@new_hex",     NullableString(op, "newHex")    ?? (object)DBNull.Value);
        // Booleans are stored as 1 or 0.
        cmd.Parameters.AddWithValue("@replace_all", NullableBool(op, "replaceAll"));
        cmd.Parameters.AddWithValue("@range_start", NullableInt64(op, "rangeStart"));
        cmd.Parameters.AddWithValue("@range_end",   NullableInt64(op, "rangeEnd"));

        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// These helpers turn an absent key or a JSON null into DBNull; a value of the wrong JSON type
    /// throws from GetValue.
    /// </summary>
    private static object NullableInt64(JsonNode node, string key) =>
        node[key] is { } v ? v.GetValue<long>() : DBNull.Value;

    private static object NullableInt32(JsonNode node, string key) =>
        node[key] is { } v ? v.GetValue<int>() : DBNull.Value;

    private static object NullableBool(JsonNode node, string key) =>
        node[key] is { } v ? (v.GetValue<bool>() ? 1 : 0) : DBNull.Value;

    private static string? NullableString(JsonNode node, string key) =>
        node[key]?.GetValue<string>();

    private static void EnableWal(SqliteConnection conn)
    {
        using SqliteCommand cmd = conn.CreateCommand();
        // SQLite keeps WAL mode in the database file, so it stays on after this connection closes.
        cmd.CommandText = "PRAGMA journal_mode=WAL;";
        cmd.ExecuteNonQuery();
    }
}
