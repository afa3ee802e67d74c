/*
 * Turns two equal-length binary streams into patch operations that reproduce the modified bytes.
 * Import reads both from position zero, scans for maximal runs of differing bytes and emits one
 * operation per run. A run of at least eight bytes that all hold one value becomes a fill; any
 * other run becomes a write of its modified bytes. Unchanged bytes produce no operation.
 */
namespace BrateTix.Model.ImportByExample;

public static class Importer
{
    public const int FillRangeThreshold = 8;

    public static IReadOnlyList<PatchOperation> Import(Stream originalStream, Stream modifiedStream)
    {
        ArgumentNullException.ThrowIfNull(originalStream);
        ArgumentNullException.ThrowIfNull(modifiedStream);

        // Lengths are compared before any reading; a stream that can't seek throws on Length.
        if (originalStream.Length != modifiedStream.Length)
        {
            throw new PatchException(
                $"Streams must have equal length (original: {originalStream.Length}, modified: {modifiedStream.Length})");
        }

        byte[] original = ReadAllBytes(originalStream);
        byte[] modified = ReadAllBytes(modifiedStream);

        List<PatchOperation> ops = [];
        int length = original.Length;
        int i = 0;

        while (i < length)
        {
            if (original[i] == modified[i])
            {
                i++;
                continue;
            }

            int start = i;
            int j = i;
            while (j < length && original[j] != modified[j])
                j++;
            int end = j - 1;

            int runLength = end - start + 1;

            // Example: bytes 10 to 17 all changed to the same value give runLength 8 and
            // FillRange(10, 17) with that single byte, while a 7-byte run becomes a write.
            if (runLength >= FillRangeThreshold && IsUniform(modified, start, runLength))
            {
                ops.Add(new FillRangeOperation(start, end, [modified[start]]));
            }
            else
            {
                byte[] data = new byte[runLength];
                Array.Copy(modified, start, data, 0, runLength);
                ops.Add(new WriteOperation(start, data));
            }

            i = j;
        }

        return ops;
    }

    private static byte[] ReadAllBytes(Stream stream)
    {
        stream.Position = 0;
        byte[] buffer = new byte[stream.Length];
        int read = 0;
        while (read < buffer.Length)
        {
            int chunk = stream.Read(buffer, read, buffer.Length - read);
            // A stream that ends early leaves the rest of the buffer as zeros instead of failing.
            if (chunk == 0) break;
            read += chunk;
        }
        return buffer;
    }

    private static bool IsUniform(byte[] buffer, int start, int length)
    {
        byte value = buffer[start];
        for (int i = 1; i < length; i++)
        {
            if (buffer[start + i] != value) return false;
        }
        return true;
    }

}
