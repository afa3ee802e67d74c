/*
 * Two immutable records: an id with a restored flag, and bytes with a MIME type.
 */
namespace BrateTix.Model.Contracts
{
    public sealed record InsertOrRestoreResult(long Id, bool Restored);

    public sealed record DocumentBlobDto(byte[] Data, string MimeType);
}
