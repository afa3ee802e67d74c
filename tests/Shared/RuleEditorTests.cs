/*
 * Edits a stored rule through RuleEditorViewModel and MainViewModel and checks each result in the
 * repository, not in the editor. The rule starts with a Write and a ReadBytes operation,
 * versioning is enabled, and a signed-in email is set for commits. Stored reads the operations
 * back as JSON, so every assert sees what was saved. The tests cover saving that waits on
 * validation, insert and move positions, undo and redo of operations and documents, versions
 * committed through MainViewModel, and RuleEditorHistory on its own.
 */
using BrateTix.Model;
using BrateTix.Shared.Services.Localization;
using BrateTix.Shared.ViewModels;

namespace BrateTix.Tests.Shared;

public sealed class RuleEditorTests : IDisposable
{
    private readonly TestFiles _files = new();
    private readonly PatchRepository _repository;
    private readonly RuleEditorViewModel _editor;
    private readonly MainViewModel _main;
    private readonly long _ruleId;

    public RuleEditorTests()
    {
        _repository = _files.OpenRepository();
        _ruleId = _repository.InsertRule("b", "f", "v");
        _repository.UpdateOperations(_ruleId, [new WriteOperation(0x10, [1, 2, 3, 4]), new ReadBytesOperation(0, 1)]);
        // Versioning must be on for CommitCurrentRuleVersion to record anything.
        _editor = new RuleEditorViewModel(_repository, new DescriptionGeneratorService(new PluralizeService())) { VersioningEnabled = true };
        // This email becomes the author of committed versions.
        _main = new MainViewModel(_editor) { CurrentUserEmail = "ana@example.com" };
        _editor.LoadRule(_repository.GetRuleById(_ruleId)!);
    }

    public void Dispose()
    {
        _repository.Dispose();
        _files.Dispose();
    }

    private string Stored() => PatchOperationJson.Serialize(_repository.GetRuleById(_ruleId)!.Operations);

    private static string Json(params PatchOperation[] operations) => PatchOperationJson.Serialize(operations);

    [Fact]
    public void LoadShowsTheRulesOperationsWithTheirDescriptions()
    {
        Assert.True(_editor.IsLoaded);
        Assert.Equal(["Write", "Read bytes"], _editor.Operations.Select(o => o.TypeLabel));
        Assert.Equal("Write 4 bytes at 0x10", _editor.Operations[0].Description);
        // Loading a rule starts with no undo step.
        Assert.False(_editor.CanUndo);

        // Passing null unloads the editor, and it then ignores added operations.
        _editor.LoadRule(null!);
        Assert.False(_editor.IsLoaded);
        _editor.AddOperation("write");
        Assert.Empty(_editor.Operations);
    }

    [Fact]
    public void FieldEditsAreSavedOnlyWhileEveryOperationIsValid()
    {
        _editor.AddOperation("fill");
        var fill = Assert.IsType<FillOperationViewModel>(_editor.SelectedOperation);
        fill.LengthText = "3";
        // A new fill defaults to offset 0 and pattern 00, is appended at the end, and is saved as
        // soon as its length is set.
        Assert.Equal(Json(new WriteOperation(0x10, [1, 2, 3, 4]), new ReadBytesOperation(0, 1), new FillOperation(0, 3, [0])), Stored());

        var saved = Stored();
        fill.PatternHex = "ZZ";
        Assert.True(fill.HasErrors);
        Assert.True(_editor.HasValidationErrors);
        Assert.Single(fill.Errors);
        ((WriteOperationViewModel)_editor.Operations[0]).OffsetText = "0x20";
        // While any operation is invalid, valid edits to other operations are held back too.
        Assert.Equal(saved, Stored());
        Assert.False(_editor.AppendOperations([new ReadBytesOperation(1, 1)]));
        Assert.False(_editor.InsertOperation(new ReadBytesOperation(1, 1), 0));

        fill.PatternHex = "AB";
        // Fixing the pattern saves everything held back, including the 0x20 offset.
        Assert.False(_editor.HasValidationErrors);
        Assert.Equal(Json(new WriteOperation(0x20, [1, 2, 3, 4]), new ReadBytesOperation(0, 1), new FillOperation(0, 3, [0xAB])), Stored());
        Assert.Throws<ArgumentException>(() => _editor.AddOperation("bogus"));
    }

