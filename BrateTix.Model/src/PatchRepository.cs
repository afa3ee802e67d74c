/*
 * Stores and reads patch rules in a SQLite database. Each rule is keyed by brand, feature and
 * variant, and carries an optional document image plus an ordered list of byte-level operations
 * kept in a separate patch_operations table. Rule rows are hidden rather than removed: the delete
 * methods set is_deleted, most reads filter on is_deleted = 0, and the restore paths clear the
 * flag again. Every instance method and the RuleVersionStore work through the one connection
 * opened in the constructor. Rename methods snapshot the rules they touched, and operations are
 * saved by deleting and reinserting a rule's rows under a seq column that LoadOperations reads
 * back in order.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;

namespace BrateTix.Model;

/// <summary>
/// Disposing the instance disposes the connection that the RuleVersionStore behind Versions was
/// built with, so neither should be used afterwards.
/// </summary>
public sealed class PatchRepository : IPatchRepository, IDisposable
{
    /// <summary>
    /// Opened once in the constructor and held open for the object's whole lifetime; only Dispose
    /// closes it.
    /// </summary>
    private readonly SqliteConnection _connection;
    private readonly RuleVersionStore _versions;
    /// <summary>
    /// Apart from choosing the connection mode, CommitVersionIfChanged is the only member that
    /// checks this flag, returning null there instead of writing.
    /// </summary>
    private readonly bool _readOnly;

    /// <summary>
    /// The single-argument form opens the database read-only.
    /// </summary>
    public PatchRepository(string databasePath) : this(databasePath, true)
    {
    }

    public PatchRepository(string databasePath, bool readOnly)
    {
        _readOnly = readOnly;
        // Mode is a Microsoft.Data.Sqlite connection-string keyword. ReadWrite opens an existing
        // file for writing but does not create a missing one, so either mode needs the database to
        // exist already.
        var mode = readOnly ? "ReadOnly" : "ReadWrite";
        _connection = new SqliteConnection($"Data Source={databasePath};Mode={mode}");
        // Open throws here if the file cannot be opened in the chosen mode, so a constructed
        // repository always holds an open connection.
        _connection.Open();
        // The lambda reaches CommentEntryFormatter through FormatCommentEntry when a comment is
        // built, not now. A formatter the UI assigns after construction is therefore still used
        // for later snapshots.
        _versions = new RuleVersionStore(
            _connection,
            entries => RuleVersionDiffer.FormatComment(entries, FormatCommentEntry));
    }

    public bool IsReadOnly => _readOnly;

    /// <summary>Version-history sub-repository, sharing this connection.</summary>
    public RuleVersionStore Versions => _versions;

    /// <summary>
    /// Supplies the author name recorded on new version snapshots. Set by
    /// the UI; left <c>null</c> for unattributed saves.
    /// </summary>
    public Func<string?>? AuthorProvider { get; set; }

    /// <summary>
    /// Optional formatter that resolves a localization key + args into a
    /// human-readable comment. The UI plugs this in so version comments
    /// appear in the application's current language; <c>null</c> (or a
    /// formatter that doesn't recognise a key) falls back to the built-in
    /// English templates in <see cref="RuleVersionDiffer"/>.
    /// </summary>
    public Func<string, object[], string>? CommentEntryFormatter { get; set; }

    /// <summary>
    /// Formats one change entry. It uses the UI formatter when one is set and otherwise formats a
    /// single-entry list with RuleVersionDiffer and no formatter, which gives the built-in template
    /// for that key.
    /// </summary>
    private string FormatCommentEntry(string key, object[] args)
    {
        // The property is read once into a local so that the null check and the call use the same
        // delegate.
        var fmt = CommentEntryFormatter;
        return fmt is null
            ? RuleVersionDiffer.FormatComment(new[] { new RuleChangeEntry(key, args) }, null)
            : fmt(key, args);
    }

    /// <summary>
    /// Commits a version snapshot of the rule only if its content changed
    /// since the latest snapshot (the rename/duplicate cascades are named
    /// explicitly instead).
    /// </summary>
    public PatchRuleVersion? CommitVersionIfChanged(long ruleId)
    {
        // A read-only repository returns null here, the same value the store returns when nothing
        // changed, so callers cannot tell the two cases apart from the result.
        if (_readOnly)
            return null;
        // The author is fetched from AuthorProvider at call time and is null when no provider is
        // set. No extra change entry is passed, unlike the rename cascades.
        return _versions.SaveSnapshotIfChanged(ruleId, AuthorProvider?.Invoke(), null);
    }

    /// <inheritdoc />
    public PatchRuleVersion? SaveSnapshotIfChanged(long ruleId, string? author) =>
        _versions.SaveSnapshotIfChanged(ruleId, author, null);

    /// <inheritdoc />
    public PatchRuleVersion RestoreVersion(long ruleId, int version, string? author) =>
        _versions.RestoreVersion(ruleId, version, author);

    /// <inheritdoc />
    public PatchRuleVersion? GetLatestVersion(long ruleId) => _versions.GetLatestVersion(ruleId);

    /// <inheritdoc />
    public PatchRuleVersion? GetVersion(long ruleId, int version) => _versions.GetVersion(ruleId, version);

    /// <summary>
    /// Returns every version snapshot recorded for the rule, ascending by
    /// version. Thin convenience over <see cref="Versions"/>.
    /// </summary>
    public List<PatchRuleVersion> GetVersions(long ruleId) => _versions.GetVersions(ruleId);

    /// <summary>
    /// Renames a brand across all rules. Rules whose name changes are
    /// snapshotted so renaming is captured in the versioning log.
    /// </summary>
    public int RenameBrand(string oldName, string newName)
    {
        // The ids are collected before the update because afterwards the rows no longer match the
        // old name. Only active rows are collected, while the UPDATE also renames deleted rows.
        // For example, 3 active and 1 deleted rule with brand "A" give count 4 but 3 snapshots.
        var ids = GetActiveRuleIds("brand = @b", ("@b", oldName));
        // The return value is the number of rows the UPDATE changed, deleted rows included, and it
        // becomes the method's result.
        int count = ExecuteUpdate(
            "UPDATE patch_rules SET brand = @new WHERE brand = @old",
            ("@old", oldName), ("@new", newName));
        // Snapshots are taken after the update so that they record the new name, each tagged with
        // a rename entry whose args are the old and new names.
        SnapshotRules(ids, new RuleChangeEntry("RuleVersion_RenamedBrand", new object[] { oldName, newName }));
        return count;
    }

    /// <summary>Renames a feature within a brand, snapshotting affected rules.</summary>
    public int RenameFeature(string brand, string oldName, string newName)
    {
        // Same collect, update, snapshot order as RenameBrand. The brand condition keeps a feature
        // name that is shared by other brands untouched.
        var ids = GetActiveRuleIds("brand = @brand AND feature = @old",
            ("@brand", brand), ("@old", oldName));
        int count = ExecuteUpdate(
            "UPDATE patch_rules SET feature = @new WHERE brand = @brand AND feature = @old",
            ("@brand", brand), ("@old", oldName), ("@new", newName));
        SnapshotRules(ids, new RuleChangeEntry("RuleVersion_RenamedFeature", new object[] { oldName, newName }));
        return count;
    }

    /// <summary>Renames a variant within a brand+feature, snapshotting affected rules.</summary>
    public int RenameVariant(string brand, string feature, string oldName, string newName)
    {
        // The brand and feature conditions limit the rename to variants under that one feature.
        var ids = GetActiveRuleIds("brand = @brand AND feature = @feature AND variant = @old",
            ("@brand", brand), ("@feature", feature), ("@old", oldName));
        int count = ExecuteUpdate(
            "UPDATE patch_rules SET variant = @new WHERE brand = @brand AND feature = @feature AND variant = @old",
            ("@brand", brand), ("@feature", feature), ("@old", oldName), ("@new", newName));
        SnapshotRules(ids, new RuleChangeEntry("RuleVersion_RenamedVariant", new object[] { oldName, newName }));
        return count;
    }

    private List<long> GetActiveRuleIds(string whereClause,
        params (string key, object? value)[] parameters)
    {
        using var select = _connection.CreateCommand();
        // The is_deleted filter is appended with AND, so a clause that contains OR would need its
        // own parentheses for the filter to cover the whole condition.
        select.CommandText = "SELECT id FROM patch_rules WHERE " + whereClause + " AND is_deleted = 0";
        foreach (var (key, value) in parameters)
            select.Parameters.AddWithValue(key, value);

        var ids = new List<long>();
        using var reader = select.ExecuteReader();
        while (reader.Read())
            ids.Add(reader.GetInt64(0));
        return ids;
    }

    /// <summary>
    /// Records a version for each listed rule, passing the shared change entry so each snapshot's
    /// comment can name the cascade.
    /// </summary>
    private void SnapshotRules(IReadOnlyList<long> ruleIds, RuleChangeEntry extra)
    {
        // Returning on an empty list means AuthorProvider is not invoked at all when the rename
        // matched no active rows.
        if (ruleIds.Count == 0)
            return;
        // The author is read once, so every rule in one cascade is attributed to the same author.
        var author = AuthorProvider?.Invoke();
        foreach (var ruleId in ruleIds)
            _versions.SaveSnapshotIfChanged(ruleId, author, new[] { extra });
    }

    /// <summary>
    /// Inserts a new rule row and returns its `last_insert_rowid`.
    /// </summary>
    public long InsertRule(string brand, string feature, string variant)
    {
        using var cmd = _connection.CreateCommand();
        // The INSERT and SELECT run as one batch, so the id comes back without a second command.
        // is_deleted, document and document_mime are left to the column defaults, and no
        // duplicate-key check is made here.
        cmd.CommandText = """
            INSERT INTO patch_rules (brand, feature, variant)
            VALUES (@brand, @feature, @variant);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("@brand", brand);
        cmd.Parameters.AddWithValue("@feature", feature);
        cmd.Parameters.AddWithValue("@variant", variant);
        // The INSERT yields no rows, so ExecuteScalar returns the SELECT's value, which SQLite
        // reports as a 64-bit integer and which unboxes directly to long.
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Inserts a new rule row, or — when a soft-deleted row with the same
    /// brand / feature / variant already exists — restores that row
    /// (clearing <c>is_deleted</c>) rather than creating a duplicate row.
    /// Returns the row id and whether an existing row was restored
    /// (<c>true</c>) or a new row created (<c>false</c>). Throws
    /// <see cref="InvalidOperationException"/> when an active row has that key.
    /// </summary>
    public (long Id, bool Restored) InsertOrRestoreRule(string brand, string feature, string variant)
    {
        // A key that an active leaf already has is refused, so no second active row is inserted.
        if (GetRule(brand, feature, variant) is { } active)
            throw new InvalidOperationException($"Rule {brand}/{feature}/{variant} already exists (id {active.Id}).");

        // No is_deleted filter, but active rows were refused above, so the row found is a deleted
        // one. LIMIT 1 means only the first matching row is considered.
        using var select = _connection.CreateCommand();
        // This query is needed because GetRule filters out deleted rows and so cannot see the row
        // that may be restored.
        select.CommandText = """
            SELECT id, is_deleted FROM patch_rules
            WHERE brand = @brand AND feature = @feature AND variant = @variant
            LIMIT 1
            """;
        select.Parameters.AddWithValue("@brand", brand);
        select.Parameters.AddWithValue("@feature", feature);
        select.Parameters.AddWithValue("@variant", variant);

        // A null existingId after the read means no row with this key exists at all, so a new row
        // is inserted.
        long? existingId = null;
        bool existingDeleted = false;
        using (var reader = select.ExecuteReader())
        {
            if (reader.Read())
            {
                existingId = reader.GetInt64(0);
                // A NULL is_deleted counts as not deleted here, while GetRule's is_deleted = 0
                // test also skips such a row. A key held only by such a row therefore gets a fresh
                // row inserted.
                existingDeleted = !reader.IsDBNull(1) && reader.GetInt32(1) != 0;
            }
        }

        // Only a row that is flagged as deleted is reused; every other case falls through to a
        // plain insert.
        if (existingId is long eid && existingDeleted)
        {
            using var restore = _connection.CreateCommand();
            // Restoring clears only the flag, so the row comes back with the document and
            // operations it had when it was deleted.
            restore.CommandText = "UPDATE patch_rules SET is_deleted = 0 WHERE id = @id";
            restore.Parameters.AddWithValue("@id", eid);
            restore.ExecuteNonQuery();
            return (eid, true);
        }

        // The insert result is paired with false to mark a newly created row.
        return (InsertRule(brand, feature, variant), false);
    }

    /// <summary>
    /// Duplicates rule <paramref name="sourceVariant"/> into a new
    /// (brand, feature, <paramref name="newVariant"/>) row, or into a
    /// restored soft-deleted row with that key. The source patch's document
    /// image and operations are copied over. Returns the target id and
    /// whether an existing row was restored rather than created. Throws
    /// <see cref="KeyNotFoundException"/> when the source row does not
    /// exist.
    /// </summary>
    public (long Id, bool Restored) DuplicateRule(string brand, string feature,
        string sourceVariant, string newVariant)
    {
        long sourceId;
        byte[]? docBytes = null;
        string? docMime = null;

        // The source is read in its own block so that its reader is disposed before the following
        // commands run on the same connection.
        using (var selectSrc = _connection.CreateCommand())
        {
            selectSrc.CommandText = """
                SELECT id, document, document_mime FROM patch_rules
                WHERE brand = @brand AND feature = @feature AND variant = @variant AND is_deleted = 0
                LIMIT 1
                """;
            selectSrc.Parameters.AddWithValue("@brand", brand);
            selectSrc.Parameters.AddWithValue("@feature", feature);
            selectSrc.Parameters.AddWithValue("@variant", sourceVariant);

            using var reader = selectSrc.ExecuteReader();
            // The source must be an active row, and nothing has been written when this throws.
            if (!reader.Read())
                throw new KeyNotFoundException($"Rule {brand}/{feature}/{sourceVariant} not found.");

            sourceId = reader.GetInt64(0);
            if (!reader.IsDBNull(1))
                docBytes = (byte[])reader.GetValue(1);
            if (!reader.IsDBNull(2))
                docMime = reader.GetString(2);
        }

        // The source operations are loaded before the target exists. Passing the same name for
        // sourceVariant and newVariant makes InsertOrRestoreRule throw, because the source key is
        // active.
        var operations = LoadOperations(sourceId);
        // This throws InvalidOperationException when newVariant is already active. On success it
        // either creates a row or revives a deleted one.
        var (targetId, restored) = InsertOrRestoreRule(brand, feature, newVariant);
        // The target's document is always overwritten, including with null. A restored row
        // therefore loses its old image even when the source has none.
        UpdateDocument(targetId, docBytes, docMime);
        // This replaces any operations a restored row kept from before its deletion, so the target
        // ends with exactly the source's list in the same order.
        UpdateOperations(targetId, operations);
        return (targetId, restored);
    }

    /// <summary>
    /// Runs a parameterised statement and returns SQLite's affected-row count. Callers pass fixed
    /// SQL with values only as parameters.
    /// </summary>
    private int ExecuteUpdate(string sql, params (string key, object? value)[] parameters)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (key, value) in parameters)
            cmd.Parameters.AddWithValue(key, value);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Looks up the first active row with this exact key and builds a full PatchRule from it,
    /// including its ordered operations.
    /// </summary>
    public PatchRule? GetRule(string brand, string feature, string variant)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            SELECT id, document, document_mime
            FROM patch_rules
            WHERE brand = @brand AND feature = @feature AND variant = @variant
              AND is_deleted = 0
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("@brand", brand);
        cmd.Parameters.AddWithValue("@feature", feature);
        cmd.Parameters.AddWithValue("@variant", variant);

        using var reader = cmd.ExecuteReader();
        // A missing or soft-deleted key yields null rather than an exception.
        if (!reader.Read())
            return null;

        long id = reader.GetInt64(0);
        PatchDocument? document = null;
        // The document is built only when the blob is present. A stored MIME type without a blob
        // still gives a null Document.
        if (!reader.IsDBNull(1))
        {
            var bytes = (byte[])reader.GetValue(1);
            // A blob with no recorded MIME type is assumed to be PNG. GetRuleById and
            // GetDocumentBlob use the same default.
            string mime = reader.IsDBNull(2) ? "image/png" : reader.GetString(2);
            document = new PatchDocument { Data = bytes, MimeType = mime };
        }

        var operations = LoadOperations(id);

        // Brand, feature and variant are the caller's arguments, not values read back from the
        // row.
        return new PatchRule
        {
            Id = id,
            Brand = brand,
            Feature = feature,
            Variant = variant,
            Document = document,
            Operations = operations,
        };
    }

    /// <summary>
    /// Same result shape as GetRule but keyed by id, so the three names are read from the row
    /// instead.
    /// </summary>
    public PatchRule? GetRuleById(long ruleId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            SELECT brand, feature, variant, document, document_mime
            FROM patch_rules
            WHERE id = @id AND is_deleted = 0
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("@id", ruleId);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            return null;

        // GetString throws on NULL, so these three columns are expected to be set on every rule
        // row.
        string brand = reader.GetString(0);
        string feature = reader.GetString(1);
        string variant = reader.GetString(2);
        PatchDocument? document = null;
        if (!reader.IsDBNull(3))
        {
            var bytes = (byte[])reader.GetValue(3);
            string mime = reader.IsDBNull(4) ? "image/png" : reader.GetString(4);
            document = new PatchDocument { Data = bytes, MimeType = mime };
        }

        return new PatchRule
        {
            Id = ruleId,
            Brand = brand,
            Feature = feature,
            Variant = variant,
            Document = document,
            Operations = LoadOperations(ruleId),
        };
    }

    public List<string> GetBrands()
    {
        //order so brands starting with _ are at the list front
        using var cmd = _connection.CreateCommand();
        // The CASE expression puts underscore-prefixed brands first and then sorts by name within
        // each group. For example, "Zeta", "_common", "Alpha" come out as "_common", "Alpha",
        // "Zeta".
        cmd.CommandText = "SELECT DISTINCT brand FROM patch_rules WHERE is_deleted = 0 ORDER BY CASE WHEN substr(brand, 1, 1) = '_' THEN 0 ELSE 1 END, brand";
        return ReadStrings(cmd);
    }

    public List<string> GetFeatures(string brand)
    {
        using var cmd = _connection.CreateCommand();
        // DISTINCT is needed because many rules share a feature. Only active rows contribute, so a
        // feature whose rules are all deleted disappears from the list.
        cmd.CommandText = "SELECT DISTINCT feature FROM patch_rules WHERE brand = @brand AND is_deleted = 0 ORDER BY feature";
        cmd.Parameters.AddWithValue("@brand", brand);
        return ReadStrings(cmd);
    }

    public List<string> GetVariants(string brand, string feature)
    {
        using var cmd = _connection.CreateCommand();
        // The rows have to match both brand and feature, so the same variant name under another
        // feature is not listed.
        cmd.CommandText = """
            SELECT DISTINCT variant FROM patch_rules
            WHERE brand = @brand AND feature = @feature AND is_deleted = 0
            ORDER BY variant
            """;
        cmd.Parameters.AddWithValue("@brand", brand);
        cmd.Parameters.AddWithValue("@feature", feature);
        return ReadStrings(cmd);
    }

    /// <summary>
    /// Case-insensitive substring match across brand/feature/variant.
    /// An empty filter behaves like the unfiltered list method.
    /// </summary>
    public List<string> GetBrandsMatching(string filter)
    {
        // A null or empty filter skips the LIKE query and gives exactly the unfiltered ordering.
        if (string.IsNullOrEmpty(filter))
            return GetBrands();

        using var cmd = _connection.CreateCommand();
        // A brand is listed when any of its active rules matches in brand, feature or variant. For
        // example, filter "x1" returns brand "Acme" if some Acme rule has variant "X1". NOCASE
        // folds ASCII letters only.
        cmd.CommandText = """
            SELECT DISTINCT brand FROM patch_rules WHERE is_deleted = 0 AND (
              brand   LIKE @pat ESCAPE '\' COLLATE NOCASE
              OR feature LIKE @pat ESCAPE '\' COLLATE NOCASE
              OR variant LIKE @pat ESCAPE '\' COLLATE NOCASE
            ) ORDER BY CASE WHEN substr(brand, 1, 1) = '_' THEN 0 ELSE 1 END, brand
            """;
        // The filter is escaped and wrapped in % so it matches as a substring. For example, "50%"
        // becomes the pattern "%50\%%".
        cmd.Parameters.AddWithValue("@pat", "%" + EscapeLike(filter) + "%");
        return ReadStrings(cmd);
    }

    public List<string> GetFeaturesMatching(string brand, string filter)
    {
        if (string.IsNullOrEmpty(filter))
            return GetFeatures(brand);

        using var cmd = _connection.CreateCommand();
        // Because the brand column is also matched, a filter that matches the brand name returns
        // every feature of that brand.
        cmd.CommandText = """
            SELECT DISTINCT feature FROM patch_rules WHERE brand = @brand AND is_deleted = 0 AND (
              brand   LIKE @pat ESCAPE '\' COLLATE NOCASE
              OR feature LIKE @pat ESCAPE '\' COLLATE NOCASE
              OR variant LIKE @pat ESCAPE '\' COLLATE NOCASE
            ) ORDER BY feature
            """;
        cmd.Parameters.AddWithValue("@brand", brand);
        cmd.Parameters.AddWithValue("@pat", "%" + EscapeLike(filter) + "%");
        return ReadStrings(cmd);
    }

    public List<string> GetVariantsMatching(string brand, string feature, string filter)
    {
        if (string.IsNullOrEmpty(filter))
            return GetVariants(brand, feature);

        using var cmd = _connection.CreateCommand();
        // A filter that matches the brand or the feature name returns all of the feature's
        // variants, not just those whose own name matches.
        cmd.CommandText = """
            SELECT DISTINCT variant FROM patch_rules WHERE brand = @brand AND feature = @feature AND is_deleted = 0 AND (
              brand   LIKE @pat ESCAPE '\' COLLATE NOCASE
              OR feature LIKE @pat ESCAPE '\' COLLATE NOCASE
              OR variant LIKE @pat ESCAPE '\' COLLATE NOCASE
            ) ORDER BY variant
            """;
        cmd.Parameters.AddWithValue("@brand", brand);
        cmd.Parameters.AddWithValue("@feature", feature);
        cmd.Parameters.AddWithValue("@pat", "%" + EscapeLike(filter) + "%");
        return ReadStrings(cmd);
    }

    /// <summary>
    /// Backslashes are escaped first so the backslashes added for % and _ are not doubled. For
    /// example, "a_b%" becomes "a\_b\%", matching the ESCAPE '\' clause in the queries.
    /// </summary>
    private static string EscapeLike(string s) =>
        s.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");

    /// <summary>Counts rules belonging to a brand (for confirmation dialogs).</summary>
    public int CountBrandRules(string brand) =>
        CountRules("brand = @brand AND is_deleted = 0", ("@brand", brand));

    /// <summary>Counts rules belonging to a brand+feature pair.</summary>
    public int CountFeatureRules(string brand, string feature) =>
        CountRules("brand = @brand AND feature = @feature AND is_deleted = 0",
            ("@brand", brand), ("@feature", feature));

    /// <summary>Counts rules for a specific brand+feature+variant triple.</summary>
    public int CountVariantRules(string brand, string feature, string variant) =>
        CountRules("brand = @brand AND feature = @feature AND variant = @variant AND is_deleted = 0",
            ("@brand", brand), ("@feature", feature), ("@variant", variant));

    /// <summary>Soft-deletes all rules for the given brand.</summary>
    public int SoftDeleteBrand(string brand) =>
        ExecuteUpdate("UPDATE patch_rules SET is_deleted = 1 WHERE brand = @brand AND is_deleted = 0",
            ("@brand", brand));

    /// <summary>
    /// Only active rows are updated, so the return value counts rules newly hidden by this call.
    /// Operations, documents and version history stay in place.
    /// </summary>
    public int SoftDeleteFeature(string brand, string feature) =>
        ExecuteUpdate(
            "UPDATE patch_rules SET is_deleted = 1 WHERE brand = @brand AND feature = @feature AND is_deleted = 0",
            ("@brand", brand), ("@feature", feature));

    /// <summary>
    /// The narrowest delete, matching only active rows with the full key.
    /// </summary>
    public int SoftDeleteVariant(string brand, string feature, string variant) =>
        ExecuteUpdate(
            "UPDATE patch_rules SET is_deleted = 1 WHERE brand = @brand AND feature = @feature AND variant = @variant AND is_deleted = 0",
            ("@brand", brand), ("@feature", feature), ("@variant", variant));

    /// <summary>
    /// Every deleted row of the brand is revived, including rows that were deleted one at a time
    /// before the whole brand was.
    /// </summary>
    public int RestoreBrand(string brand) =>
        ExecuteUpdate("UPDATE patch_rules SET is_deleted = 0 WHERE brand = @brand AND is_deleted = 1",
            ("@brand", brand));

    /// <summary>
    /// Restores every deleted variant under the feature, with the same reach as RestoreBrand one
    /// level down.
    /// </summary>
    public int RestoreFeature(string brand, string feature) =>
        ExecuteUpdate(
            "UPDATE patch_rules SET is_deleted = 0 WHERE brand = @brand AND feature = @feature AND is_deleted = 1",
            ("@brand", brand), ("@feature", feature));

    /// <summary>
    /// Only rows flagged as deleted are touched, so the count is zero when the variant is already
    /// active.
    /// </summary>
    public int RestoreVariant(string brand, string feature, string variant) =>
        ExecuteUpdate(
            "UPDATE patch_rules SET is_deleted = 0 WHERE brand = @brand AND feature = @feature AND variant = @variant AND is_deleted = 1",
            ("@brand", brand), ("@feature", feature), ("@variant", variant));

    /// <summary>
    /// The clause is inserted as given, so callers include their own is_deleted condition.
    /// </summary>
    private int CountRules(string whereClause, params (string key, object? value)[] parameters)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM patch_rules WHERE " + whereClause;
        foreach (var (key, value) in parameters)
            cmd.Parameters.AddWithValue(key, value);
        // COUNT(*) comes back as a 64-bit integer and is narrowed with Convert.ToInt32.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }


    /// <summary>
    /// Rebuilds typed operations from patch_operations in seq order. The column indexes used below
    /// refer to the positions in this SELECT and must stay in step with the columns
    /// InsertOperationRaw writes.
    /// </summary>
    private List<PatchOperation> LoadOperations(long ruleId)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = """
            SELECT type, offset, length, data_hex, old_hex, new_hex,
                   replace_all, range_start, range_end,
                   min_size, max_size,
                   source_start, source_end, target_offset,
                   phrase, should_exist
            FROM patch_operations
            WHERE rule_id = @ruleId
            ORDER BY seq
            """;
        // Operations are keyed by rule id only, so the rows survive a rule's soft delete and come
        // back when it is restored.
        cmd.Parameters.AddWithValue("@ruleId", ruleId);

        var ops = new List<PatchOperation>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // GetString and FromHexString throw on NULL or malformed values, so a required column
            // that is missing for its type aborts the whole load.
            string type = reader.GetString(0);
            // fill_range reads source_start and source_end (11 and 12), not range_start and
            // range_end, matching where InsertOperationRaw stores its start and end offsets. A
            // NULL replace_all reads as false and a NULL should_exist as true.
            PatchOperation op = type switch
            {
                "fill" => new FillOperation(
                    reader.GetInt64(1),
                    reader.GetInt32(2),
                    Convert.FromHexString(reader.GetString(3))),
                "fill_range" => new FillRangeOperation(
                    reader.GetInt64(11),   // source_start
                    reader.GetInt64(12),   // source_end
                    Convert.FromHexString(reader.GetString(3))),
                "write" => new WriteOperation(
                    reader.GetInt64(1),
                    Convert.FromHexString(reader.GetString(3))),
                "assert_bytes" => new AssertBytesOperation(
                    reader.GetInt64(1),
                    Convert.FromHexString(reader.GetString(3))),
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
                    reader.GetInt64(11),   // source_start
                    reader.GetInt64(12),   // source_end
                    reader.GetInt64(13)),  // target_offset
                "read_bytes" => new ReadBytesOperation(
                    reader.GetInt64(1),
                    reader.GetInt32(2)),
                "assert_ascii_phrase" => new AssertAsciiPhraseOperation(
                    reader.GetString(14),
                    reader.IsDBNull(15) || reader.GetBoolean(15)),
                _ => throw new PatchException($"Unknown operation type: {type}"),
            };

            // Rows are appended in seq order, so list position equals stored seq once
            // UpdateOperations has numbered them from zero.
            ops.Add(op);
        }

        return ops;
    }

    /// <summary>
    /// Collects column 0 of every result row as a string, so it only suits single-column queries
    /// over non-NULL text.
    /// </summary>
    private static List<string> ReadStrings(SqliteCommand cmd)
    {
        var results = new List<string>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            results.Add(reader.GetString(0));
        }
        return results;
    }

    // =========================================================================
    //  Editing — blob and operation write-back
    // =========================================================================

    /// <summary>
    /// Returns the raw document blob and MIME type for the given rule ID,
    /// or <c>null</c> if the rule has no document attached.
    /// </summary>
    public (byte[] Data, string MimeType)? GetDocumentBlob(long ruleId)
    {
        using var cmd = _connection.CreateCommand();
        // There are three outcomes: no active row throws, a row without a document returns null,
        // and otherwise the blob is returned with its MIME type.
        cmd.CommandText = "SELECT document, document_mime FROM patch_rules WHERE id = @id AND is_deleted = 0 LIMIT 1";
        cmd.Parameters.AddWithValue("@id", ruleId);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            throw new KeyNotFoundException($"Rule with id={ruleId} not found.");

        if (reader.IsDBNull(0))
            return null;

        var bytes = (byte[])reader.GetValue(0);
        // A NULL MIME type falls back to image/png, as in GetRule.
        string mime = reader.IsDBNull(1) ? "image/png" : reader.GetString(1);
        return (bytes, mime);
    }

    /// <summary>
    /// Updates the document image for a rule in the database.
    /// Pass <c>null</c> for <paramref name="data"/> and <paramref name="mime"/>
    /// to remove the image from the rule.
    /// </summary>
    public void UpdateDocument(long ruleId, byte[]? data, string? mime)
    {
        using var cmd = _connection.CreateCommand();
        // There is no is_deleted filter, so this also writes to deleted rows. An unknown id
        // updates nothing and raises no error.
        cmd.CommandText = """
            UPDATE patch_rules
            SET document      = @img,
                document_mime = @mime
            WHERE id = @id
            """;
        // Both columns are written together. Passing data with a null mime stores a NULL type,
        // which reads back as image/png.
        cmd.Parameters.AddWithValue("@img", data is null ? DBNull.Value : (object)data);
        cmd.Parameters.AddWithValue("@mime", mime is null ? DBNull.Value : (object)mime);
        cmd.Parameters.AddWithValue("@id", ruleId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Replaces all operations for the given rule: deletes the existing
    /// <c>patch_operations</c> rows and inserts the supplied list in order.
    /// The whole operation is wrapped in a single transaction.
    /// </summary>
    public void UpdateOperations(long ruleId, IReadOnlyList<PatchOperation> operations)
    {
        // Microsoft.Data.Sqlite requires every command on the connection to carry this transaction
        // while it is open, which is why each command below is given it. If any insert throws,
        // disposal without Commit rolls back and the old operations remain.
        using var tx = _connection.BeginTransaction();

        // Delete all existing operations for this rule
        using (var del = _connection.CreateCommand())
        {
            // This command must be bound to the open transaction, or Microsoft.Data.Sqlite rejects
            // it.
            del.Transaction = tx;
            del.CommandText = "DELETE FROM patch_operations WHERE rule_id = @id";
            del.Parameters.AddWithValue("@id", ruleId);
            del.ExecuteNonQuery();
        }

        // Insert replacements in document order
        for (int seq = 0; seq < operations.Count; seq++)
        {
            // The list index becomes seq, so the stored order runs 0, 1, 2 and so on, which is the
            // order LoadOperations returns.
            InsertOperation(tx, ruleId, seq, operations[seq]);
        }

        // Nothing is visible to other connections until this commit, and then the delete and all
        // inserts land together.
        tx.Commit();
    }

    private void InsertOperation(SqliteTransaction tx, long ruleId, int seq, PatchOperation op)
    {
        // Passes the instance's connection to the shared static writer, with the caller's
        // transaction.
        InsertOperationRaw(_connection, tx, ruleId, seq, op);
    }

    /// <summary>
    /// Low-level helper that serialises one <see cref="PatchOperation"/>
    /// onto an existing <paramref name="connection"/>/<paramref name="tx"/>
    /// pair, so operation serialisation only lives in one place.
    ///
    /// Writes every column explicitly; columns that don't apply to the
    /// operation type are stored as NULL.
    /// </summary>
    internal static void InsertOperationRaw(SqliteConnection connection, SqliteTransaction tx,
        long ruleId, int seq, PatchOperation op)
    {
        using var cmd = connection.CreateCommand();
        // The command must carry the caller's transaction because the connection already has one
        // open.
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO patch_operations
                (rule_id, seq, type, offset, length, data_hex, old_hex, new_hex,
                 replace_all, range_start, range_end,
                 min_size, max_size,
                 source_start, source_end, target_offset,
                 phrase, should_exist)
            VALUES
                (@rule_id, @seq, @type, @offset, @length, @data_hex, @old_hex, @new_hex,
                 @replace_all, @range_start, @range_end,
                 @min_size, @max_size,
                 @source_start, @source_end, @target_offset,
                 @phrase, @should_exist)
            """;

        // Initialise all nullable columns to DBNull.Value; only the columns
        // relevant to each operation type are set below.
        cmd.Parameters.AddWithValue("@rule_id", ruleId);
        cmd.Parameters.AddWithValue("@seq", seq);

        // typeName is left unassigned because every case either sets it or throws, which is also
        // what lets the compiler accept its use after the switch.
        string typeName;
        object offset     = DBNull.Value;
        object length     = DBNull.Value;
        object dataHex    = DBNull.Value;
        object oldHex     = DBNull.Value;
        object newHex     = DBNull.Value;
        object replaceAll = DBNull.Value;
        object rangeStart = DBNull.Value;
        object rangeEnd   = DBNull.Value;
        object minSize    = DBNull.Value;
        object maxSize    = DBNull.Value;
        object srcStart   = DBNull.Value;
        object srcEnd     = DBNull.Value;
        object tgtOffset  = DBNull.Value;
        object phrase     = DBNull.Value;
        object shouldExist = DBNull.Value;

        switch (op)
        {
            // Each case fills only the columns that LoadOperations reads back for that type and
            // leaves the rest NULL. Byte arrays are stored as hex text, for example bytes 0x0A
            // 0xFF become "0AFF".
            case FillOperation fill:
                typeName  = "fill";
                offset    = fill.Offset;
                length    = fill.Length;
                dataHex   = Convert.ToHexString(fill.Pattern);
                break;
            // These start and end offsets go into source_start and source_end, the columns that
            // LoadOperations reads for fill_range.
            case FillRangeOperation fillRange:
                typeName  = "fill_range";
                srcStart  = fillRange.StartOffset;
                srcEnd    = fillRange.EndOffset;
                dataHex   = Convert.ToHexString(fillRange.Pattern);
                break;
            case WriteOperation write:
                typeName  = "write";
                offset    = write.Offset;
                dataHex   = Convert.ToHexString(write.Data);
                break;
            case AssertBytesOperation assert:
                typeName  = "assert_bytes";
                offset    = assert.Offset;
                dataHex   = Convert.ToHexString(assert.Expected);
                break;
            case AssertFileSizeOperation assertSize:
                typeName = "assert_file_size";
                // Absent bounds stay NULL, and LoadOperations maps them back to null. For example,
                // Min 16 with no Max stores 16 and NULL.
                if (assertSize.Min is not null) minSize = assertSize.Min.Value;
                if (assertSize.Max is not null) maxSize = assertSize.Max.Value;
                break;
            case ReplaceByValueOperation replaceByValue:
                typeName   = "replace_by_value";
                oldHex     = Convert.ToHexString(replaceByValue.OldBytes);
                newHex     = Convert.ToHexString(replaceByValue.NewBytes);
                // Booleans are stored as 1 or 0, which GetBoolean reads back.
                replaceAll = replaceByValue.ReplaceAll ? 1 : 0;
                if (replaceByValue.RangeStart is not null) rangeStart = replaceByValue.RangeStart.Value;
                if (replaceByValue.RangeEnd   is not null) rangeEnd   = replaceByValue.RangeEnd.Value;
                break;
            case CopyBlockOperation copyBlock:
                typeName  = "copy_block";
                srcStart  = copyBlock.SourceStart;
                srcEnd    = copyBlock.SourceEnd;
                tgtOffset = copyBlock.TargetOffset;
                break;
            case ReadBytesOperation read:
                typeName  = "read_bytes";
                offset    = read.Offset;
                length    = read.Length;
                break;
            case AssertAsciiPhraseOperation phraseOp:
                typeName     = "assert_ascii_phrase";
                phrase       = phraseOp.Phrase;
                // Stored as 1 or 0. LoadOperations treats a NULL here as true, which this writer
                // never produces because it always writes one of the two values.
                shouldExist  = phraseOp.ShouldExist ? 1 : 0;
                break;
            default:
                // An operation type with no case here throws before anything is inserted. Inside
                // UpdateOperations that rolls back the whole replacement.
                throw new PatchException($"Cannot serialize operation: {op.GetType().Name}");
        }

        // Every column is bound, with DBNull for the unused ones, so the fixed INSERT text works
        // for all operation types.
        cmd.Parameters.AddWithValue("@type",         typeName);
        cmd.Parameters.AddWithValue("@offset",       offset);
        cmd.Parameters.AddWithValue("@length",       length);
        cmd.Parameters.AddWithValue("@data_hex",     dataHex);
        cmd.Parameters.AddWithValue("@old_hex",      oldHex);
        cmd.Parameters.AddWithValue("@new_hex",      newHex);
        cmd.Parameters.AddWithValue("@replace_all",  replaceAll);
        cmd.Parameters.AddWithValue("@range_start",  rangeStart);
        cmd.Parameters.AddWithValue("@range_end",    rangeEnd);
        cmd.Parameters.AddWithValue("@min_size",     minSize);
        cmd.Parameters.AddWithValue("@max_size",     maxSize);
        cmd.Parameters.AddWithValue("@source_start", srcStart);
        cmd.Parameters.AddWithValue("@source_end",   srcEnd);
        cmd.Parameters.AddWithValue("@target_offset",tgtOffset);
        cmd.Parameters.AddWithValue("@phrase",       phrase);
        cmd.Parameters.AddWithValue("@should_exist", shouldExist);

        cmd.ExecuteNonQuery();
    }


    /// <summary>Executes an arbitrary SELECT and returns the result set.</summary>
    public RawQueryResult QuerySql(string sql, int rowLimit)
    {
        if (string.IsNullOrWhiteSpace(sql))
            throw new ArgumentException("SQL must not be empty.", nameof(sql));
        // A zero or negative limit is refused before the SQL runs.
        if (rowLimit <= 0)
            throw new ArgumentOutOfRangeException(nameof(rowLimit));

        using var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;

        // The statement text is run exactly as passed, with no parameters and no transaction of
        // its own.
        using var reader = cmd.ExecuteReader();
        // Column names are available from the reader before the first row is read, so an empty
        // result still reports its columns.
        var columns = new List<string>(reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
            columns.Add(reader.GetName(i));

        var rows = new List<object[]>();
        bool truncated = false;
        while (reader.Read())
        {
            // One row beyond the limit is read to detect truncation. With a limit of 2 and 5
            // result rows, the third Read succeeds and sets truncated. With exactly 2 rows, the
            // third Read fails and truncated stays false.
            if (rows.Count >= rowLimit)
            {
                truncated = true;
                break;
            }
            var row = new object[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
                row[i] = reader.IsDBNull(i) ? null! : reader.GetValue(i);
            rows.Add(row);
        }

        return new RawQueryResult(columns, rows, truncated);
    }

    /// <summary>
    /// Runs an arbitrary non-SELECT statement inside a single
    /// transaction. Returns the rows-affected count reported by
    /// SQLite. Commits when <paramref name="commit"/> is <c>true</c>;
    /// rolls back otherwise.
    /// </summary>
    public int ExecuteSqlNonQuery(string sql, bool commit)
    {
        if (string.IsNullOrWhiteSpace(sql))
            throw new ArgumentException("SQL must not be empty.", nameof(sql));

        // Running inside a transaction lets a caller pass commit = false to learn the affected
        // count and then discard the change. If ExecuteNonQuery throws, disposing the uncommitted
        // transaction rolls it back.
        using var tx = _connection.BeginTransaction();
        using var cmd = _connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        int result = cmd.ExecuteNonQuery();

        if (commit) tx.Commit();
        else tx.Rollback();
        return result;
    }

    /// <summary>
    /// Flushes the SQLite write-ahead log back into the main database
    /// file (<c>PRAGMA wal_checkpoint(FULL);</c>), so edits don't linger
    /// in the <c>-shm</c> / <c>-wal</c> sidecar files.
    /// </summary>
    public void Checkpoint()
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = "PRAGMA wal_checkpoint(FULL);";
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // Closes the shared connection. After this, every method here and every call through
        // Versions will fail.
        _connection.Dispose();
    }
}
