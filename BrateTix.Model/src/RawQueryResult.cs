using System.Collections.Generic;

namespace BrateTix.Model;

/// <summary>
/// Bounded result of an arbitrary read-only SQL query. Returned by
/// <see cref="IPatchRepository.QuerySql"/> for the query_sql tool.
/// </summary>
/// <param name="Columns">
/// Column names in projection order. Empty when the SQL produced no
/// SELECT (or PRAGMA) statement — INSERT / UPDATE / DELETE / DDL all
/// land here with zero rows.
/// </param>
/// <param name="Rows">
/// Row values. Each inner array has the same length as <paramref name="Columns"/>;
/// values are CLR-typed by the connector (long / double / string / byte[] / null).
/// May be truncated — see <paramref name="Truncated"/>.
/// </param>
/// <param name="Truncated">
/// True when the query produced more rows than the caller's cap allowed
/// and the underlying reader was abandoned after the cap was reached.
/// False when every result row was materialised.
/// </param>
public sealed record RawQueryResult(
    IReadOnlyList<string> Columns,
    IReadOnlyList<object?[]> Rows,
    bool Truncated);
