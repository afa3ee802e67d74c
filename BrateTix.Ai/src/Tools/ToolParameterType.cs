namespace BrateTix.Ai.Tools;

/// <summary>JSON type of a <see cref="ToolParameter"/>.</summary>
public enum ToolParameterType
{
    String,
    Integer,
    Number,
    Boolean,
}
