using BrateTix.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrateTix.Shared.ViewModels;

/// <summary>
/// State of the main window: the tree filter, the signed-in user and the rule editor.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private string _filter = string.Empty;

    [ObservableProperty]
    private string? _currentUserEmail;

    [ObservableProperty]
    private bool _isDemoMode;

    public MainViewModel(RuleEditorViewModel ruleEditor)
    {
        RuleEditor = ruleEditor;
        // Read at each commit, so versions record whoever is signed in at that moment.
        RuleEditor.AuthorProvider = () => CurrentUserEmail!;
    }

    public RuleEditorViewModel RuleEditor { get; }

    public PatchRuleVersion? CommitCurrentRuleVersion() => RuleEditor.CommitVersion();
}
