/*
 * Holds a fill operation's offset, length and pattern as editable text. The text is filled from an
 * existing FillOperation through HexFormat and read back by TryBuild through FieldParse. Every
 * field change calls NotifyEdited.
 */
using System.Collections.Generic;
using BrateTix.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrateTix.Shared.ViewModels;

/// <summary>Editor for a <see cref="FillOperation"/>.</summary>
public sealed partial class FillOperationViewModel : OperationViewModel
{
    [ObservableProperty]
    private string _offsetText = string.Empty;

    [ObservableProperty]
    private string _lengthText = string.Empty;

    [ObservableProperty]
    private string _patternHex = string.Empty;

    public FillOperationViewModel(FillOperation op)
    {
        // No owner is attached yet during construction, so these assignments notify no editor.
        OffsetText = HexFormat.FormatOffset(op.Offset);
        LengthText = HexFormat.FormatLength(op.Length);
        PatternHex = HexFormat.FormatBytes(op.Pattern);
    }

    public override string TypeKey => "fill";
    public override string TypeLabel => "Fill";

    protected override bool TryBuild(out PatchOperation? operation, IList<string> errors)
    {
        operation = null;
        long? offset = FieldParse.RequireOffset(OffsetText, "Offset", errors);
        // A minimum of 1 rejects a length of "0".
        int? length = FieldParse.RequireLength(LengthText, "Length", errors, 1);
        byte[]? pattern = FieldParse.RequireBytes(PatternHex, "Pattern", errors);
        // All three fields are parsed before this check, so each bad field adds its own error
        // line. When no error was added, every value below is non-null.
        if (errors.Count > 0)
        {
            return false;
        }

        operation = new FillOperation(offset!.Value, length!.Value, pattern!);
        return true;
    }

    partial void OnOffsetTextChanged(string value) => NotifyEdited();
    partial void OnLengthTextChanged(string value) => NotifyEdited();
    partial void OnPatternHexChanged(string value) => NotifyEdited();
}
