/*
 * Edits a fill-range operation through three text fields: start offset, end offset and hex
 * pattern, each seeded from an existing operation. TryBuild parses all three and rejects a start
 * past the end. It builds a FillRangeOperation only when the error list stays empty. Each field
 * change calls NotifyEdited.
 */
using System.Collections.Generic;
using BrateTix.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrateTix.Shared.ViewModels;

/// <summary>Editor for a <see cref="FillRangeOperation"/>.</summary>
public sealed partial class FillRangeOperationViewModel : OperationViewModel
{
    [ObservableProperty]
    private string _startOffsetText = string.Empty;

    [ObservableProperty]
    private string _endOffsetText = string.Empty;

    [ObservableProperty]
    private string _patternHex = string.Empty;

    public FillRangeOperationViewModel(FillRangeOperation op)
    {
        StartOffsetText = HexFormat.FormatOffset(op.StartOffset);
        EndOffsetText = HexFormat.FormatOffset(op.EndOffset);
        PatternHex = HexFormat.FormatBytes(op.Pattern);
    }

    public override string TypeKey => "fill_range";
    public override string TypeLabel => "Fill range";

    protected override bool TryBuild(out PatchOperation? operation, IList<string> errors)
    {
        operation = null;
        // All three fields are parsed before any check, so one pass reports every malformed field.
        // The ordering test waits until both offsets have parsed, since it dereferences them.
        long? start = FieldParse.RequireOffset(StartOffsetText, "Start offset", errors);
        long? end = FieldParse.RequireOffset(EndOffsetText, "End offset", errors);
        byte[]? pattern = FieldParse.RequireBytes(PatternHex, "Pattern", errors);
        if (errors.Count > 0)
        {
            return false;
        }

        // A start equal to the end is accepted. A start of 16 with an end of 8 records an error,
        // and the second count check then returns false.
        if (start!.Value > end!.Value)
        {
            errors.Add("Start offset must be ≤ end offset.");
        }
        if (errors.Count > 0)
        {
            return false;
        }

        operation = new FillRangeOperation(start.Value, end.Value, pattern!);
        return true;
    }

    /// <summary>
    /// The generated setters call these hooks when a value changes, including non-empty values set
    /// by the constructor.
    /// </summary>
    partial void OnStartOffsetTextChanged(string value) => NotifyEdited();
    partial void OnEndOffsetTextChanged(string value) => NotifyEdited();
    partial void OnPatternHexChanged(string value) => NotifyEdited();
}
