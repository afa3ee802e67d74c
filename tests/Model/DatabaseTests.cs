/*
 * Checks the SQLite schema that DatabaseInitializer builds and the migration of an older layout,
 * by reading the database directly with Microsoft.Data.Sqlite. It also covers SeedImporter's
 * import from a JSON file and BackupService's zip archives. Columns and Scalar are the only ways
 * the tests inspect the schema. The database TestFiles provides already holds every table, so the
 * first test only opens it. The upgrade test writes its own old database in a separate temporary
 * folder and has to release SQLite's pooled connections before deleting it.
 */
using System.IO.Compression;
using BrateTix.Model;
using BrateTix.Model.Services;
using Microsoft.Data.Sqlite;

namespace BrateTix.Tests.Model;

public class DatabaseTests
{
    private static List<string> Columns(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT name FROM pragma_table_info('{table}')";
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }

    /// <summary>
    /// Returns the first column of the first row; SQLite's COUNT(*) comes back as long, hence the
    /// 5L comparisons.
    /// </summary>
    private static object? Scalar(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    [Fact]
    public void EnsureCreatedBuildsANewDatabaseAndRecordsEveryMigration()
    {
        using var files = new TestFiles();
        using var connection = new SqliteConnection($"Data Source={files.DatabasePath}");
        connection.Open();

        // One row per applied migration, five in all.
        Assert.Equal(5L, Scalar(connection, "SELECT COUNT(*) FROM __migrations"));
        Assert.Contains("document", Columns(connection, "patch_rules"));
        Assert.Contains("version", Columns(connection, "patch_rules"));
        Assert.Contains("should_exist", Columns(connection, "patch_operations"));
        foreach (var table in new[] { "patch_rule_versions", "patch_rule_documents", "application_users", "file_downloads" })
            Assert.NotEmpty(Columns(connection, table));
    }

    [Fact]
    public void EnsureCreatedUpgradesAnOlderDatabaseOnceAndVersionsItsRules()
    {
        // A separate database in the old layout: the document lives in image/image_mime on
        // patch_rules and operations carry a description column.
        var folder = Directory.CreateTempSubdirectory("bratetix-").FullName;
        var path = Path.Combine(folder, "old.db");
        using (var connection = new SqliteConnection($"Data Source={path}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE patch_rules (id INTEGER PRIMARY KEY AUTOINCREMENT, brand TEXT NOT NULL,
                    feature TEXT NOT NULL, variant TEXT NOT NULL, image BLOB, image_mime TEXT);
                CREATE TABLE patch_operations (id INTEGER PRIMARY KEY AUTOINCREMENT, rule_id INTEGER NOT NULL,
                    seq INTEGER NOT NULL, type TEXT NOT NULL, offset INTEGER, length INTEGER, data_hex TEXT,
                    old_hex TEXT, new_hex TEXT, replace_all INTEGER, range_start INTEGER, range_end INTEGER,
                    min_size INTEGER, max_size INTEGER, source_start INTEGER, source_end INTEGER,
                    target_offset INTEGER, phrase TEXT, should_exist INTEGER, description TEXT);
                INSERT INTO patch_rules (brand, feature, variant, image, image_mime) VALUES ('b', 'f', 'v', x'0102', 'image/jpeg');
                INSERT INTO patch_operations (rule_id, seq, type, offset, data_hex, description) VALUES (1, 0, 'write', 4, 'AB', 'old');
                """;
            command.ExecuteNonQuery();
        }

        try
        {
            // Run twice: the second call must not reapply anything, so the migration count stays 5
            // and only one version row exists.
            DatabaseInitializer.EnsureCreated(path);
            DatabaseInitializer.EnsureCreated(path);

            using (var connection = new SqliteConnection($"Data Source={path}"))
            {
                connection.Open();
                // The old columns are gone, and the image and its MIME type now come back as the
                // rule's document.
                Assert.DoesNotContain("description", Columns(connection, "patch_operations"));
                Assert.DoesNotContain("image", Columns(connection, "patch_rules"));
                Assert.Equal(1L, Scalar(connection, "SELECT COUNT(*) FROM patch_rule_versions"));
                Assert.Equal(5L, Scalar(connection, "SELECT COUNT(*) FROM __migrations"));
            }

            using var repository = new PatchRepository(path);
            var rule = repository.GetRule("b", "f", "v")!;
            Assert.Equal("image/jpeg", rule.Document!.MimeType);
            // The single write operation keeps its offset of 4 through the migration.
            Assert.Equal(4, Assert.IsType<WriteOperation>(Assert.Single(rule.Operations)).Offset);
            // The migration records the existing rule as version 1 with the comment Initial
            // version.
            var version = repository.GetLatestVersion(rule.Id)!;
            Assert.Equal(1, version.Version);
            Assert.Equal("Initial version.", version.Comment);
        }
        finally
        {
            // Pooled connections can keep the database file open, which would stop the folder from
            // being deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void SeedImporterAddsNewLeavesAndSkipsThoseThatExist()
    {
        using var files = new TestFiles();
        var documents = Directory.CreateDirectory(files.PathOf("docs")).FullName;
        File.WriteAllBytes(Path.Combine(documents, "manual.pdf"), [0x25, 0x50]);
        var json = files.PathOf("rules.json");
        // The new rule's documentRef manual has no extension; it is resolved against manual.pdf in
        // the documents folder.
        File.WriteAllText(json, """
            {"rules":[
              {"brand":{"name":"B"},"feature":{"name":"F"},"variant":{"name":"new"},
               "_meta":{"documentRef":"manual","documentMimeType":"application/pdf"},
               "operations":[{"type":"write","offset":1,"dataHex":"0A"},{"type":"fill","offset":2,"length":3,"patternHex":"FF"},
                             {"type":"fill_range","rangeStart":4,"rangeEnd":6,"patternHex":"EE"}]},
              {"brand":{"name":"B"},"feature":{"name":"F"},"variant":{"name":"old"}}
            ]}
            """);
        // The old rule already exists, so the import must skip it.
        using (var repository = files.OpenRepository())
            repository.InsertRule("B", "F", "old");

        var log = new List<string>();
        new SeedImporter(json, documents, files.DatabasePath).Run(log.Add);

        // The last log line sums up one rule imported and one skipped.
        Assert.Equal("Done. Imported: 1, skipped (already exist): 1.", log[^1]);
        using var check = files.OpenRepository();
        var rule = check.GetRule("B", "F", "new")!;
        Assert.Equal("application/pdf", rule.Document!.MimeType);
        Assert.Equal(new PatchOperation[] { new WriteOperation(1, [0x0A]), new FillOperation(2, 3, [0xFF]), new FillRangeOperation(4, 6, [0xEE]) }.Select(o => o.GetType()),
            rule.Operations.Select(o => o.GetType()));
        var fillRange = (FillRangeOperation)rule.Operations[2];
        // fill_range keeps rangeStart and rangeEnd as the operation's start and end offsets.
        Assert.Equal((4L, 6L), (fillRange.StartOffset, fillRange.EndOffset));
        Assert.Empty(check.GetRule("B", "F", "old")!.Operations);
        // Running the initializer on a database the importer wrote must not throw.
        DatabaseInitializer.EnsureCreated(files.DatabasePath);
    }

    [Fact]
    public void BackupHoldsTheDatabaseAndItsWriteAheadLog()
    {
        using var files = new TestFiles();
        // The repository stays open, so a rules.db-wal file sits beside the database when the
        // backups are taken.
        using var repository = files.OpenRepository();
        repository.InsertRule("b", "f", "v");

        var zip = BackupService.CreateAutoBackup(files.DatabasePath);
        var second = BackupService.CreateAutoBackup(files.DatabasePath);

        // Two backups in a row get different archive paths.
        Assert.NotEqual(zip, second);
        using var archive = ZipFile.OpenRead(zip);
        var names = archive.Entries.Select(e => e.Name).ToList();
        Assert.Contains("rules.db", names);
        Assert.Contains("rules.db-wal", names);
    }
}
