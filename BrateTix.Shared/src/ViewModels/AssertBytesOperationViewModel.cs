/*
 * Edits an assert-bytes operation through two text fields, an offset and a hex byte string, which
 * the constructor fills from an existing operation. TryBuild parses both fields into a new
 * AssertBytesOperation and collects any parse failures in the caller's error list. Every text
 * change calls NotifyEdited.
 */
using System.Collections.Generic;
using BrateTix.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrateTix.Shared.ViewModels;

/// <summary>Editor for an <see cref="AssertBytesOperation"/>.</summary>
public sealed partial class AssertBytesOperationViewModel : OperationViewModel
{
    [ObservableProperty]
    private string _offsetText = string.Empty;

    [ObservableProperty]
    private string _expectedHex = string.Empty;

    public AssertBytesOperationViewModel(AssertBytesOperation op)
    {
        OffsetText = HexFormat.FormatOffset(op.Offset);
        ExpectedHex = HexFormat.FormatBytes(op.Expected);
    }

    public override string TypeKey => "assert_bytes";
    public override string TypeLabel => "Assert bytes";

    protected override bool TryBuild(out PatchOperation? operation, IList<string> errors)
    {
        operation = null;
        // Both fields are parsed before the check, so errors for both are reported together. The
        // null-forgiving reads below rely on a failed parse adding an entry to errors.
        long? offset = FieldParse.RequireOffset(OffsetText, "Offset", errors);
        byte[]? expected = FieldParse.RequireBytes(ExpectedHex, "Expected bytes", errors);
        if (errors.Count > 0)
        {
            return false;
        }

        operation = new AssertBytesOperation(offset!.Value, expected!);
        return true;
    }

    partial void OnOffsetTextChanged(string value) => NotifyEdited();
    partial void OnExpectedHexChanged(string value) => NotifyEdited();
}
