namespace BrateTix.Model;

/// <summary>
/// Storage for patch rules arranged as a brand / feature / variant tree, with soft delete, versions
/// and raw SQL access.
/// </summary>
public interface IPatchRepository
{
    /// <summary>
    /// True when the underlying database file is opened read-only.
    /// </summary>
    bool IsReadOnly { get; }

    /// <summary>
    /// Returns the current user's display name/email.
    /// </summary>
    System.Func<string>? AuthorProvider { get; set; }

    /// <summary>
    /// Builds a comment entry from a host-supplied template and its arguments.
    /// </summary>
    System.Func<string, object?[], string>? CommentEntryFormatter { get; set; }

    PatchRule? GetRule(string brand, string feature, string variant);
    PatchRule? GetRuleById(long ruleId);

    List<string> GetBrands();
    List<string> GetFeatures(string brand);
    List<string> GetVariants(string brand, string feature);

    /// <summary>
    /// Same as the unfiltered lists, narrowed by the filter text.
    /// </summary>
    List<string> GetBrandsMatching(string filter);
    List<string> GetFeaturesMatching(string brand, string filter);
    List<string> GetVariantsMatching(string brand, string feature, string filter);

    /// <summary>Rule count under a brand.</summary>
    int CountBrandRules(string brand);
    /// <summary>Rule count under a feature.</summary>
    int CountFeatureRules(string brand, string feature);
    /// <summary>Rule count under a (brand, feature, variant) leaf.</summary>
    int CountVariantRules(string brand, string feature, string variant);

    // --- metadata document blob (returned as raw bytes + MIME type) ---

    /// <summary>
    /// Returns the stored document blob for the rule, or null when none is attached.
    /// </summary>
    (byte[] Data, string MimeType)? GetDocumentBlob(long ruleId);

    // --- tree rename ---

    /// <summary>Renames every rule under a brand. Returns the number of rows updated.</summary>
    int RenameBrand(string oldName, string newName);
    /// <summary>Renames every rule under (brand, feature).</summary>
    int RenameFeature(string brand, string oldName, string newName);
    /// <summary>Renames a single leaf (brand, feature, variant).</summary>
    int RenameVariant(string brand, string feature, string oldName, string newName);

    /// <summary>
    /// Inserts the blank leaf <paramref name="brand"/> / <paramref name="feature"/> / <paramref name="variant"/>
    /// and returns its rule id.
    /// </summary>
    long InsertRule(string brand, string feature, string variant);

    /// <summary>
    /// Revives the soft-deleted leaf (<paramref name="brand"/>, <paramref name="feature"/>, <paramref name="variant"/>) if it
    /// exists, otherwise inserts a blank leaf. Returns (ruleId, restored).
    /// </summary>
    (long Id, bool Restored) InsertOrRestoreRule(string brand, string feature, string variant);

    /// <summary>
    /// Copies an existing leaf into a new one named <paramref name="newVariant"/> under the same brand/feature.
    /// </summary>
    (long Id, bool Restored) DuplicateRule(string brand, string feature, string sourceVariant, string newVariant);

    // --- tree trash bin (soft delete / restore) ---

    int SoftDeleteBrand(string brand);
    /// <summary>
    /// Soft-delete hides a subtree so that the matching Restore call can bring it back; each
    /// returns the number of rows affected.
    /// </summary>
    int SoftDeleteFeature(string brand, string feature);
    int SoftDeleteVariant(string brand, string feature, string variant);
    int RestoreBrand(string brand);
    int RestoreFeature(string brand, string feature);
    int RestoreVariant(string brand, string feature, string variant);

    /// <summary>
    /// Replaces the rule's attached document bytes and MIME type.
    /// </summary>
    void UpdateDocument(long ruleId, byte[] data, string? mime);
    /// <summary>
    /// Replaces the rule's full operation list; the list order is the order the operations are kept
    /// in.
    /// </summary>
    void UpdateOperations(long ruleId, IReadOnlyList<PatchOperation> operations);

    /// <summary>
    /// Returns null when nothing has changed since the latest version.
    /// </summary>
    PatchRuleVersion? CommitVersionIfChanged(long ruleId);

    /// <summary>
    /// Writes a snapshot of the rule's current operations as a new version, authored by
    /// <paramref name="author"/>.
    /// </summary>
    PatchRuleVersion? SaveSnapshotIfChanged(long ruleId, string author);

    /// <summary>
    /// Returns null when no version with that number exists for the rule.
    /// </summary>
    PatchRuleVersion? RestoreVersion(long ruleId, int version, string author);
    PatchRuleVersion? GetLatestVersion(long ruleId);
    PatchRuleVersion? GetVersion(long ruleId, int version);
    List<PatchRuleVersion> GetVersions(long ruleId);

    /// <summary>
    /// Executes an ad-hoc SQL query and returns a transport result.
    /// </summary>
    RawQueryResult QuerySql(string sql, int rowLimit);

    /// <summary>Runs ad-hoc SQL that does not return rows.</summary>
    int ExecuteSqlNonQuery(string sql, bool commit);

    /// <summary>
    /// Flushes pending write-ahead log pages into the main database file.
    /// </summary>
    void Checkpoint();
}
