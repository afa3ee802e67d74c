using System.Collections.Generic;

namespace BrateTix.Model;

/// <summary>
/// Pure-data snapshot of a BC2 rule's editable state, as it lives in
/// BrateTix.db. Built by <see cref="RuleVersionStore"/> from the live
/// rule or from a stored version and compared by
/// <see cref="RuleVersionDiffer.Diff"/>.
/// </summary>
/// <param name="Brand">Rule brand name.</param>
/// <param name="Feature">Rule feature name.</param>
/// <param name="Variant">Rule variant name.</param>
/// <param name="OperationJson">
/// One JSON object per operation, in execution order, as
/// <see cref="PatchOperationJson"/> writes it (<c>type</c>,
/// <c>offset</c>, <c>data_hex</c> …), so a live rule and a stored
/// version compare entry by entry.
/// </param>
/// <param name="DocumentSha256">
/// Uppercase hex SHA-256 of the supporting document, or null when
/// none is attached.
/// </param>
/// <param name="DocumentMime">
/// MIME type of the supporting document, or null when none attached.
/// </param>
/// <param name="DocumentSizeBytes">
/// Size in bytes of the supporting document, or null when none is
/// attached or the snapshot comes from a stored version.
/// </param>
public sealed record RuleSnapshot(
    string Brand,
    string Feature,
    string Variant,
    IReadOnlyList<string> OperationJson,
    string? DocumentSha256,
    string? DocumentMime,
    long? DocumentSizeBytes);
