using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrateTix.Ai.Tools;

/// <summary>
/// Convenience base class: handles exception
/// → <see cref="ToolResult.Error(string)"/> mappings, plus a few argument-extraction
/// helpers that simplify derived tool implementations.
/// </summary>
public abstract class AgentToolBase : IAgentTool
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public abstract string Name { get; }

    public abstract string Description { get; }

    public abstract IReadOnlyList<ToolParameter> Parameters { get; }

    /// <summary>Derived classes implement the real work here. Do not catch exceptions — base does.</summary>
    protected abstract Task<ToolResult> ExecuteCoreAsync(JsonElement arguments, CancellationToken cancellationToken);

    /// <inheritdoc />
    /// <remarks>
    /// Cancellation is rethrown unchanged so the chat loop can break out cleanly.
    /// All other exceptions are translated into <see cref="ToolResult.Error(string)"/> so the
    /// model can react to them in-band.
    /// </remarks>
    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, CancellationToken cancellationToken)
    {
        // Tools are expected to let exceptions escape; this wrapper is the single place they turn
        // into results.
        try
        {
            return await ExecuteCoreAsync(arguments, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation must propagate so the caller stops, rather than becoming an error
            // message the model would answer.
            throw;
        }
        catch (Exception ex)
        {
            // Only the exception message goes back, prefixed with the tool name, for example
            // "fs_stat failed: ...".
            return ToolResult.Error($"{Name} failed: {ex.Message}");
        }
    }

    // ----------------------------------------------------------------------
    // Helpers for derived tools
    // ----------------------------------------------------------------------

    /// <summary>Serializes <paramref name="payload"/> to JSON and wraps it in a <see cref="ToolResult.Success"/>.</summary>
    protected static ToolResult JsonOk(object payload) =>
        ToolResult.Success(JsonSerializer.Serialize(payload, SerializerOptions));

    /// <summary>Returns <see cref="ToolResult.Error"/> with a JSON envelope: <c>{"error":"..."}</c>.</summary>
    protected static ToolResult JsonError(string message) =>
        ToolResult.Error(JsonSerializer.Serialize(new { error = message }, SerializerOptions));

    /// <summary>Reads a string argument or throws an <see cref="ArgumentException"/> when missing / wrong type.</summary>
    protected static string GetString(JsonElement args, string name, bool required = true)
    {
        if (TryGetProperty(args, name, out var prop) && prop.ValueKind == JsonValueKind.String)
        {
            // A string-kind element never yields null here; the fallback only keeps the return
            // non-nullable.
            return prop.GetString() ?? string.Empty;
        }
        if (required)
        {
            throw new ArgumentException($"Missing required string parameter '{name}'.");
        }
        return string.Empty;
    }

    /// <summary>Reads a string argument without throwing; returns null when missing.</summary>
    protected static string? GetOptionalString(JsonElement args, string name)
    {
        if (TryGetProperty(args, name, out var prop) && prop.ValueKind == JsonValueKind.String)
        {
            return prop.GetString();
        }
        return null;
    }

    /// <summary>
    /// Reads an integer argument. Accepts JSON numbers and strings (the latter parsed as
    /// decimal or hex with optional <c>0x</c> prefix). Throws when missing or unparseable.
    /// </summary>
    protected static long GetInt64(JsonElement args, string name, bool required = true, long defaultValue = 0L)
    {
        if (TryGetProperty(args, name, out var prop))
        {
            // A number too large for long, or one with a fraction, fails TryGetInt64 and is then
            // treated as missing.
            if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt64(out var n))
            {
                return n;
            }
            if (prop.ValueKind == JsonValueKind.String && TryParseLong(prop.GetString(), out var s))
            {
                return s;
            }
        }
        if (required)
        {
            // A present but unparseable value gets the same message as a missing one.
            throw new ArgumentException($"Missing required integer parameter '{name}'.");
        }
        return defaultValue;
    }

    /// <summary>Reads an int32 argument; see <see cref="GetInt64"/>.</summary>
    protected static int GetInt32(JsonElement args, string name, bool required = true, int defaultValue = 0)
        => checked((int)GetInt64(args, name, required, defaultValue));

    /// <summary>Reads a boolean argument.</summary>
    protected static bool GetBool(JsonElement args, string name, bool required = false, bool defaultValue = false)
    {
        if (TryGetProperty(args, name, out var prop))
        {
            switch (prop.ValueKind)
            {
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                // Accepts "true" or "False" in any case; a number such as 1 falls through to the
                // default or an exception.
                case JsonValueKind.String when bool.TryParse(prop.GetString(), out var b): return b;
            }
        }
        if (required)
        {
            throw new ArgumentException($"Missing required boolean parameter '{name}'.");
        }
        return defaultValue;
    }

    /// <summary>
    /// Parses a space-, dash-, or underscore-separated hex byte sequence (e.g. <c>"DE AD-BE_EF"</c> or <c>"0xDE 0xAD"</c>)
    /// into a byte array. Case-insensitive. Throws when the input is missing or has odd length.
    /// </summary>
    protected static byte[] GetHexBytes(JsonElement args, string name, bool required = true)
    {
        // When not required, a missing value becomes an empty string and so an empty array.
        var raw = GetString(args, name, required);
        return ParseHex(raw);
    }

    private static byte[] ParseHex(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<byte>();
        }

        // Drop common prefixes, separators, and whitespace.
        var cleaned = raw
            .Replace("0x", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal);

        // Odd length is checked after cleaning, so "DE A" becomes "DEA" and is rejected.
        if ((cleaned.Length & 1) != 0)
        {
            throw new ArgumentException($"Hex string must have an even number of digits: '{raw}'.");
        }

        var bytes = new byte[cleaned.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            // A non-hex pair such as "ZZ" throws FormatException, which the base wrapper turns
            // into an error result.
            bytes[i] = byte.Parse(cleaned.AsSpan(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
        return bytes;
    }

    private static bool TryGetProperty(JsonElement args, string name, out JsonElement prop)
    {
        // A non-object argument root, such as an array, means every parameter counts as missing.
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out prop))
        {
            // Treat explicit null as missing.
            return prop.ValueKind != JsonValueKind.Null && prop.ValueKind != JsonValueKind.Undefined;
        }
        prop = default;
        return false;
    }

    private static bool TryParseLong(string? value, out long result)
    {
        result = 0L;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // Hex style allows no sign, so "0x-1" fails; "0xFFFFFFFFFFFFFFFF" parses as -1.
            return long.TryParse(trimmed.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result);
        }

        return long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }
}
