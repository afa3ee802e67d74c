/*
 * Holds a document's raw bytes, with a MIME type that defaults to PNG.
 */
namespace BrateTix.Model;

public sealed class PatchDocument
{
    public required byte[] Data { get; init; }
    public string MimeType { get; init; } = "image/png";
}
