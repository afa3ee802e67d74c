/*
 * Moves one operation to a new position within the rule for a brand, feature and variant. Execute
 * loads and clones the operation list, checks both indexes against its count and treats equal
 * indexes as a noop. A dry run describes the operation that would move. A real run removes it,
 * reinserts it at toIndex in the shortened list and writes the whole list back through
 * UpdateOperations.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BrateTix.Model;

namespace BrateTix.Ai.Tools.Database.Write;

public sealed class MoveRuleOperationTool : WriteToolBase
{
    public MoveRuleOperationTool(Func<IPatchRepository> repositoryFactory) : base(repositoryFactory) { }

    public override string Name => "move_rule_operation";

    public override string Description =>
        "Move the operation at 'fromIndex' to 'toIndex' within a rule. " +
        "Always run with dryRun=true first.";

    public override IReadOnlyList<ToolParameter> Parameters => WithDryRun(new[]
    {
        new ToolParameter("brand",    ToolParameterType.String,  "Brand name.",    required: true),
        new ToolParameter("feature",  ToolParameterType.String,  "Feature name.",  required: true),
        new ToolParameter("variant",  ToolParameterType.String,  "Variant name.",  required: true),
        new ToolParameter("fromIndex", ToolParameterType.Integer, "Source 0-based index.", required: true),
        new ToolParameter("toIndex",   ToolParameterType.Integer, "Destination 0-based index (after removal of source).", required: true),
    });

    protected override ToolResult Execute(IPatchRepository repo, JsonElement arguments, bool dryRun)
    {
        var brand     = GetString(arguments, "brand",    required: true);
        var feature   = GetString(arguments, "feature",  required: true);
        var variant   = GetString(arguments, "variant",  required: true);
        var fromIndex = GetInt32(arguments, "fromIndex", required: true);
        var toIndex   = GetInt32(arguments, "toIndex",   required: true);
        var rule      = RuleEditorHelpers.LoadActiveRule(repo, brand, feature, variant);
        var current   = RuleEditorHelpers.CloneOperations(rule.Operations);

        // Both indexes must name an existing position, so a rule with no operations rejects every
        // call; with 4 operations the valid range is 0 to 3.
        if (fromIndex < 0 || fromIndex >= current.Count)
            throw new ArgumentOutOfRangeException("fromIndex", $"fromIndex {fromIndex} is outside [0, {current.Count - 1}].");
        if (toIndex < 0 || toIndex >= current.Count)
            throw new ArgumentOutOfRangeException("toIndex", $"toIndex {toIndex} is outside [0, {current.Count - 1}].");

        // Returned before the dryRun check, so a noop looks the same whether or not a dry run was
        // requested.
        if (fromIndex == toIndex)
        {
            return JsonOk(new
            {
                wouldChange = false,
                brand, feature, variant,
                fromIndex, toIndex,
                reason = "noop",
            });
        }

        if (dryRun)
        {
            var view = PatchOperationSerializer.Describe(current[fromIndex]);
            return JsonDryRun(new
            {
                wouldChange = true,
                brand, feature, variant,
                fromIndex, toIndex,
                operation = view,
            });
        }

        // toIndex applies after the removal: moving 0 to 2 in [A, B, C, D] gives [B, C, A, D].
        // Because toIndex is at most Count - 1, the insert position always fits the shortened
        // list.
        var op = current[fromIndex];
        current.RemoveAt(fromIndex);
        current.Insert(toIndex, op);
        repo.UpdateOperations(rule.Id, current);
        return JsonOk(new
        {
            wouldChange = false,
            brand, feature, variant,
            fromIndex, toIndex,
            operation = PatchOperationSerializer.Describe(op),
        });
    }
}
