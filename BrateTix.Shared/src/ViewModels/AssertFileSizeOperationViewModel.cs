/*
 * Edits a file-size assertion whose minimum and maximum are both optional text fields, filled in
 * from an existing operation. TryBuild parses the two bounds. It then checks that at least one is
 * given and that they are in order, and only then creates an AssertFileSizeOperation. Text changes
 * call NotifyEdited.
 */
using System.Collections.Generic;
using BrateTix.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrateTix.Shared.ViewModels;

/// <summary>Editor for an <see cref="AssertFileSizeOperation"/>.</summary>
public sealed partial class AssertFileSizeOperationViewModel : OperationViewModel
{
    [ObservableProperty]
    private string _minText = string.Empty;

    [ObservableProperty]
    private string _maxText = string.Empty;

    public AssertFileSizeOperationViewModel(AssertFileSizeOperation op)
    {
        MinText = HexFormat.FormatNullableOffset(op.Min);
        MaxText = HexFormat.FormatNullableOffset(op.Max);
    }

    public override string TypeKey => "assert_file_size";
    public override string TypeLabel => "Assert file size";

    protected override bool TryBuild(out PatchOperation? operation, IList<string> errors)
    {
        operation = null;
        long? min = FieldParse.OptionalOffset(MinText, "Min size", errors);
        long? max = FieldParse.OptionalOffset(MaxText, "Max size", errors);
        if (errors.Count > 0)
        {
            return false;
        }

        // These checks run only after both bounds parse. Equal bounds pass. A parsed min of 200
        // with a max of 100 adds the ordering error, and two empty fields add the at-least-one
        // error.
        if (min is null && max is null)
        {
            errors.Add("At least one of Min size or Max size must be specified.");
        }
        else if (min.HasValue && max.HasValue && min.Value > max.Value)
        {
            errors.Add("Min size must be ≤ Max size.");
        }
        // This catches an error added just above, since those branches only record it.
        if (errors.Count > 0)
        {
            return false;
        }

        operation = new AssertFileSizeOperation(min, max);
        return true;
    }

    /// <summary>
    /// The generated setters call these hooks when a value changes, including non-empty values set
    /// by the constructor.
    /// </summary>
    partial void OnMinTextChanged(string value) => NotifyEdited();
    partial void OnMaxTextChanged(string value) => NotifyEdited();
}
