/*
 * Checks PatchRepository against a fresh database for each test: listing, filtering, counting,
 * soft deletion and restore along the brand, feature and variant tree; renames and duplicates;
 * stored documents and operation lists; version snapshots; and raw SQL. Each test opens its own
 * TestFiles folder and repository, so no data or state is shared between tests. Several asserts
 * pin down edge cases: filter text taken literally, counts that skip deleted rows, deleted names
 * that can be reused, and how read-only access behaves.
 */
using BrateTix.Model;

namespace BrateTix.Tests.Model;

public class RepositoryTests
{
    [Fact]
    public void TreeListsFiltersCountsAndSoftDeletes()
    {
        using var files = new TestFiles();
        using var repository = files.OpenRepository();
        repository.InsertRule("Zeta", "Speed", "50%");
        repository.InsertRule("Zeta", "Speed", "500");
        repository.InsertRule("_Top", "a_b", "x");
        repository.InsertRule("_Top", "axb", "y");

        // Ordinal order would put Zeta first, since '_' is 0x5F and 'Z' is 0x5A, so the listing is
        // not sorted by raw character code.
        Assert.Equal(["_Top", "Zeta"], repository.GetBrands());
        Assert.Equal(["a_b", "axb"], repository.GetFeatures("_Top"));
        Assert.Equal(["50%", "500"], repository.GetVariants("Zeta", "Speed"));
        // Only "50%" matches, so the '%' in the filter is taken literally; as a LIKE wildcard,
        // "0%" would also match "500".
        Assert.Equal(["50%"], repository.GetVariantsMatching("Zeta", "Speed", "0%"));
        // Likewise '_' is literal: "axb" would match a wildcard "a_".
        Assert.Equal(["a_b"], repository.GetFeaturesMatching("_Top", "a_"));
        // A brand is found through its feature name, and the match ignores case.
        Assert.Equal(["Zeta"], repository.GetBrandsMatching("SPEED"));
        Assert.Equal(repository.GetBrands(), repository.GetBrandsMatching(""));
        Assert.Equal(2, repository.CountBrandRules("_Top"));
        Assert.Equal(2, repository.CountFeatureRules("Zeta", "Speed"));

        Assert.Equal(1, repository.SoftDeleteVariant("Zeta", "Speed", "500"));
        // Returns 1, not 2, because the "500" variant was already deleted and is not counted
        // again.
        Assert.Equal(1, repository.SoftDeleteFeature("Zeta", "Speed"));
        Assert.Equal(0, repository.CountVariantRules("Zeta", "Speed", "50%"));
        // Zeta disappears from the list once every rule under it is deleted.
        Assert.Equal(["_Top"], repository.GetBrands());
        // Restoring the brand brings back both rules, including the one deleted at variant level.
        Assert.Equal(2, repository.RestoreBrand("Zeta"));
        Assert.Equal(2, repository.CountBrandRules("Zeta"));
        Assert.Equal(2, repository.SoftDeleteBrand("_Top"));
        Assert.Equal(1, repository.RestoreFeature("_Top", "axb"));
        Assert.Equal(1, repository.RestoreVariant("_Top", "a_b", "x"));
    }

    [Fact]
    public void RenamesMoveTheRulesAndNameThemselvesInTheVersionComment()
    {
        using var files = new TestFiles();
        using var repository = files.OpenRepository();
        repository.AuthorProvider = () => "ana";
        var id = repository.InsertRule("b", "f", "v");
        // Creates version 1, so that each rename below adds one version: 1 + 3 renames = version
        // 4.
        repository.CommitVersionIfChanged(id);

        Assert.Equal(1, repository.RenameBrand("b", "B"));
        Assert.Equal(1, repository.RenameFeature("B", "f", "F"));
        Assert.Equal(1, repository.RenameVariant("B", "F", "v", "V"));

        Assert.NotNull(repository.GetRule("B", "F", "V"));
        // A rename moves the rule rather than copying it; the old path no longer resolves.
        Assert.Null(repository.GetRule("b", "f", "v"));
        var latest = repository.GetLatestVersion(id)!;
        Assert.Equal(4, latest.Version);
        Assert.Equal("ana", latest.Author);
        Assert.Equal("Renamed variant: \"v\" → \"V\".", latest.Comment);
    }

    [Fact]
    public void InsertOrRestoreAndDuplicateReuseADeletedLeaf()
    {
        using var files = new TestFiles();
        using var repository = files.OpenRepository();
        var source = repository.InsertRule("b", "f", "v");
        repository.UpdateDocument(source, [1, 2], "application/pdf");
        repository.UpdateOperations(source, [new WriteOperation(0, [9])]);
        var copy = repository.InsertRule("b", "f", "copy");
        // The deleted "copy" row stays in the table so that the duplicate below can reuse it.
        repository.SoftDeleteVariant("b", "f", "copy");

        // Duplicating onto a deleted name returns that row's existing id and true for "reused".
        Assert.Equal((copy, true), repository.DuplicateRule("b", "f", "v", "copy"));
        var duplicated = repository.GetRuleById(copy)!;
        Assert.Equal("application/pdf", duplicated.Document!.MimeType);
        Assert.IsType<WriteOperation>(Assert.Single(duplicated.Operations));

        // A name never used before gets a new row, so "restored" is false.
        var (newId, restored) = repository.InsertOrRestoreRule("b", "f", "other");
        Assert.False(restored);
        repository.SoftDeleteVariant("b", "f", "other");
        Assert.Equal((newId, true), repository.InsertOrRestoreRule("b", "f", "other"));
        Assert.Throws<KeyNotFoundException>(() => repository.DuplicateRule("b", "f", "missing", "x"));
        // Both calls refuse a name that already belongs to a live rule.
        Assert.Throws<InvalidOperationException>(() => repository.InsertOrRestoreRule("b", "f", "other"));
        Assert.Throws<InvalidOperationException>(() => repository.DuplicateRule("b", "f", "other", "v"));
        // No variant name occurs twice in the table, deleted rows included, so reuse never added a
        // second row.
        Assert.Empty(repository.QuerySql("SELECT variant FROM patch_rules GROUP BY variant HAVING COUNT(*) > 1", 5).Rows);
    }

