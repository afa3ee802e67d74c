/*
 * Turns the flat JSON argument object of an operation-editing tool into one PatchOperation. The
 * "type" string picks the record to build, and each record pulls only the fields it needs through
 * small readers that treat absent and JSON-null properties alike. Integers may arrive as JSON
 * numbers, decimal strings or "0x" hex strings, booleans as JSON booleans or "true"/"false"
 * strings, and byte data as hex text. A missing required field, or a value that fails to parse,
 * surfaces as an exception rather than a default value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using BrateTix.Model;

namespace BrateTix.Ai.Tools.Database.Write;

/// <summary>
/// Builds <see cref="PatchOperation"/> instances from model-supplied JSON tool arguments.
/// Shared by AddRuleOperation and ReplaceRuleOperation.
/// </summary>
internal static class OperationArgsBuilder
{
    /// <summary>Tool parameter schema for operation-building tools.</summary>
    public static IReadOnlyList<ToolParameter> ParameterSchema { get; } =
    [
        new("type", ToolParameterType.String,
            "Operation kind. One of: fill, fill_range, write, assert_bytes, assert_file_size, replace_by_value, copy_block, read_bytes, assert_ascii_phrase.",
            required: true),
        new("offset", ToolParameterType.Integer,
            "Byte offset (fill, write, assert_bytes, read_bytes).", required: false),
        new("length", ToolParameterType.Integer,
            "Byte length (fill, read_bytes).", required: false),
        new("pattern", ToolParameterType.String,
            "Hex pattern (fill, fill_range).", required: false),
        new("data", ToolParameterType.String,
            "Hex data to write (write).", required: false),
        new("expected", ToolParameterType.String,
            "Hex bytes expected (assert_bytes).", required: false),
        new("oldBytes", ToolParameterType.String,
            "Hex bytes to find (replace_by_value).", required: false),
        new("newBytes", ToolParameterType.String,
            "Hex replacement (replace_by_value).", required: false),
        new("replaceAll", ToolParameterType.Boolean,
            "Replace every occurrence (replace_by_value).", required: false),
        new("rangeStart", ToolParameterType.Integer,
            "Range start (replace_by_value).", required: false),
        new("rangeEnd", ToolParameterType.Integer,
            "Range end (replace_by_value).", required: false),
        new("startOffset", ToolParameterType.Integer,
            "Range start (fill_range).", required: false),
        new("endOffset", ToolParameterType.Integer,
            "Range end inclusive (fill_range).", required: false),
        new("sourceStart", ToolParameterType.Integer,
            "Source start (copy_block).", required: false),
        new("sourceEnd", ToolParameterType.Integer,
            "Source end inclusive (copy_block).", required: false),
        new("targetOffset", ToolParameterType.Integer,
            "Target offset (copy_block).", required: false),
        new("min", ToolParameterType.Integer,
            "Minimum file size (assert_file_size).", required: false),
        new("max", ToolParameterType.Integer,
            "Maximum file size (assert_file_size).", required: false),
        new("phrase", ToolParameterType.String,
            "ASCII phrase (assert_ascii_phrase).", required: false),
        new("shouldExist", ToolParameterType.Boolean,
            "Whether the phrase must exist (assert_ascii_phrase).", required: false),
    ];

    /// <summary>Constructs a <see cref="PatchOperation"/> from tool arguments.</summary>
    public static PatchOperation Build(JsonElement args)
    {
        // A missing, null or non-string "type" all give this error; matching below is exact and
        // case-sensitive, so "Fill" is an unknown type.
        var type = GetString(args, "type")
                   ?? throw new ArgumentException("Missing required parameter 'type'.");

        // Length fields go through a checked int cast, so a value above int.MaxValue throws
        // OverflowException instead of wrapping. Optional fields take defaults here: replaceAll is
        // false and shouldExist is true, while min, max, rangeStart and rangeEnd stay null when
        // absent.
        return type switch
        {
            "fill" => new FillOperation(
                Offset: RequireInt64(args, "offset"),
                Length: checked((int)RequireInt64(args, "length")),
                Pattern: RequireHex(args, "pattern")),
            "fill_range" => new FillRangeOperation(
                StartOffset: RequireInt64(args, "startOffset"),
                EndOffset: RequireInt64(args, "endOffset"),
                Pattern: RequireHex(args, "pattern")),
            "write" => new WriteOperation(
                Offset: RequireInt64(args, "offset"),
                Data: RequireHex(args, "data")),
            "assert_bytes" => new AssertBytesOperation(
                Offset: RequireInt64(args, "offset"),
                Expected: RequireHex(args, "expected")),
            "assert_file_size" => new AssertFileSizeOperation(
                Min: OptionalInt64(args, "min"),
                Max: OptionalInt64(args, "max")),
            "replace_by_value" => new ReplaceByValueOperation(
                OldBytes: RequireHex(args, "oldBytes"),
                NewBytes: RequireHex(args, "newBytes"),
                ReplaceAll: OptionalBool(args, "replaceAll") ?? false,
                RangeStart: OptionalInt64(args, "rangeStart"),
                RangeEnd: OptionalInt64(args, "rangeEnd")),
            "copy_block" => new CopyBlockOperation(
                SourceStart: RequireInt64(args, "sourceStart"),
                SourceEnd: RequireInt64(args, "sourceEnd"),
                TargetOffset: RequireInt64(args, "targetOffset")),
            "read_bytes" => new ReadBytesOperation(
                Offset: RequireInt64(args, "offset"),
                Length: checked((int)RequireInt64(args, "length"))),
            "assert_ascii_phrase" => new AssertAsciiPhraseOperation(
                Phrase: GetString(args, "phrase")
                        ?? throw new ArgumentException("Missing 'phrase'."),
                ShouldExist: OptionalBool(args, "shouldExist") ?? true),
            _ => throw new ArgumentException($"Unknown operation type: '{type}'."),
        };
    }

    /// <summary>
    /// Reports a property only when args is an object and the value is neither JSON null nor
    /// undefined, so {"offset": null} counts as absent; on false, prop is reset to default.
    /// </summary>
    private static bool TryGet(JsonElement args, string name, out JsonElement prop)
    {
        if (args.ValueKind == JsonValueKind.Object
            && args.TryGetProperty(name, out prop)
            && prop.ValueKind != JsonValueKind.Null
            && prop.ValueKind != JsonValueKind.Undefined)
        {
            return true;
        }

        prop = default;
        return false;
    }

    private static string? GetString(JsonElement args, string name)
    {
        if (!TryGet(args, name, out var v)) { return null; }
        // A present value that is not a JSON string, such as a number, yields null and so reads as
        // missing to callers.
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>
    /// Absent values throw here; present but unparseable values already throw inside OptionalInt64,
    /// with a different message.
    /// </summary>
    private static long RequireInt64(JsonElement args, string name)
        => OptionalInt64(args, name) ?? throw new ArgumentException($"Missing required integer '{name}'.");

    private static long? OptionalInt64(JsonElement args, string name)
    {
        if (!TryGet(args, name, out var v)) { return null; }
        // Numbers with a fraction, or outside the long range, fail TryGetInt64 and fall through to
        // the final throw.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n))
        {
            return n;
        }

        if (v.ValueKind == JsonValueKind.String)
        {
            var raw = v.GetString();
            // A blank string counts as absent, so an optional field given as "" stays null.
            if (string.IsNullOrWhiteSpace(raw)) { return null; }
            raw = raw.Trim();
            // Example: " 0x1F " trims to "0x1F", and the digits after the prefix parse as 31; "31"
            // takes the decimal path instead.
            if (raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(raw.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
            {
                return hex;
            }

            // NumberStyles.Integer permits a leading sign and surrounding whitespace, so "-8"
            // parses to -8.
            if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dec))
            {
                return dec;
            }
        }

        // Reached for any other value kind (boolean, object, array) or for a string that neither
        // parse accepts, such as "12abc".
        throw new ArgumentException($"Parameter '{name}' is not a valid integer.");
    }

    private static bool? OptionalBool(JsonElement args, string name)
    {
        if (!TryGet(args, name, out var v)) { return null; }
        if (v.ValueKind == JsonValueKind.True) { return true; }
        if (v.ValueKind == JsonValueKind.False) { return false; }
        // bool.TryParse ignores case and surrounding whitespace, so "TRUE" counts; "1" or "yes"
        // fall through to the throw.
        if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b))
        {
            return b;
        }

        throw new ArgumentException($"Parameter '{name}' is not a boolean.");
    }

    /// <summary>
    /// Non-string values read as missing through GetString, so hex data must be given as JSON text.
    /// </summary>
    private static byte[] RequireHex(JsonElement args, string name)
        => ParseHex(GetString(args, name)
                    ?? throw new ArgumentException($"Missing required hex string '{name}'."), name);

    private static byte[] ParseHex(string raw, string name)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new ArgumentException($"Hex string '{name}' is empty.");
        }

        // Every "0x" anywhere in the text is removed, along with spaces, dashes and underscores.
        // So "0xDE 0xAD", "DE-AD" and "de_ad" all reduce to four digits and yield the bytes 0xDE
        // and 0xAD.
        var clean = raw
            .Replace("0x", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal);

        // Digits are consumed in pairs, so "ABC" is rejected here instead of the last digit being
        // dropped or padded.
        if ((clean.Length & 1) != 0)
        {
            throw new ArgumentException($"Hex string '{name}' must have an even number of digits.");
        }

        var result = new byte[clean.Length / 2];
        for (var i = 0; i < result.Length; i++)
        {
            // Each pair becomes one byte; a non-hex character such as "G" makes byte.Parse throw
            // FormatException.
            result[i] = byte.Parse(clean.AsSpan(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        return result;
    }
}
