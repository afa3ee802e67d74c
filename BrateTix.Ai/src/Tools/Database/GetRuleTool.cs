/*
 * Looks up a single rule by brand, feature and variant and returns it as a JSON result. The result
 * holds the rule's identity fields, a small document summary, the operation count and each
 * operation. PatchOperationSerializer turns each operation into an anonymous object with its byte
 * arrays as uppercase hex. Work runs synchronously and is wrapped in completed tasks, and a
 * missing rule becomes a JSON error result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrateTix.Model;

namespace BrateTix.Ai.Tools.Database;

/// <summary>
/// Looks up one rule by brand, feature and variant and returns it with its operations decoded into
/// a readable form. Only document metadata is returned, never the document bytes.
/// </summary>
public sealed class GetRuleTool : AgentToolBase
{
    private readonly Func<IPatchRepository> _repositoryFactory;

    public override IReadOnlyList<ToolParameter> Parameters { get; } = new[]
    {
        new ToolParameter("brand",   ToolParameterType.String, "Vehicle brand name.",  required: true),
        new ToolParameter("feature", ToolParameterType.String, "Feature name.",       required: true),
        new ToolParameter("variant", ToolParameterType.String, "Variant name.",       required: true),
    };

    public GetRuleTool(Func<IPatchRepository> repositoryFactory)
    {
        // A null factory fails here at construction, so ExecuteCoreAsync can call it without a
        // check.
        _repositoryFactory = repositoryFactory ?? throw new ArgumentNullException(nameof(repositoryFactory));
    }

    public override string Name => "get_rule";

    public override string Description =>
        "Return a patch rule (brand + feature + variant) including the list of operations and basic document metadata.";

    /// <summary>
    /// All three identity values must be supplied. One repository is taken per call, and its rule
    /// feeds both the document summary and the operation list.
    /// </summary>
    protected override Task<ToolResult> ExecuteCoreAsync(JsonElement arguments, CancellationToken cancellationToken)
    {
        var brand   = GetString(arguments, "brand",   required: true);
        var feature = GetString(arguments, "feature", required: true);
        var variant = GetString(arguments, "variant", required: true);

        // A new repository is taken from the factory on every call rather than held by the tool.
        var rule = _repositoryFactory().GetRule(brand, feature, variant);
        // The error message echoes the three values asked for, so a caller can see which
        // combination had no rule.
        if (rule is null)
            return Task.FromResult<ToolResult>(JsonError($"Rule not found for {brand} / {feature} / {variant}."));

        // With no document, the document field is null. A document whose Data is null reports size
        // 0, the same as an empty one.
        var doc = rule.Document is null ? null : new
        {
            mimeType = rule.Document.MimeType,
            size     = rule.Document.Data?.Length ?? 0,
        };

        // operationsCount always equals the length of operations, because DescribeAll produces
        // exactly one entry per operation.
        return Task.FromResult<ToolResult>(JsonOk(new
        {
            id        = rule.Id,
            brand     = rule.Brand,
            feature   = rule.Feature,
            variant   = rule.Variant,
            document  = doc,
            operationsCount = rule.Operations.Count,
            operations      = PatchOperationSerializer.DescribeAll(rule.Operations),
        }));
    }
}

/// <summary>
/// Turns patch operations into anonymous objects for JSON output. Every byte array becomes an
/// uppercase hex string, so binary values reach the agent as readable text.
/// </summary>
internal static class PatchOperationSerializer
{
    /// <summary>
    /// The switch picks a case by the operation's runtime type. A subtype with no case falls
    /// through to an object that carries only its type name as kind, so its fields are not
    /// returned.
    /// </summary>
    public static object Describe(PatchOperation op) => op switch
    {
        FillOperation f => new
        {
            kind   = "fill",
            offset = f.Offset,
            length = f.Length,
            pattern = Convert.ToHexString(f.Pattern),
        },
        FillRangeOperation fr => new
        {
            kind        = "fill_range",
            startOffset = fr.StartOffset,
            endOffset   = fr.EndOffset,
            pattern     = Convert.ToHexString(fr.Pattern),
        },
        WriteOperation w => new
        {
            kind   = "write",
            offset = w.Offset,
            data   = Convert.ToHexString(w.Data),
        },
        AssertBytesOperation a => new
        {
            kind     = "assert_bytes",
            offset   = a.Offset,
            expected = Convert.ToHexString(a.Expected),
        },
        AssertFileSizeOperation s => new
        {
            kind = "assert_file_size",
            min  = s.Min,
            max  = s.Max,
        },
        ReplaceByValueOperation r => new
        {
            kind         = "replace_by_value",
            oldBytes     = Convert.ToHexString(r.OldBytes),
            newBytes     = Convert.ToHexString(r.NewBytes),
            replaceAll   = r.ReplaceAll,
            rangeStart   = r.RangeStart,
            rangeEnd     = r.RangeEnd,
        },
        CopyBlockOperation c => new
        {
            kind         = "copy_block",
            sourceStart  = c.SourceStart,
            sourceEnd    = c.SourceEnd,
            targetOffset = c.TargetOffset,
        },
        ReadBytesOperation rb => new
        {
            kind   = "read_bytes",
            offset = rb.Offset,
            length = rb.Length,
        },
        AssertAsciiPhraseOperation ap => new
        {
            kind        = "assert_ascii_phrase",
            phrase      = ap.Phrase,
            shouldExist = ap.ShouldExist,
        },
        _ => new { kind = op.GetType().Name }
    };

    /// <summary>
    /// Order is kept, so entry i describes ops[i]. Callers can use these indexes with the insert
    /// and move tools.
    /// </summary>
    public static List<object> DescribeAll(IReadOnlyList<PatchOperation> ops)
    {
        // The list is sized to the input count up front, so it never has to grow while filling.
        var result = new List<object>(ops.Count);
        foreach (var op in ops) result.Add(Describe(op));
        return result;
    }
}
