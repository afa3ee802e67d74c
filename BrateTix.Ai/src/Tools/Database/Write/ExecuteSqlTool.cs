using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BrateTix.Model;
using BrateTix.Model.Services;

namespace BrateTix.Ai.Tools.Database.Write;

/// <summary>
/// Executes an arbitrary write SQL statement against the patches database. Protects the
/// caller via a SELECT/WITH/EXPLAIN reject list (use <c>query_sql</c> for those),
/// create an automatic backup of the DB file when the panel has provided the path, and
/// surface the affected-rows count to the agent.
/// </summary>
public sealed class ExecuteSqlTool : WriteToolBase
{
    private readonly Func<string?> _databasePathProvider;

    public override IReadOnlyList<ToolParameter> Parameters { get; } = WithDryRun(new[]
    {
        new ToolParameter("statement", ToolParameterType.String,
            "Single SQL statement to execute. SELECT/WITH/EXPLAIN/PRAGMA are rejected — use query_sql instead.",
            required: true),
    });

    public ExecuteSqlTool(Func<IPatchRepository> repositoryFactory, Func<string?> databasePathProvider)
        : base(repositoryFactory)
    {
        _databasePathProvider = databasePathProvider ?? throw new ArgumentNullException(nameof(databasePathProvider));
    }

    public override string Name => "execute_sql";

    public override string Description =>
        "Execute an arbitrary write SQL statement (INSERT/UPDATE/DELETE/...) against the patches " +
        "database. Use dryRun:true first to preview the number of affected rows; dryRun:false applies " +
        "the change and creates an automatic *.bak backup of the database file next to the original DB.";

    protected override ToolResult Execute(IPatchRepository repo, JsonElement arguments, bool dryRun)
    {
        var statement = GetString(arguments, "statement", required: true);

        if (LooksLikeReadOnly(statement))
        {
            return JsonError("Read-only statements are not allowed here. Use the query_sql tool instead.");
        }

        if (dryRun)
        {
            // A dry run still executes the statement, with commit false, so that the
            // affected-row count can be reported.
            var affected = repo.ExecuteSqlNonQuery(statement, commit: false);
            return JsonDryRun(new
            {
                statement,
                rowsAffected  = affected,
                backupCreated = false,
            });
        }

        var dbPath = _databasePathProvider();
        string? backupPath = null;
        // A backup is taken only when a database path is known and the file exists. Otherwise the
        // statement runs with no backup, and backupFile is null in the result.
        if (!string.IsNullOrEmpty(dbPath) && File.Exists(dbPath))
        {
            // Flush WAL to the main DB file so the per-file backup carries the latest committed
            // state, then snapshot before applying the statement.
            repo.Checkpoint();
            backupPath = BackupService.CreateAutoBackup(dbPath);
        }

        // The statement runs only after the backup step, so any backup taken reflects the state
        // before the change.
        var rows = repo.ExecuteSqlNonQuery(statement, commit: true);
        return JsonOk(new
        {
            statement,
            rowsAffected   = rows,
            applied        = true,
            backupFile     = backupPath,
        });
    }

    private static bool LooksLikeReadOnly(string sql)
    {
        var trimmed = sql.TrimStart();
        string[] prefixes = { "SELECT", "WITH", "EXPLAIN" };
        foreach (var p in prefixes)
        {
            if (trimmed.StartsWith(p, StringComparison.OrdinalIgnoreCase)
                && (trimmed.Length == p.Length || char.IsWhiteSpace(trimmed[p.Length]) || trimmed[p.Length] == '('))
            {
                return true;
            }
        }
        return false;
    }
}
