using Microsoft.Data.Sqlite;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace BrateTix.Model;

/// <summary>
/// Creates a new database or upgrades an existing one. Re-running is meant to leave an up-to-date
/// database unchanged, so every step must tolerate running against a database it already touched.
/// </summary>
public static class DatabaseInitializer
{
    private static readonly string SchemaResourceName = "BrateTix.Model.Database.schema.sql";

    public static void EnsureCreated(string databasePath)
    {
        using var connection = new SqliteConnection($"Data Source={databasePath}");
        connection.Open();
        using var pragmaCommand = connection.CreateCommand();
        // WAL journaling is a persistent property of the database file, so it only needs setting
        // once but is harmless to repeat.
        pragmaCommand.CommandText = "PRAGMA journal_mode=WAL;";
        pragmaCommand.ExecuteNonQuery();

        // Apply the canonical (fresh) schema first – it is idempotent.
        string schemaSql = LoadEmbeddedResource(SchemaResourceName);
        using var schemaCommand = connection.CreateCommand();
        schemaCommand.CommandText = schemaSql;
        schemaCommand.ExecuteNonQuery();

        // Then apply any delta migrations so that existing databases are upgraded.
        ApplyMigrations(connection);
        // Runs after migrations because it relies on the version tables and columns that migration
        // 004 may have just added.
        BackfillRuleVersions(connection);
    }

    private static void BackfillRuleVersions(SqliteConnection connection)
    {
        var versionStore = new RuleVersionStore(connection);
        versionStore.BackfillInitialVersions();
    }

    private static void ApplyMigrations(SqliteConnection connection)
    {
        // Ensure the migrations tracking table exists.
        using var cmd = connection.CreateCommand();
        // The migration names recorded here decide which scripts are skipped on later runs, so
        // renaming a script file makes it run again.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS __migrations (
                name       TEXT PRIMARY KEY,
                applied_at TEXT NOT NULL DEFAULT (datetime('now'))
            );
            """;
        cmd.ExecuteNonQuery();

        // Enumerate embedded migration scripts, ordered by name.
        var assembly = typeof(DatabaseInitializer).Assembly;
        // Ordering is by ordinal resource name, so the numeric prefixes must keep the same width:
        // "010_x" would sort before "002_y" only if written as "10_x".
        var migrationResources = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("BrateTix.Model.Database.migrations.") && n.EndsWith(".sql"))
            .OrderBy(n => n)
            .ToList();

        foreach (string resourceName in migrationResources)
        {
            // Short name: "001_add_is_deleted.sql"
            string shortName = resourceName["BrateTix.Model.Database.migrations.".Length..];

            using var checkCmd = connection.CreateCommand();
            checkCmd.CommandText = "SELECT 1 FROM __migrations WHERE name = @name";
            checkCmd.Parameters.AddWithValue("@name", shortName);
            // A recorded migration is never re-checked or re-run, even if its effect was later
            // removed by hand.
            if (checkCmd.ExecuteScalar() is not null)
                continue;

            // Migration may already be reflected in the baseline schema.sql.
            // In that case just record it as applied without executing any SQL.
            if (IsMigrationAlreadyApplied(connection, shortName))
            {
                MarkMigrationApplied(connection, shortName);
                continue;
            }

            // A migration not listed in IsMigrationAlreadyApplied is always executed against a
            // fresh baseline, so its SQL must not fail if the schema already holds the change.
            string sql = LoadEmbeddedResource(resourceName);

            using var applyCmd = connection.CreateCommand();
            applyCmd.CommandText = sql;
            // No transaction wraps the script and its record; if the script fails partway, nothing
            // is recorded and the next run retries from the start of that script.
            applyCmd.ExecuteNonQuery();

            MarkMigrationApplied(connection, shortName);
        }
    }

    private static void MarkMigrationApplied(SqliteConnection connection, string shortName)
    {
        using var insertCmd = connection.CreateCommand();
        // OR IGNORE keeps a second recording of the same name from throwing on the primary key.
        insertCmd.CommandText = "INSERT OR IGNORE INTO __migrations (name) VALUES (@name)";
        insertCmd.Parameters.AddWithValue("@name", shortName);
        insertCmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns true when the migration's effect is already present in the current
    /// schema (i.e. the baseline schema.sql already contains the change, so we
    /// just need to stamp it as applied rather than executing the SQL).
    /// </summary>
    private static bool IsMigrationAlreadyApplied(SqliteConnection connection, string shortName)
    {
        // Each migration may be keyed by (a) the column it adds or (b) the table
        // it creates; a fresh install will already have the effect in the schema.
        return shortName switch
        {
            "001_add_is_deleted.sql" =>
                HasColumn(connection, "patch_rules", "is_deleted"),

            "002_drop_operation_description.sql" =>
                // Migration removes the column – effect already achieved if it's gone.
                !HasColumn(connection, "patch_operations", "description"),

            "003_rename_image_to_document.sql" =>
                // Effect is achieved if the document column exists and the image column doesn't.
                HasColumn(connection, "patch_rules", "document") &&
                !HasColumn(connection, "patch_rules", "image"),

            "004_add_rule_versions.sql" =>
                HasColumn(connection, "patch_rules", "version") &&
                TableExists(connection, "patch_rule_versions"),

            "005_add_auth_tables.sql" =>
                TableExists(connection, "application_users") &&
                TableExists(connection, "file_downloads"),

            _ => false
        };
    }

    private static bool HasColumn(SqliteConnection connection, string table, string column)
    {
        // PRAGMA table_info cannot receive the table name as a bound parameter.
        // The table name comes exclusively from hard-coded literals in the switch expression above.
        using var cmd = connection.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table});";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Column 1 of table_info rows is the column name; SQLite names are case-insensitive,
            // hence the ignore-case match.
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // A missing table yields no rows and therefore false, not an error.
        return false;
    }

    private static bool TableExists(SqliteConnection connection, string table)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=@name LIMIT 1";
        cmd.Parameters.AddWithValue("@name", table);
        return cmd.ExecuteScalar() is not null;
    }

    private static string LoadEmbeddedResource(string name)
    {
        var assembly = typeof(DatabaseInitializer).Assembly;
        // Resource names are the default namespace plus the folder path with dots, so moving
        // schema.sql changes the name it must be looked up by.
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Embedded resource '{name}' not found.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
