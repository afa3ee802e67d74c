using System.Collections.Generic;

namespace BrateTix.Ai.Security;

/// <summary>
/// Per-tool permission entries: the lowest role that may call the tool and whether a call must be
/// confirmed. A tool without an entry is not allowed.
/// </summary>
public sealed class ToolPermissionPolicy
{
    private readonly Dictionary<string, (UserRole MinimumRole, bool RequireConfirmation)> _entries = new(System.StringComparer.Ordinal);

    /// <summary>Sets the tool's entry, replacing an earlier one.</summary>
    public ToolPermissionPolicy Allow(string toolName, UserRole minimumRole, bool requireConfirmation)
    {
        _entries[toolName] = (minimumRole, requireConfirmation);
        return this;
    }

    /// <summary>True when the tool has an entry and <paramref name="role"/> reaches its minimum role.</summary>
    public bool IsAllowed(string toolName, UserRole role) =>
        _entries.TryGetValue(toolName, out var entry) && role >= entry.MinimumRole;

    /// <summary>True when the tool's entry asks for confirmation.</summary>
    public bool RequiresConfirmation(string toolName) =>
        _entries.TryGetValue(toolName, out var entry) && entry.RequireConfirmation;
}
