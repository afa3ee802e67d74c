/*
 * Runs each patch operation on a stream built from the eight-byte Sample (0 to 7) via Run, then
 * checks the executor, the JSON round trip and the importer. Run writes the input into a
 * MemoryStream and returns every byte the stream holds after Execute, including any written past
 * the input's end. Checks that fail throw PatchException, whose message the assertion test
 * inspects. The importer test applies its two results back to the original with Run to prove they
 * rebuild the modified bytes.
 */
using BrateTix.Model;
using BrateTix.Model.ImportByExample;

namespace BrateTix.Tests.Model;

public class OperationTests
{
    /// <summary>
    /// After Write the stream sits at its end, so each operation has to set its own position;
    /// ToArray returns the whole buffer whatever the position.
    /// </summary>
    private static byte[] Run(PatchOperation operation, byte[] data)
    {
        using var stream = new MemoryStream();
        stream.Write(data);
        operation.Execute(stream);
        return stream.ToArray();
    }

    private static readonly byte[] Sample = [0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07];

    [Fact]
    public void WritingOperationsChangeTheBytesTheyName()
    {
        // Fill(1, 3, [AA, BB]) repeats the pattern over three bytes, giving AA BB AA. FillRange(2,
        // 4) includes both ends, so three bytes. Writing three bytes at 6 grows the data to nine.
        // CopyBlock(0, 2, 4) copies bytes 0 to 2 to offset 4.
        Assert.Equal(new byte[] { 0, 0xAA, 0xBB, 0xAA, 4, 5, 6, 7 }, Run(new FillOperation(1, 3, [0xAA, 0xBB]), Sample));
        Assert.Equal(new byte[] { 0, 1, 0xEE, 0xEE, 0xEE, 5, 6, 7 }, Run(new FillRangeOperation(2, 4, [0xEE]), Sample));
        Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 0x10, 0x11, 0x12 }, Run(new WriteOperation(6, [0x10, 0x11, 0x12]), Sample));
        Assert.Equal(new byte[] { 0, 1, 2, 3, 0, 1, 2, 7 }, Run(new CopyBlockOperation(0, 2, 4), Sample));
    }

    [Fact]
    public void ReplaceByValueReplacesFirstOrAllWithinItsRangeAndFailsWhenAbsent()
    {
        byte[] data = [0xAA, 0xAA, 0xAA, 0xAA, 0x01];
        // By default only the first match is replaced; ReplaceAll replaces both AA AA pairs. The
        // range 1 to 3 leaves offset 0 alone.
        Assert.Equal(new byte[] { 0xBB, 0xBB, 0xAA, 0xAA, 0x01 }, Run(new ReplaceByValueOperation([0xAA, 0xAA], [0xBB, 0xBB]), data));
        Assert.Equal(new byte[] { 0xBB, 0xBB, 0xBB, 0xBB, 0x01 }, Run(new ReplaceByValueOperation([0xAA, 0xAA], [0xBB, 0xBB], ReplaceAll: true), data));
        Assert.Equal(new byte[] { 0xAA, 0xCC, 0xAA, 0xAA, 0x01 }, Run(new ReplaceByValueOperation([0xAA], [0xCC], RangeStart: 1, RangeEnd: 3), data));
        // The 0x01 sits at offset 4, outside a range ending at 4, so nothing matches and the
        // replace fails.
        Assert.Throws<PatchException>(() => Run(new ReplaceByValueOperation([0x01], [0x02], RangeEnd: 4), data));
    }

    [Fact]
    public void ChecksPassOnMatchAndFailWithTheOffsetAndBytesOtherwise()
    {
        // A passing check returns the data unchanged. A failure message holds the offset in hex,
        // the expected bytes 0909 and the actual bytes 0203.
        Assert.Equal(Sample, Run(new AssertBytesOperation(2, [2, 3]), Sample));
        var error = Assert.Throws<PatchException>(() => Run(new AssertBytesOperation(2, [9, 9]), Sample));
        Assert.Contains("0x2", error.Message);
        Assert.Contains("0909", error.Message);
        Assert.Contains("0203", error.Message);
        // Two bytes at offset 7 run past the eight-byte sample.
        Assert.Throws<PatchException>(() => Run(new AssertBytesOperation(7, [7, 8]), Sample));

        // Both size bounds are inclusive, and null leaves that side open: 8..8 passes, a minimum
        // of 9 fails, and a maximum of 7 fails.
        Assert.Equal(Sample, Run(new AssertFileSizeOperation(8, 8), Sample));
        Assert.Equal(Sample, Run(new AssertFileSizeOperation(null, null), Sample));
        Assert.Throws<PatchException>(() => Run(new AssertFileSizeOperation(9, null), Sample));
        Assert.Throws<PatchException>(() => Run(new AssertFileSizeOperation(null, 7), Sample));

        var ascii = "xxHELLOxx"u8.ToArray();
        Assert.Equal(ascii, Run(new AssertAsciiPhraseOperation("HELLO"), ascii));
        Assert.Throws<PatchException>(() => Run(new AssertAsciiPhraseOperation("BYE"), ascii));
        // With ShouldExist false the check fails because the phrase is present.
        Assert.Throws<PatchException>(() => Run(new AssertAsciiPhraseOperation("HELLO", ShouldExist: false), ascii));
    }

    [Fact]
    public void ReadBytesKeepsWhatItReadAndFailsPastTheEnd()
    {
        var read = new ReadBytesOperation(5, 3);
        Run(read, Sample);
        Assert.Equal(new byte[] { 5, 6, 7 }, read.Result);
        // Reads and copies whose range runs past offset 7 fail instead of returning short data.
        Assert.Throws<PatchException>(() => Run(new ReadBytesOperation(6, 3), Sample));
        Assert.Throws<PatchException>(() => Run(new CopyBlockOperation(6, 9, 0), Sample));
    }

    [Fact]
    public void ExecutorReportsProgressInOrderAndLeavesTheSourceUntouched()
    {
        using var files = new TestFiles();
        var source = files.PathOf("source.bin");
        var destination = files.PathOf("destination.bin");
        File.WriteAllBytes(source, Sample);
        File.WriteAllBytes(destination, [0xFF]);
        var rule = new PatchRule
        {
            Brand = "b", Feature = "f", Variant = "v",
            Operations = [new AssertFileSizeOperation(8, 8), new WriteOperation(0, [0xAB]), new FillOperation(7, 1, [0xCD])],
        };

        var calls = new List<string>();
        // Progress counts from 1 up to the operation count. The destination's old single byte is
        // replaced by a patched copy of the source, and the source file itself is left as it was.
        new PatchExecutor().Execute(rule, source, destination,
            (current, total, operation) => calls.Add($"{current}/{total} {operation.GetType().Name}"));

        Assert.Equal(["1/3 AssertFileSizeOperation", "2/3 WriteOperation", "3/3 FillOperation"], calls);
        Assert.Equal(Sample, File.ReadAllBytes(source));
        Assert.Equal(new byte[] { 0xAB, 1, 2, 3, 4, 5, 6, 0xCD }, File.ReadAllBytes(destination));
    }

    [Fact]
    public void JsonRoundTripKeepsAllNineTypes()
    {
        // One of each of the nine types; the phrase holds a quote and a brace, so escaping is
        // exercised.
        PatchOperation[] operations =
        [
            new FillOperation(1, 2, [3]),
            new FillRangeOperation(4, 5, [6, 7]),
            new WriteOperation(8, [9]),
            new AssertBytesOperation(10, [11]),
            new AssertFileSizeOperation(null, 12),
            new ReplaceByValueOperation([13], [14], true, 15, null),
            new CopyBlockOperation(16, 17, 18),
            new ReadBytesOperation(19, 20),
            new AssertAsciiPhraseOperation("p\"{", false),
        ];

        var json = PatchOperationJson.Serialize(operations);
        var back = PatchOperationJson.Deserialize(json);

        // Serializing what was read back gives the same text, and the types come back in order.
        Assert.Equal(json, PatchOperationJson.Serialize(back));
        Assert.Equal(operations.Select(o => o.GetType()), back.Select(o => o.GetType()));
        // The null minimum size survives the round trip.
        Assert.Equal(new AssertFileSizeOperation(null, 12), back[4]);
        // Whitespace alone reads as an empty list, while a JSON object instead of an array and an
        // unknown type both throw.
        Assert.Empty(PatchOperationJson.Deserialize(" "));
        Assert.Throws<PatchException>(() => PatchOperationJson.Deserialize("{}"));
        Assert.Throws<PatchException>(() => PatchOperationJson.Deserialize("[{\"type\":\"nope\"}]"));
    }

    [Fact]
    public void ImporterTurnsRunsIntoWritesAndUniformLongRunsIntoFillRanges()
    {
        // 32 zero bytes, then a two-byte change at offsets 1 to 2 and ten bytes of 0x7F at offsets
        // 10 to 19.
        var original = new byte[32];
        var modified = (byte[])original.Clone();
        modified[1] = 0x11;
        modified[2] = 0x22;
        for (var i = 10; i <= 19; i++) modified[i] = 0x7F;

        var operations = Importer.Import(new MemoryStream(original), new MemoryStream(modified));

        Assert.Equal(2, operations.Count);
        var write = Assert.IsType<WriteOperation>(operations[0]);
        Assert.Equal(1, write.Offset);
        Assert.Equal(new byte[] { 0x11, 0x22 }, write.Data);
        var fill = Assert.IsType<FillRangeOperation>(operations[1]);
        Assert.Equal((10, 19), (fill.StartOffset, fill.EndOffset));
        // Applying the write and then the fill to the original reproduces the modified bytes.
        Assert.Equal(modified, Run(fill, Run(write, original)));

        // Inputs of different lengths (32 and 31 bytes) are rejected.
        Assert.Throws<PatchException>(() => Importer.Import(new MemoryStream(original), new MemoryStream(new byte[31])));
    }
}
