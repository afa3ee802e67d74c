/*
 * Edits a read of a number of bytes at an offset, with both shown as hex text. TryBuild parses
 * both fields and builds a ReadBytesOperation only when neither parse added an error. Each text
 * change calls NotifyEdited.
 */
using System.Collections.Generic;
using BrateTix.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrateTix.Shared.ViewModels;

public sealed partial class ReadBytesOperationViewModel : OperationViewModel
{
    [ObservableProperty]
    private string _offsetText = string.Empty;

    [ObservableProperty]
    private string _lengthText = string.Empty;

    public ReadBytesOperationViewModel(ReadBytesOperation op)
    {
        OffsetText = HexFormat.FormatOffset(op.Offset);
        LengthText = HexFormat.FormatLength(op.Length);
    }

    public override string TypeKey => "read_bytes";

    public override string TypeLabel => "Read bytes";

    protected override bool TryBuild(out PatchOperation operation, IList<string> errors)
    {
        operation = null;
        var offset = FieldParse.RequireOffset(OffsetText, "Offset", errors);
        var length = FieldParse.RequireLength(LengthText, "Length", errors, 1);
        // Both fields are parsed before this check, so a single pass reports problems in the
        // offset and the length together.
        if (errors.Count > 0)
        {
            return false;
        }

        operation = new ReadBytesOperation(offset!.Value, length!.Value);
        return true;
    }

    partial void OnOffsetTextChanged(string value)
    {
        NotifyEdited();
    }

    partial void OnLengthTextChanged(string value)
    {
        NotifyEdited();
    }
}
