/*
 * Edits a copy of the byte range from source start to source end to a target offset, keeping all
 * three values as hex text. TryBuild parses each field with FieldParse.RequireOffset, which
 * records its own messages, and then checks the range order. It builds a CopyBlockOperation only
 * when the error list stays empty, and every text change calls NotifyEdited.
 */
using System.Collections.Generic;
using BrateTix.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrateTix.Shared.ViewModels;

public sealed partial class CopyBlockOperationViewModel : OperationViewModel
{
    [ObservableProperty]
    private string _sourceStartText = string.Empty;

    [ObservableProperty]
    private string _sourceEndText = string.Empty;

    [ObservableProperty]
    private string _targetOffsetText = string.Empty;

    public CopyBlockOperationViewModel(CopyBlockOperation op)
    {
        SourceStartText = HexFormat.FormatOffset(op.SourceStart);
        SourceEndText = HexFormat.FormatOffset(op.SourceEnd);
        TargetOffsetText = HexFormat.FormatOffset(op.TargetOffset);
    }

    public override string TypeKey => "copy_block";

    public override string TypeLabel => "Copy block";

    protected override bool TryBuild(out PatchOperation operation, IList<string> errors)
    {
        operation = null;
        var src = FieldParse.RequireOffset(SourceStartText, "Source start", errors);
        var end = FieldParse.RequireOffset(SourceEndText, "Source end", errors);
        var target = FieldParse.RequireOffset(TargetOffsetText, "Target offset", errors);
        // The null-forgiving reads below rely on this early return and treat a field whose parse
        // added no error as having a value.
        if (errors.Count > 0)
        {
            return false;
        }

        // Equal start and end are accepted, so a range from 0x10 to 0x10 builds.
        if (src!.Value > end!.Value)
        {
            errors.Add("Source start must be ≤ source end.");
        }

        if (errors.Count > 0)
        {
            return false;
        }

        operation = new CopyBlockOperation(src.Value, end.Value, target!.Value);
        return true;
    }

    partial void OnSourceStartTextChanged(string value)
    {
        NotifyEdited();
    }

    partial void OnSourceEndTextChanged(string value)
    {
        NotifyEdited();
    }

    partial void OnTargetOffsetTextChanged(string value)
    {
        NotifyEdited();
    }
}
