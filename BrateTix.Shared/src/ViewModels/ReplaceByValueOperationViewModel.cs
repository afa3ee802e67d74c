/*
 * Edits a find-and-replace of a byte sequence, which can replace all matches and can be limited to
 * an offset range. TryBuild parses the two hex byte fields as required and the two range bounds as
 * optional, and then checks the bounds against each other. It builds a ReplaceByValueOperation
 * only when no error was recorded, and each property change calls NotifyEdited.
 */
using System;
using System.Collections.Generic;
using BrateTix.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrateTix.Shared.ViewModels;

public sealed partial class ReplaceByValueOperationViewModel : OperationViewModel
{
    [ObservableProperty]
    private bool _replaceAll;

    [ObservableProperty]
    private string _oldHex = string.Empty;

    [ObservableProperty]
    private string _newHex = string.Empty;

    [ObservableProperty]
    private string _rangeStartText = string.Empty;

    [ObservableProperty]
    private string _rangeEndText = string.Empty;

    public ReplaceByValueOperationViewModel(ReplaceByValueOperation op)
    {
        OldHex = HexFormat.FormatBytes(op.OldBytes);
        NewHex = HexFormat.FormatBytes(op.NewBytes);
        ReplaceAll = op.ReplaceAll;
        // The operation's range bounds may be null, which is why the nullable formatter is used
        // for them.
        RangeStartText = HexFormat.FormatNullableOffset(op.RangeStart);
        RangeEndText = HexFormat.FormatNullableOffset(op.RangeEnd);
    }

    public override string TypeKey => "replace_by_value";

    public override string TypeLabel => "Replace by value";

    protected override bool TryBuild(out PatchOperation operation, IList<string> errors)
    {
        operation = null;
        var oldBytes = FieldParse.RequireBytes(OldHex, "Old bytes", errors);
        var newBytes = FieldParse.RequireBytes(NewHex, "New bytes", errors);
        var rangeStart = FieldParse.OptionalOffset(RangeStartText, "Range start", errors);
        var rangeEnd = FieldParse.OptionalOffset(RangeEndText, "Range end", errors);
        // Parse failures stop here, so the range rules below only compare bounds that parsed
        // without error.
        if (errors.Count > 0)
        {
            return false;
        }

        // Both rules are checked, but a single set bound fails only the second one. For example,
        // start 0x100 with no end adds just the "Specify both" message.
        if (rangeStart.HasValue && rangeEnd.HasValue && rangeStart.Value > rangeEnd.Value)
        {
            errors.Add("Range start must be ≤ range end.");
        }

        if (rangeStart.HasValue != rangeEnd.HasValue)
        {
            errors.Add("Specify both Range start and Range end, or leave both empty.");
        }

        if (errors.Count > 0)
        {
            return false;
        }

        operation = new ReplaceByValueOperation(oldBytes, newBytes, ReplaceAll, rangeStart, rangeEnd);
        return true;
    }

    partial void OnOldHexChanged(string value)
    {
        NotifyEdited();
    }

    partial void OnNewHexChanged(string value)
    {
        NotifyEdited();
    }

    partial void OnReplaceAllChanged(bool value)
    {
        NotifyEdited();
    }

    partial void OnRangeStartTextChanged(string value)
    {
        NotifyEdited();
    }

    partial void OnRangeEndTextChanged(string value)
    {
        NotifyEdited();
    }
}
