using System.Collections.Generic;

namespace BrateTix.Model;

/// <summary>
/// Pure-data snapshot of a BC2 rule's editable state, as it lives in
/// BrateTix.db. Returned by
/// <see cref="ICoreDatabase.GetRuleSnapshot(string, string, string)"/>
/// and consumed by <see cref="ICoreDatabase.ReplaceRule"/>, so the
/// editor can deep-clone a rule out of the live cache, mutate the
/// copy, and persist it atomically without exposing the internal
/// ulong seqIndex handles that Core uses for dependency tracking.
/// </summary>
/// <param name="Brand">Rule brand code.</param>
/// <param name="Feature">Rule feature ordinal as a string (Core's DB type).</param>
/// <param name="Variant">Rule variant code.</param>
/// <param name="OperationJson">
/// One JSON object per operation, in execution order. Uses Core's
/// canonical 1.0.34 property casing (<c>offsetHex</c>, <c>size</c>,
/// <c>replacementHex</c>, <c>specificOffset</c>, <c>singleBytes</c>,
/// <c>modPath</c>, <c>applyMatchingLabel</c>) so callers can plug it
/// straight into INSERT_OPERATION's <c>$json</c> parameter, which
/// uses <c>json_extract($json, '$.offsetHex')</c> directly.
/// </param>
/// <param name="DocumentSha256">
/// Lowercase hex SHA-256 of the supporting document, or null when
/// none is attached (or the rule was saved with Keep-existing).
/// </param>
/// <param name="DocumentMime">
/// MIME type of the supporting document, or null when none attached.
/// </param>
/// <param name="DocumentSizeBytes">
/// Compressed-bytes footprint of the supporting document, or null
/// when none attached.
/// </param>
public sealed record RuleSnapshot(
    string Brand,
    string Feature,
    string Variant,
    IReadOnlyList<string> OperationJson,
    string? DocumentSha256,
    string? DocumentMime,
    long? DocumentSizeBytes);
