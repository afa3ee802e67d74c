/*
 * Runs one SQL statement from the agent's arguments against the patch repository and returns the
 * result set as JSON, after two text checks that keep it to reads. ExecuteCoreAsync clamps the row
 * limit, refuses statements that fail IsReadOnly or match ContainsWriteKeyword, then asks a
 * freshly created repository for rows. SerializeRows turns byte array cells into hex before the
 * columns, rows, count and the repository's truncation flag are returned. All work is synchronous,
 * and the returned task is already completed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BrateTix.Model;

namespace BrateTix.Ai.Tools.Database;

public sealed class SqlQueryTool : AgentToolBase
{
    /// <summary>
    /// Invoked on every query, so each execution gets its repository from the factory rather than
    /// holding one.
    /// </summary>
    private readonly Func<IPatchRepository> _repositoryFactory;

    public override IReadOnlyList<ToolParameter> Parameters { get; } = new[]
    {
        new ToolParameter("query", ToolParameterType.String, "Single SQL statement to execute.", required: true),
        new ToolParameter("rowLimit", ToolParameterType.Integer, "Maximum rows to return (1..500, default 200)."),
    };

    public SqlQueryTool(Func<IPatchRepository> repositoryFactory)
    {
        _repositoryFactory = repositoryFactory ?? throw new ArgumentNullException(nameof(repositoryFactory));
    }

    public override string Name => "query_sql";

    public override string Description =>
        "Execute a read-only SQL statement (SELECT/WITH/EXPLAIN/PRAGMA) against the patches " +
        "database and return the result set. Limited to 500 rows per call.";

    /// <summary>
    /// Keywords accepted by IsReadOnly, matched case-insensitively at the start of the query after
    /// leading white space.
    /// </summary>
    private static readonly string[] AllowedPrefixes = { "SELECT", "WITH", "EXPLAIN", "PRAGMA" };

    protected override Task<ToolResult> ExecuteCoreAsync(JsonElement arguments, CancellationToken cancellationToken)
    {
        var query = GetString(arguments, "query", required: true);
        var rowLimit = GetInt32(arguments, "rowLimit", required: false, defaultValue: 200);
        // Out-of-range limits are clamped rather than rejected: 0 or -5 becomes 1, and 1000
        // becomes 500.
        if (rowLimit < 1) rowLimit = 1;
        if (rowLimit > 500) rowLimit = 500;

        if (!IsReadOnly(query))
        {
            return Task.FromResult<ToolResult>(JsonError(
                "Only read-only statements are allowed (must start with SELECT, WITH, EXPLAIN or PRAGMA). " +
                "Use the execute_sql tool for writes."));
        }

        // Reached only after the prefix check has passed, so a statement such as "SELECT 1; DELETE
        // FROM t" is refused here.
        if (ContainsWriteKeyword(query))
        {
            return Task.FromResult<ToolResult>(JsonError(
                "Statement appears to contain a write keyword (INSERT/UPDATE/DELETE/...). Use the execute_sql tool for writes."));
        }

        var result = _repositoryFactory().QuerySql(query, rowLimit);

        var rowsSerialized = SerializeRows(result.Rows);

        // rowsCount is the number of rows the repository returned, and truncated is passed through
        // from the repository rather than computed here.
        return Task.FromResult<ToolResult>(JsonOk(new
        {
            columns = result.Columns,
            rows    = rowsSerialized,
            rowsCount = result.Rows.Count,
            truncated = result.Truncated,
            rowLimit  = rowLimit,
        }));
    }

    private static bool IsReadOnly(string sql)
    {
        var trimmed = sql.TrimStart();
        foreach (var prefix in AllowedPrefixes)
        {
            if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // Must be a complete keyword (followed by whitespace or '(')
                if (trimmed.Length == prefix.Length
                    || char.IsWhiteSpace(trimmed[prefix.Length])
                    || trimmed[prefix.Length] == '(')
                    // A PRAGMA that assigns a value changes the database, so it is not read-only.
                    return prefix != "PRAGMA" || !trimmed.Contains('=');
            }
        }
        return false;
    }

    private static bool ContainsWriteKeyword(string sql)
    {
        // Crude: look for SQLite write statements anywhere in the query. This protects
        // against e.g. SELECT 1; INSERT INTO ... that could slip past the prefix check.
        var checks = new[] { " INSERT ", " UPDATE ", " DELETE ", " DROP ", " ALTER ", " CREATE ",
                             " REPLACE ", " ATTACH ", " DETACH ", " VACUUM ", " REINDEX ", " TRUNCATE " };
        // The query is padded with spaces so that a keyword at the very start or end still matches
        // the space-bounded patterns; any other white space and semicolons count as spaces too.
        var upper = " " + Regex.Replace(sql.ToUpperInvariant(), @"[\s;]", " ") + " ";
        // One match is enough: "select 1;drop table t" becomes " SELECT 1 DROP TABLE T ", which
        // contains " DROP ".
        foreach (var c in checks)
        {
            if (upper.Contains(c)) return true;
        }
        return false;
    }

    /// <summary>
    /// Copies each row into a new array, so the repository's arrays are left untouched. Byte array
    /// cells become uppercase hex strings, for example bytes 0x0A 0xFF become "0AFF", and all other
    /// values pass through unchanged.
    /// </summary>
    private static List<object?[]> SerializeRows(IReadOnlyList<object?[]> rows)
    {
        var list = new List<object?[]>(rows.Count);
        foreach (var row in rows)
        {
            var projected = new object?[row.Length];
            for (int i = 0; i < row.Length; i++)
            {
                projected[i] = row[i] is byte[] bytes ? Convert.ToHexString(bytes) : row[i];
            }
            list.Add(projected);
        }
        return list;
    }
}
