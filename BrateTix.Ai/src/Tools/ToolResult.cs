namespace BrateTix.Ai.Tools;

/// <summary>
/// Result of a tool invocation. Either a plain-string content payload (returned to the
/// model as the <c>role=tool</c> message) or an error description that the model can
/// react to on its next turn.
/// </summary>
public sealed class ToolResult
{
    /// <summary>
    /// Private so results can only be built through Success or Error, which keeps IsError
    /// consistent with Content.
    /// </summary>
    private ToolResult(bool isError, string content)
    {
        IsError = isError;
        Content = content;
    }

    /// <summary>Whether the invocation failed (the model should treat this as an in-band error).</summary>
    public bool IsError { get; }

    /// <summary>JSON payload (success) or human-readable error message (failure).</summary>
    public string Content { get; }

    /// <summary>Success result with the given payload.</summary>
    public static ToolResult Success(string content) => new(false, content);

    /// <summary>Failure result with the given message.</summary>
    public static ToolResult Error(string message) => new(true, message);
}
