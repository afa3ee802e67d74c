using System;
using System.Collections.Generic;
using BrateTix.Model;
using BrateTix.Shared.Services.Localization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrateTix.Shared.ViewModels;

/// <summary>
/// Editor for one operation of the rule: its fields are text until <see cref="TryBuild"/> turns
/// them into a <see cref="PatchOperation"/> or reports one error line per bad field.
/// </summary>
public abstract partial class OperationViewModel : ObservableObject
{
    private RuleEditorViewModel? _owner;

    [ObservableProperty]
    private bool _hasErrors;

    [ObservableProperty]
    private IReadOnlyList<string> _errors = [];

    [ObservableProperty]
    private string _description = string.Empty;

    public abstract string TypeKey { get; }

    public abstract string TypeLabel { get; }

    protected abstract bool TryBuild(out PatchOperation? operation, IList<string> errors);

    /// <summary>
    /// Edits report to this editor from now on; edits made before, by the constructors, report
    /// nowhere.
    /// </summary>
    public void AttachOwner(RuleEditorViewModel owner) => _owner = owner;

    protected void NotifyEdited() => _owner?.NotifyOperationEdited(this);

    /// <summary>
    /// Validates the fields and refreshes <see cref="HasErrors"/>, <see cref="Errors"/> and, when
    /// they are valid, <see cref="Description"/>.
    /// </summary>
    public void RefreshState(IDescriptionGeneratorService descriptionGenerator)
    {
        var errors = new List<string>();
        var valid = TryBuild(out var operation, errors);
        Errors = errors;
        HasErrors = !valid;
        if (valid)
            Description = descriptionGenerator.Generate([operation!])[0];
    }

    /// <summary>The operation the fields describe; only called when they are valid.</summary>
    public PatchOperation Build() =>
        TryBuild(out var operation, new List<string>())
            ? operation!
            : throw new InvalidOperationException($"{TypeLabel} has invalid fields.");
}
