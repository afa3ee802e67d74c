/*
 * Removes every operation from an active rule through the shared write-tool flow, which passes in
 * a repository and the dryRun flag. The rule is loaded first and its current count is recorded. A
 * preview reports that count as what would be removed. An applied call writes an empty list in one
 * update.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BrateTix.Model;

namespace BrateTix.Ai.Tools.Database.Write;

/// <summary>
/// Empties a rule's operation list while leaving the rule row and its document in place.
/// </summary>
public sealed class ClearRuleOperationsTool : WriteToolBase
{
    public ClearRuleOperationsTool(Func<IPatchRepository> repositoryFactory) : base(repositoryFactory) { }

    public override string Name => "clear_rule_operations";

    public override string Description =>
        "Remove ALL operations from a rule. The rule itself and its document are preserved. " +
        "Always run with dryRun=true first.";

    /// <summary>
    /// The parameter list is rebuilt by WithDryRun on each access rather than stored once.
    /// </summary>
    public override IReadOnlyList<ToolParameter> Parameters => WithDryRun(new[]
    {
        new ToolParameter("brand",   ToolParameterType.String, "Brand name.",   required: true),
        new ToolParameter("feature", ToolParameterType.String, "Feature name.", required: true),
        new ToolParameter("variant", ToolParameterType.String, "Variant name.", required: true),
    });

    protected override ToolResult Execute(IPatchRepository repo, JsonElement arguments, bool dryRun)
    {
        var brand   = GetString(arguments, "brand",   required: true);
        var feature = GetString(arguments, "feature", required: true);
        var variant = GetString(arguments, "variant", required: true);
        var rule    = RuleEditorHelpers.LoadActiveRule(repo, brand, feature, variant);

        // The count is taken before any update, so the applied result can still report how many
        // were removed. A rule that already has no operations gives 0 and is still written.
        var removedCount = rule.Operations.Count;

        if (dryRun)
        {
            return JsonDryRun(new
            {
                wouldChange      = true,
                brand,
                feature,
                variant,
                currentCount     = removedCount,
                wouldRemoveCount = removedCount,
            });
        }

        // An empty list replaces the operations, so the rule itself is kept rather than deleted.
        repo.UpdateOperations(rule.Id, Array.Empty<PatchOperation>());
        // wouldChange is false once the change has been applied, which separates this result from
        // the preview.
        return JsonOk(new { wouldChange = false, brand, feature, variant, removedCount = removedCount });
    }
}
