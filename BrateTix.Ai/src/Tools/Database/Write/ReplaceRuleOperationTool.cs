/*
 * Swaps the operation at a 0-based index in one rule for a new operation built from the same
 * call's arguments. The parameter list joins the rule selectors and the index with
 * OperationArgsBuilder's schema, and Build reads only its own fields from the shared argument
 * object. A dry run returns descriptions of the old and new operation. Otherwise the edited copy
 * of the list is written back.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BrateTix.Model;

namespace BrateTix.Ai.Tools.Database.Write;

/// <summary>
/// Tool that replaces the operation at a given 0-based index in a rule with a new one.
/// Always supports dryRun. Requires user confirmation.
/// </summary>
public sealed class ReplaceRuleOperationTool : WriteToolBase
{
    /// <summary>Initialises the tool.</summary>
    public ReplaceRuleOperationTool(Func<IPatchRepository> repositoryFactory)
        : base(repositoryFactory)
    {
    }

    /// <inheritdoc />
    public override string Name => "replace_rule_operation";

    /// <inheritdoc />
    public override string Description =>
        "Replace the operation at the given 0-based index with a new one. Always run with dryRun=true first.";

    /// <inheritdoc />
    public override IReadOnlyList<ToolParameter> Parameters { get; } = BuildParameters();

    /// <summary>
    /// Called once per tool instance by the property initializer; the dryRun parameter is added by
    /// hand rather than through WithDryRun, with its own description text.
    /// </summary>
    private static IReadOnlyList<ToolParameter> BuildParameters()
    {
        var list = new List<ToolParameter>
        {
            new("brand", ToolParameterType.String, "Brand name.", required: true),
            new("feature", ToolParameterType.String, "Feature name.", required: true),
            new("variant", ToolParameterType.String, "Variant name.", required: true),
            new("index", ToolParameterType.Integer,
                "0-based index of the operation to replace.", required: true),
        };
        list.AddRange(OperationArgsBuilder.ParameterSchema);
        list.Add(new("dryRun", ToolParameterType.Boolean,
            "If true, only preview the change without writing. Defaults to true.", required: false));
        return list;
    }

    /// <inheritdoc />
    protected override ToolResult Execute(IPatchRepository repo, JsonElement arguments, bool dryRun)
    {
        var brand = GetString(arguments, "brand", required: true);
        var feature = GetString(arguments, "feature", required: true);
        var variant = GetString(arguments, "variant", required: true);
        var index = GetInt32(arguments, "index", required: true);

        var rule = RuleEditorHelpers.LoadActiveRule(repo, brand, feature, variant);
        var ops = RuleEditorHelpers.CloneOperations(rule.Operations);

        // The index is checked before the new operation is parsed, so an out-of-range index is
        // reported even when the operation fields are also bad.
        if (index < 0 || index >= ops.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index),
                $"Index {index} is outside [0, {ops.Count - 1}].");
        }

        // Fields such as brand and index sit in the same object, but Build ignores them; a bad or
        // missing "type" throws here before anything is written.
        var newOp = OperationArgsBuilder.Build(arguments);
        var oldDescription = PatchOperationSerializer.Describe(ops[index]);
        var newDescription = PatchOperationSerializer.Describe(newOp);

        if (dryRun)
        {
            return JsonDryRun(new
            {
                dryRun = true, brand, feature, variant, index,
                oldOperation = oldDescription,
                newOperation = newDescription
            });
        }

        // The copy is edited and the whole list is passed to UpdateOperations, so the other
        // operations keep their order.
        ops[index] = newOp;
        repo.UpdateOperations(rule.Id, ops);

        return JsonOk(new
        {
            dryRun = false, brand, feature, variant, index,
            oldOperation = oldDescription,
            newOperation = newDescription
        });
    }
}
