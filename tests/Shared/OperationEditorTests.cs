/*
 * Drives each operation type through a RuleEditorViewModel loaded with a single rule. Editor<T>
 * inserts an operation and takes the editor view model the rule editor selects for it; its text
 * fields are then read, edited and rebuilt. AssertRoundTrip compares the rebuilt operation with
 * the expected one as serialized JSON. AssertErrors checks the exact number and order of error
 * messages. Dispose resets the language to en-US, because one test switches it for the whole
 * process.
 */
using BrateTix.Model;
using BrateTix.Shared.Services.Localization;
using BrateTix.Shared.ViewModels;

namespace BrateTix.Tests.Shared;

/// <summary>
/// The nine operation editors as the rule editor creates them: fields formatted from an operation,
/// parsed back, and their error rules.
/// </summary>
public sealed class OperationEditorTests : IDisposable
{
    private readonly TestFiles _files = new();
    private readonly PatchRepository _repository;
    private readonly RuleEditorViewModel _editor;

    public OperationEditorTests()
    {
        _repository = _files.OpenRepository();
        _repository.InsertRule("b", "f", "v");
        _editor = new RuleEditorViewModel(_repository, new DescriptionGeneratorService(new PluralizeService()));
        // A rule must be loaded before operations can be added; an unloaded editor ignores
        // AddOperation.
        _editor.LoadRule(_repository.GetRule("b", "f", "v")!);
    }

    public void Dispose()
    {
        // Undoes the switch to es-ES made by the description test, so later tests see English
        // text.
        LocalizationService.SetLanguage("en-US");
        // Closes the repository before its folder is deleted.
        _repository.Dispose();
        _files.Dispose();
    }

    private T Editor<T>(PatchOperation operation) where T : OperationViewModel
    {
        // The editor refuses inserts while an earlier case left a bad field.
        if (_editor.HasValidationErrors)
            _editor.ClearOperations();
        // The inserted operation becomes SelectedOperation, and that is the editor this method
        // returns.
        Assert.True(_editor.InsertOperation(operation, null));
        return Assert.IsType<T>(_editor.SelectedOperation);
    }

    /// <summary>
    /// Comparing serialized JSON checks every field by value, including the byte arrays.
    /// </summary>
    private static void AssertRoundTrip(PatchOperation operation, OperationViewModel editor) =>
        Assert.Equal(PatchOperationJson.Serialize([operation]), PatchOperationJson.Serialize([editor.Build()]));

    private static void AssertErrors(OperationViewModel editor, params string[] fragments)
    {
        Assert.True(editor.HasErrors);
        // Needs exactly one error for each fragment, in field order, each containing its fragment
        // as a substring.
        Assert.Equal(fragments.Length, editor.Errors.Count);
        for (var i = 0; i < fragments.Length; i++)
            Assert.Contains(fragments[i], editor.Errors[i]);
    }

    [Fact]
    public void OffsetLengthAndBytesFieldsRoundTripAndNameEachBadField()
    {
        var fill = Editor<FillOperationViewModel>(new FillOperation(0x1F, 12, [0xDE, 0xAD]));
        // Offsets are shown as 0x hex, lengths in decimal, and bytes as spaced uppercase hex
        // pairs.
        Assert.Equal(("0x1F", "12", "DE AD"), (fill.OffsetText, fill.LengthText, fill.PatternHex));
        AssertRoundTrip(new FillOperation(0x1F, 12, [0xDE, 0xAD]), fill);
        // Input is more lenient than display: decimal 31 equals 0x1F, and "dead" without spaces
        // parses as DE AD.
        fill.OffsetText = "31";
        fill.PatternHex = "dead";
        AssertRoundTrip(new FillOperation(31, 12, [0xDE, 0xAD]), fill);
        // A negative offset, a zero length and an odd hex digit count each give their own error.
        fill.OffsetText = "-1";
        fill.LengthText = "0";
        fill.PatternHex = "ABC";
        AssertErrors(fill, "Offset", "Length", "Pattern");

        var write = Editor<WriteOperationViewModel>(new WriteOperation(0, [1]));
        // Whitespace alone counts as an empty field.
        write.OffsetText = " ";
        write.DataHex = "";
        AssertErrors(write, "Offset is required", "Data is required");

        var read = Editor<ReadBytesOperationViewModel>(new ReadBytesOperation(0x100, 4));
        AssertRoundTrip(new ReadBytesOperation(0x100, 4), read);
        // A length field rejects the 0x prefix that offset fields accept.
        read.LengthText = "0x4";
        AssertErrors(read, "Length");

        var assert = Editor<AssertBytesOperationViewModel>(new AssertBytesOperation(2, [0, 0xFF]));
        Assert.Equal("00 FF", assert.ExpectedHex);
        assert.OffsetText = "0xZZ";
        AssertErrors(assert, "Offset");
    }

