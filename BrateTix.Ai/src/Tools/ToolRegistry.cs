using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrateTix.Ai.Tools;

/// <summary>
/// In-memory map of <see cref="IAgentTool.Name"/> → <see cref="IAgentTool"/>.
/// Exposes the tools public so callers can build a tool-schema document
/// (for the remote model) or invoke a tool by name.
/// </summary>
public sealed class ToolRegistry
{
    /// <summary>
    /// Ordinal comparison makes names case-sensitive, so "Fs_Stat" and "fs_stat" are different
    /// tools.
    /// </summary>
    private readonly Dictionary<string, IAgentTool> _tools = new(StringComparer.Ordinal);

    /// <summary>All currently registered tools, in insertion order.</summary>
    public IReadOnlyCollection<IAgentTool> Tools => new ReadOnlyCollection<IAgentTool>(new List<IAgentTool>(_tools.Values));

    /// <summary>Registers a tool. Throws if a tool with the same name is already registered.</summary>
    public ToolRegistry Register(IAgentTool tool)
    {
        if (tool is null)
        {
            throw new ArgumentNullException(nameof(tool));
        }

        // Checked before Add so a duplicate gives a message naming the tool instead of the
        // dictionary's generic one.
        if (_tools.ContainsKey(tool.Name))
        {
            throw new InvalidOperationException($"Tool '{tool.Name}' is already registered.");
        }

        _tools.Add(tool.Name, tool);
        // Returns the registry so registrations can be chained.
        return this;
    }

    /// <summary>Looks up a registered tool by name. Returns <c>false</c> when not found.</summary>
    public bool TryGet(string name, out IAgentTool? tool) => _tools.TryGetValue(name, out tool);

    /// <summary>Invokes the tool with the given JSON arguments. Returns an error result for unknown tools.</summary>
    public Task<ToolResult> InvokeAsync(string name, JsonElement arguments, CancellationToken cancellationToken)
    {
        if (!_tools.TryGetValue(name, out var tool))
        {
            // An unknown name comes back as an in-band error result rather than an exception, so
            // the model can retry.
            return Task.FromResult(ToolResult.Error($"Unknown tool '{name}'."));
        }
        return tool.ExecuteAsync(arguments, cancellationToken);
    }
}
