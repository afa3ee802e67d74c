using System;
using System.Collections.Generic;
using System.Linq;
using BrateTix.Model;

namespace BrateTix.Ai.Tools.Database.Write;

/// <summary>Internal helpers shared by rule-operation tools.</summary>
internal static class RuleEditorHelpers
{
    /// <summary>Loads an existing rule or throws ArgumentException.</summary>
    public static PatchRule LoadActiveRule(
        IPatchRepository repo, string brand, string feature, string variant)
    {
        // Unknown brand, feature or variant combinations become an ArgumentException rather than a
        // null rule.
        return repo.GetRule(brand, feature, variant)
               ?? throw new ArgumentException(
                   $"Rule not found for {brand} / {feature} / {variant}.");
    }

    /// <summary>Returns a mutable copy of the operation list.</summary>
    public static List<PatchOperation> CloneOperations(IReadOnlyList<PatchOperation>? ops)
        => ops is null ? [] : ops.ToList();
}
