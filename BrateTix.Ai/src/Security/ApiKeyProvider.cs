using System;

namespace BrateTix.Ai.Security;

/// <summary>
/// Centralised API key retrieval. API keys are read from environment variables.
/// </summary>
public static class ApiKeyProvider
{
    /// <summary>Environment variable holding the Anthropic API key.</summary>
    public const string AnthropicEnvVar = "ANTHROPIC_API_KEY";

    /// <summary>Environment variable holding the OpenAI API key.</summary>
    public const string OpenAiEnvVar = "OPENAI_API_KEY";

    /// <summary>Returns the value of the given environment variable or throws.</summary>
    /// <param name="environmentVariableName">Name of the required environment variable.</param>
    /// <returns>Non-empty API key string.</returns>
    /// <exception cref="MissingApiKeyException">Thrown when the variable is empty or missing.</exception>
    public static string GetRequired(string environmentVariableName)
    {
        // Whitespace-only values count as missing, so a key of spaces is never returned.
        var value = Environment.GetEnvironmentVariable(environmentVariableName);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new MissingApiKeyException(environmentVariableName);
        }

        return value;
    }

    /// <summary>Returns the Anthropic API key or throws.</summary>
    public static string GetAnthropicKey() => GetRequired(AnthropicEnvVar);

    /// <summary>Returns the OpenAI API key or throws.</summary>
    public static string GetOpenAiKey() => GetRequired(OpenAiEnvVar);
}

/// <summary>Raised when a required API key environment variable is not set.</summary>
public sealed class MissingApiKeyException : Exception
{
    /// <summary>Initialises the exception with the missing variable name.</summary>
    public MissingApiKeyException(string environmentVariableName)
        : base($"Required API key environment variable '{environmentVariableName}' is not set or is empty.")
    {
        EnvironmentVariableName = environmentVariableName;
    }

    /// <summary>Name of the missing environment variable.</summary>
    public string EnvironmentVariableName { get; }
}
