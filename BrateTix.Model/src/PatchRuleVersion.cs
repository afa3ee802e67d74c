/*
 * Records one saved version of a rule, keyed by RuleId and Version, holding its names, document
 * fields, operations as JSON text, creation time, author and comment.
 */
namespace BrateTix.Model;

public sealed class PatchRuleVersion
{
    public long Id { get; init; }
    public long RuleId { get; init; }
    public int Version { get; init; }

    public string Brand { get; init; } = string.Empty;
    public string Feature { get; init; } = string.Empty;
    public string Variant { get; init; } = string.Empty;

    public string? DocumentSha256 { get; init; }
    public string? DocumentMime { get; init; }

    /// <summary>
    /// Defaults to an empty JSON array.
    /// </summary>
    public string OperationsJson { get; init; } = "[]";

    public DateTime CreatedAtUtc { get; init; }
    public string? Author { get; init; }
    public string Comment { get; init; } = string.Empty;
}