    [Fact]
    public void DocumentsAndOperationsAreStoredAndReplaced()
    {
        using var files = new TestFiles();
        using var repository = files.OpenRepository();
        var id = repository.InsertRule("b", "f", "v");

        Assert.Null(repository.GetDocumentBlob(id));
        // A document stored with a null MIME type reads back as "image/png".
        repository.UpdateDocument(id, [7, 8], null);
        var (data, mime) = repository.GetDocumentBlob(id)!.Value;
        Assert.Equal([7, 8], data);
        Assert.Equal("image/png", mime);
        // Null data removes the document entirely.
        repository.UpdateDocument(id, null, null);
        Assert.Null(repository.GetRuleById(id)!.Document);
        // An unknown rule id throws, while a known rule without a document returns null.
        Assert.Throws<KeyNotFoundException>(() => repository.GetDocumentBlob(id + 100));

        PatchOperation[] operations = [new ReadBytesOperation(3, 1), new WriteOperation(1, [1]), new AssertAsciiPhraseOperation("x")];
        repository.UpdateOperations(id, operations);
        Assert.Equal(operations.Select(o => o.GetType()), repository.GetRuleById(id)!.Operations.Select(o => o.GetType()));
        // Updating operations replaces the whole list rather than appending to it.
        repository.UpdateOperations(id, [operations[2]]);
        Assert.Equal(operations[2], Assert.Single(repository.GetRule("b", "f", "v")!.Operations));
    }

    [Fact]
    public void VersionsFollowChangesAndRestoreBringsOneBack()
    {
        using var files = new TestFiles();
        using var repository = files.OpenRepository();
        var id = repository.InsertRule("b", "f", "v");
        Assert.Equal(1, repository.SaveSnapshotIfChanged(id, "ana")!.Version);
        // A second snapshot with nothing changed is skipped and returns null.
        Assert.Null(repository.SaveSnapshotIfChanged(id, "ana"));

        repository.UpdateOperations(id, [new WriteOperation(0x10, [1, 2, 3, 4])]);
        var second = repository.CommitVersionIfChanged(id)!;
        Assert.Equal(2, second.Version);
        Assert.StartsWith("Added operation #1", second.Comment);
        Assert.Null(repository.CommitVersionIfChanged(id));

        // Restoring adds a new version 3 copied from v1, rather than rewinding to v1.
        var restored = repository.RestoreVersion(id, 1, "bo");
        Assert.Equal(3, restored.Version);
        Assert.StartsWith("Restored from v1.", restored.Comment);
        Assert.Empty(repository.GetRuleById(id)!.Operations);
        // Versions are listed newest first.
        Assert.Equal([3, 2, 1], repository.GetVersions(id).Select(v => v.Version));
        Assert.Equal("[]", repository.GetVersion(id, 1)!.OperationsJson);
        Assert.Throws<KeyNotFoundException>(() => repository.RestoreVersion(id, 9, null));
    }

    [Fact]
    public void RawSqlTruncatesQueriesAndRollsBackUncommittedStatements()
    {
        using var files = new TestFiles();
        using var repository = files.OpenRepository();
        for (var i = 0; i < 3; i++) repository.InsertRule("b", "f", "v" + i);

        // Three rows exist and the limit is 2, so two rows come back and Truncated is set.
        var result = repository.QuerySql("SELECT variant FROM patch_rules ORDER BY variant", 2);
        Assert.Equal(["variant"], result.Columns);
        Assert.Equal(2, result.Rows.Count);
        Assert.True(result.Truncated);
        // One row at a limit of 1 is not truncated, so the flag means that more rows existed than
        // were returned.
        Assert.False(repository.QuerySql("SELECT 1", 1).Truncated);

        // The statement reports 3 affected rows, but with commit: false the change is rolled back,
        // as the next line shows.
        Assert.Equal(3, repository.ExecuteSqlNonQuery("UPDATE patch_rules SET brand = 'x'", commit: false));
        Assert.Equal(["b"], repository.GetBrands());
        Assert.Equal(3, repository.ExecuteSqlNonQuery("UPDATE patch_rules SET brand = 'x'", commit: true));
        repository.Checkpoint();
        Assert.Equal(["x"], repository.GetBrands());
        Assert.Throws<ArgumentException>(() => repository.ExecuteSqlNonQuery(" ", true));

        // This constructor call gives no readOnly argument, unlike OpenRepository, and the object
        // behaves as read-only: committing returns null and inserting throws.
        using var readOnly = new PatchRepository(files.DatabasePath);
        Assert.Null(readOnly.CommitVersionIfChanged(1));
        Assert.ThrowsAny<Microsoft.Data.Sqlite.SqliteException>(() => readOnly.InsertRule("b", "f", "w"));
    }
}