    [Fact]
    public void RangeFieldsRejectReversedOrHalfFilledRanges()
    {
        var range = Editor<FillRangeOperationViewModel>(new FillRangeOperation(0x10, 0x1F, [0]));
        AssertRoundTrip(new FillRangeOperation(0x10, 0x1F, [0]), range);
        // 0x20 is past the 0x1F end, so the range is reversed.
        range.StartOffsetText = "0x20";
        AssertErrors(range, "Start offset must be");

        var copy = Editor<CopyBlockOperationViewModel>(new CopyBlockOperation(0, 7, 0x40));
        AssertRoundTrip(new CopyBlockOperation(0, 7, 0x40), copy);
        copy.SourceEndText = "";
        AssertErrors(copy, "Source end is required");

        var replace = Editor<ReplaceByValueOperationViewModel>(new ReplaceByValueOperation([1], [2], true, 4, 8));
        // Optional range bounds are shown in hex.
        Assert.Equal(("0x4", "0x8"), (replace.RangeStartText, replace.RangeEndText));
        AssertRoundTrip(new ReplaceByValueOperation([1], [2], true, 4, 8), replace);
        // Only one bound filled is an error; both empty, as next, builds the operation with no
        // range.
        replace.RangeEndText = "";
        AssertErrors(replace, "Specify both");
        replace.RangeStartText = "";
        AssertRoundTrip(new ReplaceByValueOperation([1], [2], true), replace);

        var size = Editor<AssertFileSizeOperationViewModel>(new AssertFileSizeOperation(null, 0x400));
        // A null minimum size is shown as an empty field.
        Assert.Equal("", size.MinText);
        AssertRoundTrip(new AssertFileSizeOperation(null, 0x400), size);
        // 0x800 is above the 0x400 maximum.
        size.MinText = "0x800";
        AssertErrors(size, "Min size must be");
        size.MinText = "";
        size.MaxText = "";
        AssertErrors(size, "At least one");
    }

    [Fact]
    public void PhraseMustBePrintableAscii()
    {
        var phrase = Editor<AssertAsciiPhraseOperationViewModel>(new AssertAsciiPhraseOperation("HELLO", false));
        AssertRoundTrip(new AssertAsciiPhraseOperation("HELLO", false), phrase);
        // 'é' is outside ASCII; tab is ASCII but below 0x20, so it is not printable either.
        phrase.Phrase = "café";
        AssertErrors(phrase, "printable ASCII");
        phrase.Phrase = "a\tb";
        AssertErrors(phrase, "printable ASCII");
        phrase.Phrase = "";
        AssertErrors(phrase, "required");
    }

    [Fact]
    public void DescriptionsFollowTheLanguageAndTheCount()
    {
        var one = Editor<WriteOperationViewModel>(new WriteOperation(0x10, [1]));
        var four = Editor<CopyBlockOperationViewModel>(new CopyBlockOperation(0, 3, 0x10));
        // A count of 1 gives the singular "byte"; the copy from 0 to 3 is inclusive, which makes 4
        // bytes.
        Assert.Equal("Write 1 byte at 0x10", one.Description);
        Assert.Equal("Copy 4 bytes from 0x0 to 0x10", four.Description);

        LocalizationService.SetLanguage("es-ES");
        Assert.Equal("es-ES", LocalizationService.CurrentLanguage);
        one.DataHex = "01";
        four.TargetOffsetText = "0x10";
        // Reloading rebuilds the editors, whose descriptions now come out in Spanish.
        _editor.LoadRule(_repository.GetRule("b", "f", "v")!);
        Assert.Equal("Escribir 1 byte en 0x10", _editor.Operations[0].Description);
        Assert.Equal("Copiar 4 bytes de 0x0 a 0x10", _editor.Operations[1].Description);
        // Type labels are localized as well, with Fill ("Rellenar") first.
        Assert.Equal("Rellenar", RuleEditorViewModel.AvailableTypes[0].Label);
        // An unknown key gives an empty string, not the key and not an exception.
        Assert.Equal("", LocalizationService.GetString("No_Such_Key"));
    }
}
