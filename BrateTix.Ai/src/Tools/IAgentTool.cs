using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrateTix.Ai.Tools;

/// <summary>
/// A tool the model can call by <see cref="Name"/> with JSON arguments.
/// </summary>
public interface IAgentTool
{
    /// <summary>Name the model calls the tool by.</summary>
    string Name { get; }

    /// <summary>Human-readable description for the model.</summary>
    string Description { get; }

    /// <summary>The tool's parameters, for its JSON Schema.</summary>
    IReadOnlyList<ToolParameter> Parameters { get; }

    /// <summary>Runs the tool with the model-supplied arguments.</summary>
    Task<ToolResult> ExecuteAsync(JsonElement arguments, CancellationToken cancellationToken);
}
