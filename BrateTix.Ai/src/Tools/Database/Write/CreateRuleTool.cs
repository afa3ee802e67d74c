/*
 * Creates an empty rule for a brand, feature and variant, or restores a soft-deleted one with the
 * same identity. Execute first looks the rule up through GetRule; if one is found it returns a
 * noop with its id, whether or not dryRun is set. Otherwise a dry run only reports that a rule
 * would be created or restored, and a real run calls InsertOrRestoreRule and reports which of the
 * two happened.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BrateTix.Model;

namespace BrateTix.Ai.Tools.Database.Write;

public sealed class CreateRuleTool : WriteToolBase
{
    public CreateRuleTool(Func<IPatchRepository> repositoryFactory) : base(repositoryFactory) { }

    public override string Name => "create_rule";

    public override string Description =>
        "Create a new empty rule for the given brand+feature+variant. " +
        "If a soft-deleted rule with the same identity exists, it is restored instead. " +
        "Always run with dryRun=true first.";

    /// <summary>
    /// This getter builds a new parameter array each time it is read.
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

        var existing = repo.GetRule(brand, feature, variant);
        if (existing is not null)
        {
            return JsonOk(new
            {
                wouldChange = false,
                brand,
                feature,
                variant,
                state = "noop",
                reason = "Active rule already exists.",
                id = existing.Id,
            });
        }

        if (dryRun)
        {
            return JsonDryRun(new
            {
                wouldChange = true,
                brand,
                feature,
                variant,
                state      = "wouldCreateOrRestore",
            });
        }

        // The dry run cannot tell creation from restoration; only this restored flag says which
        // one took place.
        var (id, restored) = repo.InsertOrRestoreRule(brand, feature, variant);
        return JsonOk(new
        {
            wouldChange = false,
            brand,
            feature,
            variant,
            id          = id,
            state       = restored ? "restored" : "created",
        });
    }
}
