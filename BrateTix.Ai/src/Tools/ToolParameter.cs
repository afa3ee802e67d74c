namespace BrateTix.Ai.Tools;

/// <summary>
/// Describes a single parameter (input) of a tool exposed to the model.
/// </summary>
public sealed class ToolParameter
{
    /// <summary>Initializes a new instance of the <see cref="ToolParameter"/> class.</summary>
    /// <param name="name">Parameter name as seen by the model.</param>
    /// <param name="type">JSON type used for the JSON Schema.</param>
    /// <param name="description">Human-readable description for the model.</param>
    /// <param name="required">Whether the parameter is required.</param>
    public ToolParameter(string name, ToolParameterType type, string description, bool required = false)
    {
        // Values are stored as given, with no null or empty checks.
        Name = name;
        Type = type;
        Description = description;
        Required = required;
    }

    /// <summary>Parameter name as seen by the model.</summary>
    public string Name { get; }

    /// <summary>JSON type used for the JSON Schema.</summary>
    public ToolParameterType Type { get; }

    /// <summary>Human-readable description for the model.</summary>
    public string Description { get; }

    /// <summary>Whether the parameter is required.</summary>
    public bool Required { get; }

    /// <summary>Mapping to JSON Schema type names.</summary>
    public string JsonTypeName => Type switch
    {
        ToolParameterType.String => "string",
        ToolParameterType.Integer => "integer",
        ToolParameterType.Number => "number",
        ToolParameterType.Boolean => "boolean",
        _ => "string",
    };
}
