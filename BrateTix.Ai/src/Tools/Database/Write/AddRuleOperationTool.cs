/*
 * Inserts one patch operation into the rule identified by brand, feature and variant, either at a
 * given position or at the end. Execute loads the rule, clones its operation list, builds the new
 * operation from the arguments and validates the position. A dry run describes the planned
 * insertion without writing, while a real run inserts into the clone and hands the whole list to
 * UpdateOperations. The schema combines the rule identity, the optional index, the shared
 * operation fields from OperationArgsBuilder and a dryRun flag.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BrateTix.Model;

namespace BrateTix.Ai.Tools.Database.Write;

public sealed class AddRuleOperationTool : WriteToolBase
{
    /// <summary>
    /// Built once per instance; dryRun is appended by BuildParameters itself instead of through
    /// WithDryRun.
    /// </summary>
    public override IReadOnlyList<ToolParameter> Parameters { get; } = BuildParameters();

    public AddRuleOperationTool(Func<IPatchRepository> repositoryFactory) : base(repositoryFactory) { }

    public override string Name => "add_rule_operation";

    public override string Description =>
        "Insert a new patch operation into a rule. If 'index' is omitted the operation is appended; " +
        "otherwise it is inserted at that 0-based position (existing items shift right). " +
        "Always run with dryRun=true first.";

    private static IReadOnlyList<ToolParameter> BuildParameters()
    {
        var list = new List<ToolParameter>
        {
            new("brand",   ToolParameterType.String,  "Brand name.",   required: true),
            new("feature", ToolParameterType.String,  "Feature name.", required: true),
            new("variant", ToolParameterType.String,  "Variant name.", required: true),
            new("index",   ToolParameterType.Integer, "Optional 0-based insertion index. Append if omitted."),
        };
        list.AddRange(OperationArgsBuilder.ParameterSchema);
        list.Add(new ToolParameter(
            "dryRun",
            ToolParameterType.Boolean,
            "If true, only preview the change without writing. Defaults to true."));
        return list;
    }

    protected override ToolResult Execute(IPatchRepository repo, JsonElement arguments, bool dryRun)
    {
        var brand   = GetString(arguments, "brand",   required: true);
        var feature = GetString(arguments, "feature", required: true);
        var variant = GetString(arguments, "variant", required: true);
        var rule    = RuleEditorHelpers.LoadActiveRule(repo, brand, feature, variant);

        // Edits go into the clone so the loaded rule's list stays as it was; the dry run still
        // reports the original count from rule.Operations.
        var current = RuleEditorHelpers.CloneOperations(rule.Operations);
        var op      = OperationArgsBuilder.Build(arguments);

        // An index that is absent, null or undefined means append, so with 3 existing operations
        // insertAt becomes 3. Any other value is read through GetInt32.
        int insertAt = arguments.ValueKind == JsonValueKind.Object
                       && arguments.TryGetProperty("index", out var idxEl)
                       && idxEl.ValueKind != JsonValueKind.Null
                       && idxEl.ValueKind != JsonValueKind.Undefined
            ? GetInt32(arguments, "index", required: true, defaultValue: 0)
            : current.Count;

        // The upper bound is inclusive because inserting at Count appends: with 3 operations, 0 to
        // 3 are valid and 4 throws.
        if (insertAt < 0 || insertAt > current.Count)
            throw new ArgumentOutOfRangeException("insertAt", $"Index {insertAt} is outside [0, {current.Count}].");

        if (dryRun)
        {
            return JsonDryRun(new
            {
                wouldChange   = true,
                brand,
                feature,
                variant,
                currentOperationsCount = rule.Operations.Count,
                willBeInsertedAt       = insertAt,
                newOperation           = PatchOperationSerializer.Describe(op),
            });
        }

        current.Insert(insertAt, op);
        // The whole list is written back, not just the new entry.
        repo.UpdateOperations(rule.Id, current);
        return JsonOk(new
        {
            wouldChange = false,
            brand,
            feature,
            variant,
            insertedAt = insertAt,
            newCount   = current.Count,
        });
    }
}
