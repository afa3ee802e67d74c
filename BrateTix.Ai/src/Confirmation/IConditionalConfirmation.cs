using System.Text.Json;

namespace BrateTix.Ai.Confirmation;

/// <summary>
/// A tool that needs the user's confirmation only for some arguments (for example, not for a dry run).
/// </summary>
public interface IConditionalConfirmation
{
    /// <summary>True when a call with these arguments must be confirmed before it runs.</summary>
    bool RequiresConfirmation(JsonElement arguments);
}