    [Fact]
    public void InsertAppendRemoveMoveAndClearKeepTheStoredOrder()
    {
        PatchOperation write = new WriteOperation(0x10, [1, 2, 3, 4]), read = new ReadBytesOperation(0, 1);
        PatchOperation size = new AssertFileSizeOperation(1, null), phrase = new AssertAsciiPhraseOperation("x");

        // Out-of-range positions are clamped: 99 goes to the end, -5 to the start.
        Assert.True(_editor.InsertOperation(size, 99));
        Assert.True(_editor.InsertOperation(phrase, -5));
        Assert.Equal(Json(phrase, write, read, size), Stored());
        Assert.True(_editor.AppendOperations([read, write]));
        Assert.Equal(Json(phrase, write, read, size, read, write), Stored());

        // Index 4 of phrase, write, read, size, read, write is the second read.
        _editor.RemoveOperation(_editor.Operations[4]);
        // Moving phrase from 0 to 10 clamps it to the last position.
        _editor.MoveOperation(_editor.Operations[0], 10);
        Assert.Equal(Json(write, read, size, write, phrase), Stored());

        _editor.ClearOperations();
        Assert.Equal("[]", Stored());
        // Clearing also drops the selection.
        Assert.False(_editor.HasOperationSelected);
    }

    [Fact]
    public void UndoAndRedoRestoreOperationsAndDocument()
    {
        var original = Stored();
        _editor.AddOperation("write");
        var added = Stored();
        _editor.SetDocument([1, 2], "application/pdf");
        Assert.True(_editor.HasDocument);

        // Each undo reverses one step, newest first, and writes the result to the repository:
        // first the document, then the added write.
        Assert.True(_editor.Undo());
        Assert.False(_editor.HasDocument);
        Assert.Null(_repository.GetDocumentBlob(_ruleId));
        Assert.True(_editor.Undo());
        Assert.Equal(original, Stored());
        Assert.False(_editor.Undo());

        Assert.True(_editor.Redo());
        Assert.Equal(added, Stored());
        Assert.True(_editor.Redo());
        Assert.Equal("application/pdf", _repository.GetDocumentBlob(_ruleId)!.Value.MimeType);
        Assert.False(_editor.CanRedo);

        // Null data clears the document, both in the editor and in storage.
        _editor.SetDocument(null!, null!);
        Assert.False(_editor.HasDocument);
        Assert.Null(_repository.GetDocumentBlob(_ruleId));
    }

    [Fact]
    public void CommitRecordsAVersionByTheSignedInUser()
    {
        // Commits the starting state first, so the next version records only the added copy_block.
        _repository.CommitVersionIfChanged(_ruleId);
        _editor.AddOperation("copy_block");

        var version = _main.CommitCurrentRuleVersion()!;

        Assert.Equal("ana@example.com", version.Author);
        Assert.Contains("copy_block", version.Comment);
        // No change since the last commit means nothing is recorded.
        Assert.Null(_main.CommitCurrentRuleVersion());
        _editor.VersioningEnabled = false;
        _editor.AddOperation("write");
        Assert.Null(_main.CommitCurrentRuleVersion());
    }

    [Fact]
    public void HistoryDropsRepeatedSnapshotsAndKeepsItsCapacity()
    {
        var history = new RuleEditorHistory();
        Assert.True(history.Push(new EditorSnapshot([new WriteOperation(0, [1])], null!)));
        // A snapshot equal in content to the latest one is dropped, even when its instances are
        // new.
        Assert.False(history.Push(new EditorSnapshot([new WriteOperation(0, [1])], null!)));
        Assert.True(history.Push(new EditorSnapshot([], new PatchDocument { Data = [1] })));
        Assert.False(history.Push(new EditorSnapshot([], new PatchDocument { Data = [1] })));

        for (var i = 0; i < RuleEditorHistory.Capacity + 5; i++)
            history.Push(new EditorSnapshot([new ReadBytesOperation(i, 1)], null!));
        var undone = 0;
        while (history.Undo() is not null) undone++;
        // The history holds Capacity snapshots; the newest is the current state, so Capacity - 1
        // undos remain.
        Assert.Equal(RuleEditorHistory.Capacity - 1, undone);
    }
}
