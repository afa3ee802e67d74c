/*
 * Holds a write operation's offset and data as editable text. The text is filled from a
 * WriteOperation through HexFormat and read back by TryBuild through FieldParse. Each field change
 * calls NotifyEdited.
 */
using System.Collections.Generic;
using BrateTix.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrateTix.Shared.ViewModels;

/// <summary>Editor for a <see cref="WriteOperation"/>.</summary>
public sealed partial class WriteOperationViewModel : OperationViewModel
{
    [ObservableProperty]
    private string _offsetText = string.Empty;

    [ObservableProperty]
    private string _dataHex = string.Empty;

    public WriteOperationViewModel(WriteOperation op)
    {
        OffsetText = HexFormat.FormatOffset(op.Offset);
        DataHex = HexFormat.FormatBytes(op.Data);
    }

    public override string TypeKey => "write";
    public override string TypeLabel => "Write";

    protected override bool TryBuild(out PatchOperation? operation, IList<string> errors)
    {
        operation = null;
        long? offset = FieldParse.RequireOffset(OffsetText, "Offset", errors);
        byte[]? data = FieldParse.RequireBytes(DataHex, "Data", errors);
        // Both fields are parsed before this check, so each bad field reports its own error. When
        // no error was added, both values are non-null.
        if (errors.Count > 0)
        {
            return false;
        }

        operation = new WriteOperation(offset!.Value, data!);
        return true;
    }

    partial void OnOffsetTextChanged(string value) => NotifyEdited();
    partial void OnDataHexChanged(string value) => NotifyEdited();
}
