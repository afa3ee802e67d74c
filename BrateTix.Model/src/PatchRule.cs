/*
 * Describes a rule: its brand, feature and variant, an optional document, and a required list of
 * operations.
 */
namespace BrateTix.Model;

public sealed class PatchRule
{
    public long Id { get; init; }
    public required string Brand { get; init; }
    public required string Feature { get; init; }
    public required string Variant { get; init; }
    public PatchDocument? Document { get; init; }
    public required IReadOnlyList<PatchOperation> Operations { get; init; }
}
