/*
 * Deletes one operation, by 0-based index, from the rule found by brand, feature and variant. The
 * base class supplies the repository and the dryRun flag. The operations are copied, so the index
 * check and the preview work on a list that is not the rule's own. Only a non-dry run writes the
 * shortened list back, in one UpdateOperations call.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BrateTix.Model;

namespace BrateTix.Ai.Tools.Database.Write;

/// <summary>
/// Tool that removes the operation at a given 0-based index from a rule.
/// Always supports dryRun. Requires user confirmation.
/// </summary>
public sealed class RemoveRuleOperationTool : WriteToolBase
{
    /// <summary>Initialises the tool.</summary>
    public RemoveRuleOperationTool(Func<IPatchRepository> repositoryFactory)
        : base(repositoryFactory)
    {
    }

    /// <inheritdoc />
    public override string Name => "remove_rule_operation";

    /// <inheritdoc />
    public override string Description =>
        "Remove the operation at the given 0-based index from a rule. Always run with dryRun=true first.";

    /// <inheritdoc />
    public override IReadOnlyList<ToolParameter> Parameters => WithDryRun(
        new ToolParameter("brand", ToolParameterType.String,
            "Brand name.", required: true),
        new ToolParameter("feature", ToolParameterType.String,
            "Feature name.", required: true),
        new ToolParameter("variant", ToolParameterType.String,
            "Variant name.", required: true),
        new ToolParameter("index", ToolParameterType.Integer,
            "0-based index to remove.", required: true));

    /// <inheritdoc />
    protected override ToolResult Execute(IPatchRepository repo, JsonElement arguments, bool dryRun)
    {
        var brand = GetString(arguments, "brand", required: true);
        var feature = GetString(arguments, "feature", required: true);
        var variant = GetString(arguments, "variant", required: true);
        var index = GetInt32(arguments, "index", required: true);

        // An unknown brand/feature/variant combination throws ArgumentException from the helper
        // before any index check.
        var rule = RuleEditorHelpers.LoadActiveRule(repo, brand, feature, variant);
        var ops = RuleEditorHelpers.CloneOperations(rule.Operations);

        // A rule with no operations fails every index; the message then shows the range as [0,
        // -1].
        if (index < 0 || index >= ops.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index),
                $"Index {index} is outside [0, {ops.Count - 1}].");
        }

        // The description is taken before removal, so both the preview and the applied result name
        // the operation that is removed.
        var removedDescription = PatchOperationSerializer.Describe(ops[index]);

        if (dryRun)
        {
            return JsonDryRun(new
            {
                dryRun = true, brand, feature, variant, index,
                removed = removedDescription,
                newOperationCount = ops.Count - 1
            });
        }

        // Example: with 3 operations, index 1 removes the second one; the preview predicts 2, and
        // after RemoveAt ops.Count is 2, so both results agree.
        ops.RemoveAt(index);
        repo.UpdateOperations(rule.Id, ops);

        return JsonOk(new
        {
            dryRun = false, brand, feature, variant, index,
            removed = removedDescription,
            newOperationCount = ops.Count
        });
    }
}
