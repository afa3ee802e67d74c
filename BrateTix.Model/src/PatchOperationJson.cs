/*
 * Converts a list of patch operations to a compact JSON array and back, with one object per
 * operation tagged by a "type" string. Serialize maps each operation through ToNode and writes the
 * array. Deserialize parses the text, checks that it is an array of objects, and maps each object
 * through FromNode, keeping the list order. Byte payloads travel as hex strings through
 * Convert.ToHexString and Convert.FromHexString. Optional fields are written only when set, and a
 * missing key reads back as null or a default.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrateTix.Model;

/// <summary>
/// JSON (de)serialization for <see cref="PatchOperation"/>s. Every byte payload is encoded as upper-case hex.
///
/// Stable type discriminators:
///   fill, fill_range, write, assert_bytes, assert_file_size, replace_by_value,
///   copy_block, read_bytes, assert_ascii_phrase
/// </summary>
public static class PatchOperationJson
{
    /// <summary>
    /// One shared options instance with indentation off, so the whole array is written on a single
    /// line.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = false,
    };

    /// <summary>
    /// Output order matches the input list; an operation type with no case in ToNode throws
    /// PatchException before any string is returned.
    /// </summary>
    public static string Serialize(IReadOnlyList<PatchOperation> operations)
    {
        var array = new JsonArray();
        foreach (var op in operations)
        {
            array.Add(ToNode(op));
        }
        return array.ToJsonString(WriteOptions);
    }

    public static List<PatchOperation> Deserialize(string json)
    {
        // Null, empty or whitespace-only input gives an empty list instead of a parse error, just
        // as the "[]" that Serialize writes for an empty list does.
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        // Malformed text makes JsonNode.Parse throw; the JSON literal null parses to a null node,
        // which also fails this check and raises PatchException.
        if (JsonNode.Parse(json) is not JsonArray array)
        {
            throw new PatchException("Operations JSON is not an array.");
        }

        var result = new List<PatchOperation>(array.Count);
        foreach (var node in array)
        {
            // A JSON null, number or nested array inside the top-level array is rejected here, so
            // FromNode only ever receives objects.
            if (node is not JsonObject obj)
            {
                throw new PatchException("Operations JSON contains a non-object entry.");
            }

            result.Add(FromNode(obj));
        }

        return result;
    }

    private static JsonObject ToNode(PatchOperation op)
    {
        var node = new JsonObject();
        // Cases are tried top to bottom and the first type pattern that matches decides the
        // discriminator and the keys written.
        switch (op)
        {
            case FillOperation fill:
                node["type"] = "fill";
                node["offset"] = fill.Offset;
                node["length"] = fill.Length;
                node["data_hex"] = Convert.ToHexString(fill.Pattern);
                break;
            case FillRangeOperation range:
                node["type"] = "fill_range";
                // fill_range stores its bounds under the same source_start and source_end keys as
                // copy_block, and FromNode reads them back under those names.
                node["source_start"] = range.StartOffset;
                node["source_end"] = range.EndOffset;
                node["data_hex"] = Convert.ToHexString(range.Pattern);
                break;
            case WriteOperation write:
                node["type"] = "write";
                node["offset"] = write.Offset;
                node["data_hex"] = Convert.ToHexString(write.Data);
                break;
            case AssertBytesOperation assert:
                node["type"] = "assert_bytes";
                node["offset"] = assert.Offset;
                node["data_hex"] = Convert.ToHexString(assert.Expected);
                break;
            case AssertFileSizeOperation assertSize:
                node["type"] = "assert_file_size";
                // An unset bound is left out entirely rather than written as null, and FromNode
                // turns a missing key back into null.
                if (assertSize.Min is not null) { node["min_size"] = assertSize.Min.Value; }
                if (assertSize.Max is not null) { node["max_size"] = assertSize.Max.Value; }
                break;
            case ReplaceByValueOperation replace:
                node["type"] = "replace_by_value";
                node["old_hex"] = Convert.ToHexString(replace.OldBytes);
                node["new_hex"] = Convert.ToHexString(replace.NewBytes);
                // replace_all is always written, but on reading a missing key counts as false.
                node["replace_all"] = replace.ReplaceAll;
                if (replace.RangeStart is not null) { node["range_start"] = replace.RangeStart.Value; }
                if (replace.RangeEnd is not null) { node["range_end"] = replace.RangeEnd.Value; }
                break;
            case CopyBlockOperation copy:
                node["type"] = "copy_block";
                node["source_start"] = copy.SourceStart;
                node["source_end"] = copy.SourceEnd;
                node["target_offset"] = copy.TargetOffset;
                break;
            case ReadBytesOperation read:
                node["type"] = "read_bytes";
                node["offset"] = read.Offset;
                node["length"] = read.Length;
                break;
            case AssertAsciiPhraseOperation phrase:
                node["type"] = "assert_ascii_phrase";
                node["phrase"] = phrase.Phrase;
                // should_exist is always written, but on reading a missing key counts as true.
                node["should_exist"] = phrase.ShouldExist;
                break;
            default:
                throw new PatchException("Cannot serialize operation: " + op.GetType().Name);
        }

        return node;
    }

    private static PatchOperation FromNode(JsonObject obj)
    {
        // A missing key or a JSON null for "type" both make the cast yield null, which is turned
        // into a PatchException.
        var type = (string?)obj["type"] ?? throw new PatchException("Operation JSON entry is missing 'type'.");
        // Required numeric and hex keys are read with explicit casts, so a missing one fails
        // inside the cast and not with a PatchException. Hex decoding accepts either letter case,
        // so "0a1b" and "0A1B" both give the bytes 0x0A, 0x1B, while an odd-length string throws
        // FormatException.
        return type switch
        {
            "fill" => new FillOperation(
                (long)obj["offset"]!,
                (int)obj["length"]!,
                Convert.FromHexString((string)obj["data_hex"]!)),
            "fill_range" => new FillRangeOperation(
                (long)obj["source_start"]!,
                (long)obj["source_end"]!,
                Convert.FromHexString((string)obj["data_hex"]!)),
            "write" => new WriteOperation(
                (long)obj["offset"]!,
                Convert.FromHexString((string)obj["data_hex"]!)),
            "assert_bytes" => new AssertBytesOperation(
                (long)obj["offset"]!,
                Convert.FromHexString((string)obj["data_hex"]!)),
            "assert_file_size" => new AssertFileSizeOperation(
                obj.ContainsKey("min_size") ? (long?)obj["min_size"] : null,
                obj.ContainsKey("max_size") ? (long?)obj["max_size"] : null),
            "replace_by_value" => new ReplaceByValueOperation(
                Convert.FromHexString((string)obj["old_hex"]!),
                Convert.FromHexString((string)obj["new_hex"]!),
                obj.ContainsKey("replace_all") && (bool)obj["replace_all"]!,
                obj.ContainsKey("range_start") ? (long?)obj["range_start"] : null,
                obj.ContainsKey("range_end") ? (long?)obj["range_end"] : null),
            "copy_block" => new CopyBlockOperation(
                (long)obj["source_start"]!,
                (long)obj["source_end"]!,
                (long)obj["target_offset"]!),
            "read_bytes" => new ReadBytesOperation(
                (long)obj["offset"]!,
                (int)obj["length"]!),
            "assert_ascii_phrase" => new AssertAsciiPhraseOperation(
                (string)obj["phrase"]!,
                !obj.ContainsKey("should_exist") || (bool)obj["should_exist"]!),
            _ => throw new PatchException("Unknown operation type: " + type),
        };
    }
}
