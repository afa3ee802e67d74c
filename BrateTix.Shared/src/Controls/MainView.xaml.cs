/*
 * Binds the home tab's controls to MainViewModel and its RuleEditor. The rule tree is rebuilt from
 * the repository each time the filter changes, and invoking a variant node loads that rule into
 * the editor. Changes on the editor flow back through OnEditorPropertyChanged: a new Document goes
 * to Reader, and a new SelectedOperation picks the fields template stored under its TypeKey. The
 * operation buttons forward to the editor. Opening the document in a new tab is raised as
 * OpenDocumentRequested for the hosting window to handle.
 */
using System;
using System.ComponentModel;
using BrateTix.Shared.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BrateTix.Shared.Controls;

/// <summary>
/// The home tab: the rule tree with its filter, the selected rule's operations and fields, and its
/// document.
/// </summary>
public sealed partial class MainView : UserControl
{
    private bool _isDemoMode;

    public MainView(MainViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();

        // Each item's Tag carries the type key that Add_Click reads back. Selecting index 0 means
        // Add works before the user picks a type.
        foreach (var (key, label) in RuleEditorViewModel.AvailableTypes)
            TypePicker.Items.Add(new ComboBoxItem { Content = label, Tag = key });
        TypePicker.SelectedIndex = 0;

        // Only a Filter change rebuilds the tree, so ApplyRestoredFilter refreshes it through this
        // handler too.
        ViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.Filter))
                RefreshTree();
        };
        ViewModel.RuleEditor.PropertyChanged += OnEditorPropertyChanged;
        Reader.OpenInNewTabClicked += OnOpenInNewTab;
        Reader.FileDropped += (_, e) => ViewModel.RuleEditor.SetDocument(e.Data, e.MimeType);
        // This first build is needed because the handler above only fires on later filter changes.
        RefreshTree();
    }

    public MainViewModel ViewModel { get; }

    /// <summary>Gives the hosting window's handle, for dialogs that need an owner.</summary>
    public Func<IntPtr>? WindowHandleProvider { get; set; }

    public event EventHandler<DocumentTabRequestedEventArgs>? OpenDocumentRequested;

    public event EventHandler<OpenTabRequestedEventArgs>? OpenTabRequested;

    public Action<UIElement>? CloseHostedTab { get; set; }

    public Action? ActivateHomeTab { get; set; }

    /// <summary>In demo mode the document is drawn so that it can't be read.</summary>
    public bool IsDemoMode
    {
        get => _isDemoMode;
        set
        {
            _isDemoMode = value;
            // Obscure is set before SetDocument, so the current document is shown again in the new
            // mode.
            Reader.Obscure = value;
            Reader.SetDocument(ViewModel.RuleEditor.Document);
        }
    }

    /// <summary>The tree follows the filter through the view model's change handler.</summary>
    public void ApplyRestoredFilter(string filter) => ViewModel.Filter = filter;

    private void RefreshTree()
    {
        var repository = ViewModel.RuleEditor.Repository;
        var filter = ViewModel.Filter ?? string.Empty;
        // Clearing first makes each rebuild replace the old nodes rather than add to them.
        RuleTree.RootNodes.Clear();
        foreach (var brand in repository.GetBrandsMatching(filter))
        {
            var brandNode = new TreeViewNode { Content = brand };
            foreach (var feature in repository.GetFeaturesMatching(brand, filter))
            {
                var featureNode = new TreeViewNode { Content = feature };
                foreach (var variant in repository.GetVariantsMatching(brand, feature, filter))
                    featureNode.Children.Add(new TreeViewNode { Content = variant });
                brandNode.Children.Add(featureNode);
            }
            RuleTree.RootNodes.Add(brandNode);
        }
    }

    private void RuleTree_ItemInvoked(TreeView sender, TreeViewItemInvokedEventArgs args)
    {
        // Only a variant (brand / feature / variant, depth 2) names a rule.
        if (args.InvokedItem is not TreeViewNode { Depth: 2 } variant)
            return;
        // A depth-2 node always has a feature parent and a brand grandparent. Their Content
        // strings and the variant's name together pick the rule.
        var feature = variant.Parent;
        var brand = feature.Parent;
        ViewModel.RuleEditor.LoadRule(ViewModel.RuleEditor.Repository.GetRule(
            (string)brand.Content, (string)feature.Content, (string)variant.Content)!);
    }

    private void OnEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RuleEditorViewModel.Document))
        {
            Reader.SetDocument(ViewModel.RuleEditor.Document);
        }
        else if (e.PropertyName == nameof(RuleEditorViewModel.SelectedOperation))
        {
            var operation = ViewModel.RuleEditor.SelectedOperation;
            // The template is looked up in this control's Resources by TypeKey, for example "fill"
            // for a FillOperationViewModel. With no operation, the presenter is emptied.
            FieldsPresenter.ContentTemplate = operation is null ? null : (DataTemplate)Resources[operation.TypeKey];
            FieldsPresenter.Content = operation;
        }
    }

    private void OnOpenInNewTab(object? sender, EventArgs e)
    {
        var editor = ViewModel.RuleEditor;
        // With no document or no loaded rule there is nothing to open. Otherwise the tab title
        // joins the rule's path, for example "Brand / Feature / Variant".
        if (editor.Document is null || editor.CurrentRule is null)
            return;
        var rule = editor.CurrentRule;
        OpenDocumentRequested?.Invoke(this,
            new DocumentTabRequestedEventArgs(editor.Document, $"{rule.Brand} / {rule.Feature} / {rule.Variant}"));
    }

    // The list passes a new selection to the editor but not the loss of one: the list deselects an
    // item that is moved or removed, while the editor keeps or passes on its selection.
    private void OperationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (OperationList.SelectedItem is OperationViewModel operation)
            ViewModel.RuleEditor.SelectedOperation = operation;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // The Tag is the type key that the constructor stored on each picker item.
        if (TypePicker.SelectedItem is ComboBoxItem { Tag: string typeKey })
            ViewModel.RuleEditor.AddOperation(typeKey);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.RuleEditor.SelectedOperation is { } operation)
            ViewModel.RuleEditor.RemoveOperation(operation);
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);

    private void MoveDown_Click(object sender, RoutedEventArgs e) => MoveSelected(1);

    private void MoveSelected(int step)
    {
        var editor = ViewModel.RuleEditor;
        if (editor.SelectedOperation is not { } operation)
            return;
        // The move is skipped when the target would fall outside the list. For example, the first
        // item with step -1 gives target -1.
        var target = editor.Operations.IndexOf(operation) + step;
        if (target >= 0 && target < editor.Operations.Count)
        {
            editor.MoveOperation(operation, target);
            // The list deselects the moved item, and the handler above does not pass on that loss,
            // so the item is selected again to keep it shown.
            OperationList.SelectedItem = operation;
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => ViewModel.RuleEditor.ClearOperations();

    private void Undo_Click(object sender, RoutedEventArgs e) => ViewModel.RuleEditor.Undo();

    private void Redo_Click(object sender, RoutedEventArgs e) => ViewModel.RuleEditor.Redo();

    /// <summary>
    /// Passing null data and a null MIME type removes the rule's document.
    /// </summary>
    private void RemoveDocument_Click(object sender, RoutedEventArgs e) => ViewModel.RuleEditor.SetDocument(null!, null!);
}
