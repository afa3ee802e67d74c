/*
 * Backs an editor for one patch rule: it keeps an observable list of operation view models and the
 * rule's attached document in step with the repository, and records undo/redo history. Every edit
 * path goes through PersistOperations, which checks each operation for errors, builds the model
 * operations, saves them, raises OperationsChanged and pushes a history snapshot. Two flags
 * control re-entry: _suppressSave blocks saving while the list is rebuilt in bulk, and
 * _isRestoring blocks history pushes while an undo or redo is applied. LoadRule must run first,
 * because nearly every public method returns early until a rule is loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BrateTix.Model;
using BrateTix.Shared.Services;
using BrateTix.Shared.Services.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;

namespace BrateTix.Shared.ViewModels;

public sealed partial class RuleEditorViewModel : ObservableObject
{
    private readonly IPatchRepository _repository;
    private readonly IDescriptionGeneratorService _descriptionGenerator;
    /// <summary>
    /// Id of the loaded rule; 0 means no rule, and the versioning and reload paths treat 0 as
    /// "nothing to act on".
    /// </summary>
    private long _ruleId;
    /// <summary>
    /// While true, PersistOperations and NotifyOperationEdited do nothing, so a bulk rebuild is
    /// saved once at the end, or not at all.
    /// </summary>
    private bool _suppressSave;
    /// <summary>
    /// True only inside ApplySnapshot, so that restoring a snapshot is not itself recorded as a new
    /// history entry.
    /// </summary>
    private bool _isRestoring;

    public ObservableCollection<OperationViewModel> Operations { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOperationSelected))]
    [NotifyPropertyChangedFor(nameof(HasOperationSelectedVisibility))]
    private OperationViewModel _selectedOperation;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDocument))]
    [NotifyPropertyChangedFor(nameof(DocumentVisibility))]
    [NotifyPropertyChangedFor(nameof(NoDocumentVisibility))]
    private PatchDocument _document;

    public bool HasOperationSelected => SelectedOperation is not null;
    public Visibility HasOperationSelectedVisibility =>
        SelectedOperation is not null ? Visibility.Visible : Visibility.Collapsed;

    public bool HasDocument => Document is not null;
    public Visibility DocumentVisibility => Document is not null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NoDocumentVisibility => Document is null ? Visibility.Visible : Visibility.Collapsed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoaded))]
    [NotifyPropertyChangedFor(nameof(IsLoadedVisibility))]
    [NotifyPropertyChangedFor(nameof(IsNotLoadedVisibility))]
    private bool _hasRule;

    public bool IsLoaded => _hasRule;
    public Visibility IsLoadedVisibility => _hasRule ? Visibility.Visible : Visibility.Collapsed;
    public Visibility IsNotLoadedVisibility => _hasRule ? Visibility.Collapsed : Visibility.Visible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasValidationErrorsVisibility))]
    private bool _hasValidationErrors;

    public Visibility HasValidationErrorsVisibility =>
        _hasValidationErrors ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The model the editor was loaded from; log context reads brand, feature and variant from it.
    /// </summary>
    public PatchRule CurrentRule { get; private set; }

    public IPatchRepository Repository => _repository;

    public event EventHandler OperationsChanged;

    /// <summary>
    /// Passes straight through to the repository; the editor keeps no copy of the author callback.
    /// </summary>
    public Func<string> AuthorProvider
    {
        get => _repository.AuthorProvider;
        set => _repository.AuthorProvider = value;
    }

    /// <summary>
    /// Gates both CommitVersion and the automatic commit that LoadRule makes when it switches
    /// rules.
    /// </summary>
    public bool VersioningEnabled { get; set; }

    public RuleEditorViewModel(IPatchRepository repository, IDescriptionGeneratorService descriptionGenerator)
    {
        _repository = repository;
        _descriptionGenerator = descriptionGenerator;

        // Any Move on the collection is persisted, including one made directly on the collection
        // rather than through MoveOperation; adds and removes are not handled here.
        Operations.CollectionChanged += (_, e) =>
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Move)
                PersistOperations();
        };
    }

    /// <summary>
    /// Returns null when versioning is off or no rule is loaded; otherwise it returns whatever the
    /// repository's commit returns.
    /// </summary>
    public PatchRuleVersion CommitVersion()
    {
        if (!VersioningEnabled || !_hasRule || _ruleId == 0)
            return null;

        return _repository.CommitVersionIfChanged(_ruleId);
    }

    /// <summary>
    /// Fetches the rule again by id and reloads it, which resets history. If the repository no
    /// longer has the rule, the current state is kept. The ids match, so LoadRule makes no version
    /// commit.
    /// </summary>
    public void ReloadCurrentRule()
    {
        if (!_hasRule || _ruleId == 0)
            return;

        var rule = _repository.GetRuleById(_ruleId);
        if (rule is null)
            return;

        LoadRule(rule);
    }

    /// <summary>
    /// Switching to a different rule, or to null, first commits a version of the previous rule. If
    /// that commit fails, the error is logged and rethrown before any state changes, so the editor
    /// still shows the old rule.
    /// </summary>
    public void LoadRule(PatchRule rule)
    {
        if (VersioningEnabled && _hasRule && _ruleId != 0 && rule?.Id != _ruleId)
        {
            try
            {
                _repository.CommitVersionIfChanged(_ruleId);
            }
            catch (Exception ex)
            {
                GuiOperationLog.Write("rule_version_commit_failed", new Dictionary<string, object?>
                {
                    ["ruleId"] = _ruleId,
                    ["error"] = ex.Message
                });
                throw;
            }
        }

        // Suppression covers the whole rebuild, so creating view models and changing the selection
        // cannot write the half-built list back to the repository.
        _suppressSave = true;
        try
        {
            Operations.Clear();
            SelectedOperation = null;

            if (rule is null)
            {
                _ruleId = 0;
                CurrentRule = null;
                Document = null;
                HasRule = false;
                GuiOperationLog.Write("rule_unloaded");
                return;
            }

            _ruleId = rule.Id;
            CurrentRule = rule;
            Document = rule.Document;

            foreach (var op in rule.Operations)
                Operations.Add(CreateViewModel(op));

            HasRule = true;
            RefreshHasValidationErrors();

            GuiOperationLog.Write("rule_loaded", BuildRuleLogContext(new Dictionary<string, object?>
            {
                ["operationsCount"] = Operations.Count,
                ["hasDocument"] = Document is not null
            }));
        }
        finally
        {
            _suppressSave = false;
        }

        // Reached only for a non-null rule, because the null branch returns inside the try.
        // History restarts with the loaded state as its single entry, so undo cannot go back past
        // a load.
        _history.Clear();
        _history.Push(CaptureSnapshot());
        NotifyHistoryChanged();
    }

    private void RefreshHasValidationErrors()
    {
        // Stops at the first operation with errors; an empty list counts as valid.
        bool anyErrors = false;
        foreach (var op in Operations)
        {
            if (op.HasErrors)
            {
                anyErrors = true;
                break;
            }
        }
        HasValidationErrors = anyErrors;
    }

    /// <summary>
    /// A null data value clears the document. The octet-stream fallback applies only to the
    /// in-memory document, while the repository receives the mime value exactly as passed, null
    /// included.
    /// </summary>
    public void SetDocument(byte[] data, string mime)
    {
        if (!_hasRule) return;

        PatchDocument doc = null;
        if (data is not null)
        {
            doc = new PatchDocument
            {
                Data = data,
                MimeType = mime ?? "application/octet-stream"
            };
        }

        Document = doc;
        _repository.UpdateDocument(_ruleId, data, mime);
        GuiOperationLog.Write("rule_document_set", BuildRuleLogContext(new Dictionary<string, object?>
        {
            ["mimeType"] = mime,
            ["sizeBytes"] = data?.Length ?? 0,
            ["cleared"] = data is null
        }));

        // No built list is passed, so the snapshot builds every operation view model again.
        PushHistoryIfNeeded();
    }

    public void AddOperation(string typeKey)
    {
        if (!_hasRule) return;

        // An unknown key throws here, before anything is added to the list.
        var op = CreateDefaultOperation(typeKey);
        var vm = CreateViewModel(op);
        Operations.Add(vm);
        SelectedOperation = vm;
        GuiOperationLog.Write("rule_operation_added", BuildRuleLogContext(new Dictionary<string, object?>
        {
            ["operationType"] = typeKey,
            ["operationsCount"] = Operations.Count
        }));
        PersistOperations();
    }

    /// <summary>
    /// Returns false without changes when no rule is loaded or the current operations already have
    /// errors. An empty sequence still returns true and runs a save.
    /// </summary>
    public bool AppendOperations(IEnumerable<PatchOperation> operations)
    {
        if (!_hasRule)
            return false;

        // Don't append to (and save) a rule that currently has validation errors.
        RefreshHasValidationErrors();
        if (_hasValidationErrors)
            return false;

        // Any NotifyOperationEdited raised while the new view models are created is ignored, so
        // the batch ends in exactly one PersistOperations call.
        _suppressSave = true;
        try
        {
            OperationViewModel last = null;
            foreach (var op in operations)
            {
                var vm = CreateViewModel(op);
                Operations.Add(vm);
                last = vm;
            }

            if (last is not null)
                SelectedOperation = last;
        }
        finally
        {
            _suppressSave = false;
        }

        PersistOperations();
        GuiOperationLog.Write("rule_operations_appended", BuildRuleLogContext(new Dictionary<string, object?>
        {
            ["operationsCount"] = Operations.Count
        }));
        return true;
    }

    public bool InsertOperation(PatchOperation operation, int? index)
    {
        if (!_hasRule)
            return false;

        // Same as AppendOperations: don't save when the current rule is invalid.
        RefreshHasValidationErrors();
        if (_hasValidationErrors)
            return false;

        // Null means append. Out-of-range values are clamped: with 4 operations, -3 becomes 0 and
        // 10 becomes 4.
        int insertIndex = index ?? Operations.Count;
        if (insertIndex < 0)
            insertIndex = 0;
        if (insertIndex > Operations.Count)
            insertIndex = Operations.Count;

        _suppressSave = true;
        try
        {
            var vm = CreateViewModel(operation);
            Operations.Insert(insertIndex, vm);
            SelectedOperation = vm;
        }
        finally
        {
            _suppressSave = false;
        }

        GuiOperationLog.Write("rule_operation_inserted", BuildRuleLogContext(new Dictionary<string, object?>
        {
            ["operationType"] = operation.GetType().Name,
            ["index"] = insertIndex,
            ["operationsCount"] = Operations.Count
        }));
        PersistOperations();
        return true;
    }

    public void ClearOperations()
    {
        if (!_hasRule)
            return;
        if (Operations.Count == 0)
            return;

        // Captured before Clear, because the log entry needs the count that was removed.
        int removed = Operations.Count;
        _suppressSave = true;
        try
        {
            Operations.Clear();
            SelectedOperation = null;
        }
        finally
        {
            _suppressSave = false;
        }

        GuiOperationLog.Write("rule_operations_cleared", BuildRuleLogContext(new Dictionary<string, object?>
        {
            ["removedCount"] = removed
        }));
        // Clearing removes every operation, including the ones that caused errors, so leave HasValidationErrors false.
        HasValidationErrors = false;
        // With the list empty, this saves an empty operation list and pushes a history snapshot.
        PersistOperations();
    }

    public void RemoveOperation(OperationViewModel vm)
    {
        if (!_hasRule) return;

        // Reference lookup; a view model that is not in the list is ignored.
        int index = Operations.IndexOf(vm);
        if (index < 0)
            return;

        // Logs the view model's type name, not the model operation's.
        string opType = vm.GetType().Name;

        Operations.RemoveAt(index);
        // Selection moves to the item that now sits at the removed index, or to the new last item.
        // Example: removing index 2 of 3 leaves 2 items, and Math.Min(2, 1) selects index 1.
        if (SelectedOperation == vm)
            SelectedOperation = Operations.Count > 0
                ? Operations[Math.Min(index, Operations.Count - 1)]
                : null;
        GuiOperationLog.Write("rule_operation_removed", BuildRuleLogContext(new Dictionary<string, object?>
        {
            ["operationType"] = opType,
            ["index"] = index,
            ["operationsCount"] = Operations.Count
        }));
        PersistOperations();
    }

    public void MoveOperation(OperationViewModel vm, int newIndex)
    {
        if (!_hasRule) return;

        int oldIndex = Operations.IndexOf(vm);
        // Equality is tested against the requested index before clamping. With 5 operations,
        // newIndex 99 is clamped to 4.
        if (oldIndex < 0 || oldIndex == newIndex)
            return;

        if (newIndex < 0)
            newIndex = 0;
        if (newIndex > Operations.Count - 1)
            newIndex = Operations.Count - 1;

        Operations.Move(oldIndex, newIndex);
        GuiOperationLog.Write("rule_operation_moved", BuildRuleLogContext(new Dictionary<string, object?>
        {
            ["fromIndex"] = oldIndex,
            ["toIndex"] = newIndex
        }));
        PersistOperations();
    }

    /// <summary>
    /// Re-validates and re-describes the edited operation before saving, so HasErrors is current
    /// when PersistOperations checks it.
    /// </summary>
    public void NotifyOperationEdited(OperationViewModel vm)
    {
        if (_suppressSave) return;

        vm.RefreshState(_descriptionGenerator);
        PersistOperations();
    }

    private void PersistOperations()
    {
        // When any operation has errors, nothing is saved, OperationsChanged is not raised and no
        // history entry is added; only HasValidationErrors is updated.
        if (_suppressSave || !_hasRule) return;

        // When any operation is invalid, skip saving and mark the UI as invalid.
        bool anyErrors = false;
        foreach (var op in Operations)
        {
            if (op.HasErrors)
            {
                anyErrors = true;
                break;
            }
        }
        HasValidationErrors = anyErrors;
        if (anyErrors)
            return;

        // Built once and reused for the history snapshot, so each view model is built only a
        // single time per save.
        var built = new List<PatchOperation>(Operations.Count);
        foreach (var vm in Operations)
            built.Add(vm.Build());

        _repository.UpdateOperations(_ruleId, built);
        OperationsChanged?.Invoke(this, EventArgs.Empty);

        PushHistoryIfNeeded(built);
    }

    // ---- Undo/Redo history ------------

    private readonly RuleEditorHistory _history = new();

    /// <summary>
    /// These are raised together with HistoryChanged through NotifyHistoryChanged, not by the
    /// history object itself.
    /// </summary>
    public bool CanUndo => _history.CanUndo;
    public bool CanRedo => _history.CanRedo;

    public event EventHandler HistoryChanged;

    public bool Undo()
    {
        if (!_hasRule) return false;
        // A null snapshot means there is nothing to undo, so state and listeners stay unchanged.
        var snapshot = _history.Undo();
        if (snapshot is null)
            return false;

        ApplySnapshot(snapshot);
        GuiOperationLog.Write("editor_history_undo", BuildRuleLogContext(new Dictionary<string, object?>
        {
            ["operationsCount"] = Operations.Count,
            ["hasDocument"] = Document is not null
        }));
        NotifyHistoryChanged();
        return true;
    }

    public bool Redo()
    {
        if (!_hasRule) return false;
        // A null snapshot means there is nothing to redo.
        var snapshot = _history.Redo();
        if (snapshot is null)
            return false;

        ApplySnapshot(snapshot);
        GuiOperationLog.Write("editor_history_redo", BuildRuleLogContext(new Dictionary<string, object?>
        {
            ["operationsCount"] = Operations.Count,
            ["hasDocument"] = Document is not null
        }));
        NotifyHistoryChanged();
        return true;
    }

    /// <summary>
    /// Uses the given operations when the caller has just built them; otherwise it builds each view
    /// model. The document is taken from the current Document property.
    /// </summary>
    private EditorSnapshot CaptureSnapshot(IReadOnlyList<PatchOperation> builtOps = null)
    {
        IReadOnlyList<PatchOperation> ops;
        if (builtOps is not null)
        {
            ops = builtOps;
        }
        else
        {
            var list = new List<PatchOperation>(Operations.Count);
            foreach (var vm in Operations)
                list.Add(vm.Build());
            ops = list;
        }

        return new EditorSnapshot(ops, Document);
    }

    /// <summary>
    /// Push reports whether it added an entry, and listeners are notified only in that case.
    /// </summary>
    private void PushHistoryIfNeeded(IReadOnlyList<PatchOperation> builtOps = null)
    {
        if (_isRestoring || !_hasRule)
            return;

        bool pushed = _history.Push(CaptureSnapshot(builtOps));
        if (pushed)
            NotifyHistoryChanged();
    }

    /// <summary>
    /// The list is rebuilt under both flags. The repository is then written directly, with the
    /// restored operations and document, instead of through PersistOperations. _isRestoring stays
    /// set through those writes and the OperationsChanged event, so no handler reached from them
    /// records a history entry.
    /// </summary>
    private void ApplySnapshot(EditorSnapshot snapshot)
    {
        _isRestoring = true;
        _suppressSave = true;
        try
        {
            Operations.Clear();
            SelectedOperation = null;
            foreach (var op in snapshot.Operations)
                Operations.Add(CreateViewModel(op));
            Document = snapshot.Document;
            // Validation state is recomputed from the restored view models, but the save below
            // happens whether or not they have errors.
            RefreshHasValidationErrors();
        }
        finally
        {
            _suppressSave = false;
        }

        try
        {
            _repository.UpdateOperations(_ruleId, snapshot.Operations);
            _repository.UpdateDocument(_ruleId, snapshot.Document?.Data, snapshot.Document?.MimeType);

            OperationsChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _isRestoring = false;
        }
    }

    /// <summary>
    /// Raises the CanUndo and CanRedo changes first, then HistoryChanged.
    /// </summary>
    private void NotifyHistoryChanged()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    private OperationViewModel CreateViewModel(PatchOperation op)
    {
        // Each supported model type maps to its own view model type; any other type throws with a
        // localized message that names the type.
        OperationViewModel vm = op switch
        {
            FillOperation f => new FillOperationViewModel(f),
            FillRangeOperation fr => new FillRangeOperationViewModel(fr),
            WriteOperation w => new WriteOperationViewModel(w),
            AssertBytesOperation a => new AssertBytesOperationViewModel(a),
            AssertFileSizeOperation afs => new AssertFileSizeOperationViewModel(afs),
            ReplaceByValueOperation r => new ReplaceByValueOperationViewModel(r),
            CopyBlockOperation c => new CopyBlockOperationViewModel(c),
            ReadBytesOperation rb => new ReadBytesOperationViewModel(rb),
            AssertAsciiPhraseOperation apo => new AssertAsciiPhraseOperationViewModel(apo),
            _ => throw new InvalidOperationException(LocalizationService.Format("OperationType_Unsupported", op.GetType().Name))
        };
        // The owner is attached before the first RefreshState call.
        vm.AttachOwner(this);
        vm.RefreshState(_descriptionGenerator);
        return vm;
    }

    /// <summary>
    /// The keys here must match those in AvailableTypes; any other key throws ArgumentException.
    /// </summary>
    private static PatchOperation CreateDefaultOperation(string typeKey) => typeKey switch
    {
        "fill" => new FillOperation(0, 1, [0x00]),
        "fill_range" => new FillRangeOperation(0, 0, [0x00]),
        "write" => new WriteOperation(0, [0x00]),
        "assert_bytes" => new AssertBytesOperation(0, [0x00]),
        "assert_file_size" => new AssertFileSizeOperation(0, 0),
        "replace_by_value" => new ReplaceByValueOperation([0x00], [0x00]),
        "copy_block" => new CopyBlockOperation(0, 0, 0),
        "read_bytes" => new ReadBytesOperation(0, 1),
        "assert_ascii_phrase" => new AssertAsciiPhraseOperation("???"),
        _ => throw new ArgumentException(LocalizationService.Format("OperationType_Unknown", typeKey))
    };

    /// <summary>
    /// A new list is built on every access, so labels are read from LocalizationService at the
    /// moment they are used.
    /// </summary>
    public static IReadOnlyList<(string Key, string Label)> AvailableTypes =>
    [
        ("fill", LocalizationService.GetString("OperationType_Fill")),
        ("fill_range", LocalizationService.GetString("OperationType_FillRange")),
        ("write", LocalizationService.GetString("OperationType_Write")),
        ("assert_bytes", LocalizationService.GetString("OperationType_AssertBytes")),
        ("assert_file_size", LocalizationService.GetString("OperationType_AssertFileSize")),
        ("replace_by_value", LocalizationService.GetString("OperationType_ReplaceByValue")),
        ("copy_block", LocalizationService.GetString("OperationType_CopyBlock")),
        ("read_bytes", LocalizationService.GetString("OperationType_ReadBytes")),
        ("assert_ascii_phrase", LocalizationService.GetString("OperationType_AssertAsciiPhrase"))
    ];

    /// <summary>
    /// Starts from the rule id and the current rule's brand, feature and variant, which are null
    /// when no rule is loaded. Keys in extra overwrite base keys of the same name.
    /// </summary>
    private IReadOnlyDictionary<string, object?> BuildRuleLogContext(IReadOnlyDictionary<string, object?> extra = null)
    {
        var dict = new Dictionary<string, object?>(8)
        {
            ["ruleId"] = _ruleId,
            ["brand"] = CurrentRule?.Brand,
            ["feature"] = CurrentRule?.Feature,
            ["variant"] = CurrentRule?.Variant,
        };

        if (extra is not null)
        {
            foreach (var kv in extra)
                dict[kv.Key] = kv.Value;
        }

        return dict;
    }
}
