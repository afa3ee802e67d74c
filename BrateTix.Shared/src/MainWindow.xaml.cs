/*
 * Builds the main window: a custom title bar, a status bar with version and session details, and
 * three tab strips (left dock, center, right dock) whose closable tabs MainView can open and the
 * user can close, drag between strips or drop outside into a new window. Every change to the
 * strips ends in UpdateDockLayout, which shows a side pane only while it holds closable tabs. Two
 * drag fields are set when a drag starts and cleared on drop, completion or close. Window bounds,
 * theme and filter are restored from IWindowStateService during construction and saved back on
 * closing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrateTix.Model.Auth;
using BrateTix.Shared.Controls;
using BrateTix.Shared.Services;
using BrateTix.Shared.Services.Localization;
using BrateTix.Shared.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Windows.Graphics;
using Windows.System;

namespace BrateTix.Shared;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Width a side pane gets when it goes from hidden to shown; the splitter handlers clamp user
    /// drags between MinDockPaneWidth and what is left of DockRoot after the minimum and the
    /// splitter.
    /// </summary>
    private const double DockPaneWidth = 510;
    private const double DockSplitterWidth = 6;
    private const double MinDockPaneWidth = 260;

    private readonly IWindowStateService _windowStateService;
    private readonly MainView _mainView;
    /// <summary>
    /// Set only while a tab drag is in progress: the strip the drag started from and the tab being
    /// dragged; ResetDragState clears both and disables the dock drop zones again.
    /// </summary>
    private TabView? _dragSourceHost;
    private TabViewItem? _draggedTab;
    /// <summary>
    /// Last known restored-state position and size; stays all zeros until RestoreWindowState loads
    /// saved bounds or OnAppWindowChanged sees the restored window move or resize, and OnClosing
    /// treats zero values as unset.
    /// </summary>
    private RectInt32 _normalBounds;

    public MainViewModel ViewModel { get; }

    public MainView MainView => _mainView;

    /// <summary>
    /// Convenience overload that passes a default MainWindowOptions to the full constructor.
    /// </summary>
    public MainWindow(MainViewModel viewModel, IWindowStateService windowStateService)
        : this(viewModel, windowStateService, new MainWindowOptions())
    {
    }

    public MainWindow(MainViewModel viewModel, IWindowStateService windowStateService, MainWindowOptions options)
    {
        ViewModel = viewModel;
        _windowStateService = windowStateService;

        // InitializeComponent must run first: every named element used below, such as AppTitleBar,
        // RootGrid and CenterTabs, is created here.
        InitializeComponent();

        Title = options.WindowTitle;
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        // The theme is restored before caption colors are applied, because
        // ApplyTitleBarButtonColors is given RootGrid.RequestedTheme and would otherwise color the
        // buttons for the theme RootGrid had before.
        RestoreTheme();
        ApplyTitleBarButtonColors(RootGrid.RequestedTheme);
        // The caption-button inset is recomputed both when the title bar resizes and when the
        // window is activated.
        AppTitleBar.SizeChanged += (_, _) => UpdateTitleBarInsets();
        Activated += (_, _) => UpdateTitleBarInsets();

        // The handle is supplied as a delegate, so it is resolved each time MainView asks for it
        // rather than at construction.
        _mainView = new MainView(ViewModel)
        {
            WindowHandleProvider = () => WindowNative.GetWindowHandle(this)
        };
        // MainView requests tabs through these events and delegates; the home-tab activator
        // selects index 0 of CenterTabs, where the home tab is added below.
        _mainView.OpenDocumentRequested += OnOpenDocumentRequested;
        _mainView.OpenTabRequested += OnOpenTabRequested;
        _mainView.CloseHostedTab = CloseTabHosting;
        _mainView.ActivateHomeTab = () =>
        {
            if (CenterTabs.TabItems.Count > 0)
                CenterTabs.SelectedItem = CenterTabs.TabItems[0];
        };

        // Caller hooks run after the tab events are wired and before the home tab is added, so
        // they can adjust MainView before it is shown.
        options.ConfigureMainView?.Invoke(_mainView);

        // Populate the in-window menu bar.
        options.ConfigureMenu?.Invoke(AppMenuBar, this);

        // The home tab is not closable, so GetClosableCount ignores it and the drag handlers
        // refuse to move it; UpdateDockLayout then collapses both empty side panes.
        CenterTabs.TabItems.Add(CreateHomeTab(_mainView, options.HomeTabHeader));
        UpdateDockLayout();
        StatusBarVersion.Text = FormatAppVersion();
        // Without a session in the options the email and license fields are left untouched until
        // SetAuthSession is called.
        if (options.AuthSession is { } authSession)
            ApplyAuthSessionToStatusBar(authSession);
        UpdateLanguageMenuChecks();

        AppWindow.Closing += OnClosing;
        AppWindow.Changed += OnAppWindowChanged;

        // Runs last because it pushes the saved filter into _mainView and may move, resize or
        // maximize the window.
        RestoreWindowState();
    }

    /// <summary>
    /// Set (or replace) the authenticated session shown in the status bar.
    /// </summary>
    public void SetAuthSession(AuthSession session)
    {
        ApplyAuthSessionToStatusBar(session);
    }

    /// <summary>
    /// Can run more than once; each call sets or clears the amber brush from that session's
    /// expiry.
    /// </summary>
    private void ApplyAuthSessionToStatusBar(AuthSession session)
    {
        StatusBarEmail.Text = session.Email;
        // The expiry is shown as a local calendar date, so a UTC timestamp near midnight can
        // display as the neighbouring day.
        var localUntil = session.LicenseValidTo.ToLocalTime().ToString("yyyy-MM-dd");
        // When the localized template is missing or empty an English fallback is used; otherwise
        // the template's {0} slot receives the date.
        var template = LocalizationService.GetString("StatusBar_LicenseUntil");
        StatusBarLicense.Text = string.IsNullOrEmpty(template)
            ? $"License valid until: {localUntil}"
            : string.Format(template, localUntil);
        // The separator is collapsed whenever the license text is empty.
        StatusBarSeparator.Visibility = string.IsNullOrEmpty(StatusBarLicense.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Amber warning when the license expires within 30 days.
        if (session.LicenseValidTo.ToUniversalTime() < DateTime.UtcNow.AddDays(30))
        {
            // The comparison is done in UTC: an expiry 29 days away, or already past, turns the
            // text amber, while one 31 days away takes the else branch.
            StatusBarLicense.Foreground = new SolidColorBrush(
                Windows.UI.Color.FromArgb(255, 255, 180, 0));
        }
        else
        {
            // ClearValue removes the local brush so the text falls back to its styled or inherited
            // foreground; this is what lets a renewed session drop the amber.
            StatusBarLicense.ClearValue(TextBlock.ForegroundProperty);
        }

        // The email and demo flag are mirrored into the view model and MainView;
        // ViewModel.IsDemoMode is also what decides whether document tabs opened later are
        // obscured.
        ViewModel.CurrentUserEmail = session.Email;

        ViewModel.IsDemoMode = session.IsDemo;
        _mainView.IsDemoMode = session.IsDemo;
    }

    private static string FormatAppVersion()
    {
        // Without an entry assembly or a version the status bar shows an empty string.
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        if (version is null) return string.Empty;
        var v = $"{version.Major}.{version.Minor}.{version.Build}";
        var template = LocalizationService.GetString("StatusBar_Version");
        return string.IsNullOrEmpty(template) ? $"v{v}" : string.Format(template, v);
    }

    private static TabViewItem CreateHomeTab(MainView view, string header) => new()
    {
        Header = header,
        IconSource = new SymbolIconSource { Symbol = Symbol.Home },
        IsClosable = false,
        Content = view
    };

    /// <summary>
    /// Appends the tab, selects it and re-evaluates dock visibility, so adding the first tab to the
    /// right strip makes the right pane appear.
    /// </summary>
    private void AddClosableTab(TabView host, TabViewItem tab)
    {
        host.TabItems.Add(tab);
        host.SelectedItem = tab;
        UpdateDockLayout();
    }

    private void OnOpenDocumentRequested(object? sender, DocumentTabRequestedEventArgs e)
    {
        Symbol icon;
        // Only image MIME types and PDF get a tab, matched case-insensitively so "IMAGE/PNG" also
        // opens; any other type returns here without logging or opening anything.
        if (e.Document.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            icon = Symbol.Pictures;
        else if (e.Document.MimeType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase))
            icon = Symbol.Document;
        else
            return;

        // Size is logged as 0 when the document has no data.
        GuiOperationLog.Write("document_tab_opened", new Dictionary<string, object?>
        {
            ["title"] = e.Title,
            ["mimeType"] = e.Document.MimeType,
            ["sizeBytes"] = e.Document.Data?.Length ?? 0
        });

        // The reader is obscured according to demo mode at the moment the tab is opened.
        var reader = new DocumentReader { ShowOpenInNewTab = false, Obscure = ViewModel.IsDemoMode };
        // SetDocument is deferred until the reader is in the visual tree; the handler stays
        // subscribed, so it runs again whenever the reader is loaded again, for example after its
        // tab moves to another strip.
        reader.Loaded += (_, _) => reader.SetDocument(e.Document);

        var tab = new TabViewItem
        {
            Header = e.Title,
            IconSource = new SymbolIconSource { Symbol = icon },
            IsClosable = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Content = reader
        };

        AddClosableTab(CenterTabs, tab);
    }

    /// <summary>
    /// Add the requested content to the center tab bar.
    /// </summary>
    private void OnOpenTabRequested(object? sender, OpenTabRequestedEventArgs e)
    {
        // Only the header text and the content's type name are logged, null when either is
        // missing; target is always "center" because this path only adds to CenterTabs.
        GuiOperationLog.Write("tab_opened", new Dictionary<string, object?>
        {
            ["header"] = e.Header?.ToString(),
            ["contentType"] = e.Content?.GetType().FullName,
            ["target"] = "center"
        });

        var tab = new TabViewItem
        {
            Header = e.Header,
            IconSource = e.Icon,
            IsClosable = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Content = e.Content
        };

        AddClosableTab(CenterTabs, tab);
    }

    /// <summary>
    /// Add a closable tab to the center tab bar.
    /// </summary>
    public void OpenTab(string header, UIElement content, IconSource? icon = null)
        => OnOpenTabRequested(this,
            new OpenTabRequestedEventArgs(header, content, icon));

    /// <summary>
    /// Walk every tab host (left, center, right) for a tab whose
    /// <see cref="ContentControl.Content"/> is of type <typeparamref name="T"/>.
    /// If one is found the host containing it activates it and the content
    /// is returned; otherwise returns null so the caller can compose a fresh
    /// content instance and pass it to <see cref="OpenTab"/> /
    /// <see cref="OpenTabOnRight"/>.
    /// </summary>
    public T? TryActivateExistingTab<T>() where T : class
    {
        // Strips are searched left, center, right and within each in tab order, so the first match
        // wins; the non-closable home tab counts too, so asking for MainView returns it.
        foreach (var host in new[] { LeftTabs, CenterTabs, RightTabs })
        {
            foreach (var item in host.TabItems)
            {
                if (item is TabViewItem tvi && tvi.Content is T typed)
                {
                    host.SelectedItem = tvi;
                    return typed;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Add a sub-control to the right-hand dock pane, creating the pane if it
    /// is not already open. Mirrors <see cref="OpenTab(string, UIElement, IconSource)"/> but
    /// targets the right pane.
    /// </summary>
    public void OpenTabOnRight(string header, UIElement content, IconSource? icon = null)
    {
        var tab = new TabViewItem
        {
            Header = header,
            IconSource = icon,
            IsClosable = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Content = content
        };

        // Unlike OpenTab this path writes no log entry; AddClosableTab's UpdateDockLayout is what
        // makes the right pane visible.
        AddClosableTab(RightTabs, tab);
    }

    private void Tabs_TabCloseRequested(TabView sender, TabViewTabCloseRequestedEventArgs args)
    {
        // The home tab and anything else not closable are ignored here.
        if (args.Tab is not { IsClosable: true } tab)
            return;

        GuiOperationLog.Write("tab_closed", new Dictionary<string, object?>
        {
            ["header"] = tab.Header?.ToString(),
            ["contentType"] = tab.Content?.GetType().FullName
        });

        // Disposable content is disposed before the tab leaves its strip; other content is simply
        // released with the tab.
        if (tab.Content is IDisposable disposable)
            disposable.Dispose();

        sender.TabItems.Remove(tab);
        // If the closed tab was being dragged, the drag fields are cleared so a later drop cannot
        // add a removed tab back.
        ResetDragStateFor(tab);
        UpdateDockLayout();
    }

    /// <summary>
    /// Dropping the tab past any TabView's bounds hosts it in a new top-level
    /// window that shares this window's theme.
    /// </summary>
    private void Tabs_TabDroppedOutside(TabView sender, TabViewTabDroppedOutsideEventArgs args)
    {
        if (args.Tab is not { IsClosable: true } tab)
            return;

        // The content is detached from the tab first because a XAML element can have only one
        // parent; left on the tab, adding it to the new window's grid would fail.
        var content = tab.Content as UIElement;
        tab.Content = null;
        sender.TabItems.Remove(tab);
        ResetDragStateFor(tab);
        UpdateDockLayout();

        // The new window is titled with the tab header text, or with this window's title when the
        // header is null.
        var newWindow = new Window
        {
            Title = tab.Header?.ToString() ?? Title
        };

        // The theme is copied once as a value, so toggling the theme later in this window does not
        // change windows already created.
        var root = new Grid { RequestedTheme = RootGrid.RequestedTheme };
        if (content is not null)
            root.Children.Add(content);
        newWindow.Content = root;
        // Closing the new window disposes the content, as closing the tab would have.
        newWindow.Closed += (_, _) => (content as IDisposable)?.Dispose();

        newWindow.Activate();
    }

    private void Tabs_TabDragStarting(TabView sender, TabViewTabDragStartingEventArgs args)
    {
        // The source strip is recorded so the drop handlers know where to remove the tab from; the
        // dock drop zones only take hit tests while a drag is running.
        _dragSourceHost = sender;
        _draggedTab = args.Tab;
        LeftDockDropZone.IsHitTestVisible = true;
        RightDockDropZone.IsHitTestVisible = true;
        // Marks the drag as a move, matching what every DragOver handler accepts, and captions it
        // with the localized text.
        args.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        args.Data.Properties.Title = LocalizationService.GetString("MainWindow_TabDrag_Move");
    }

    /// <summary>
    /// A drag that is cancelled, or that only reorders within a strip, ends here with no drop
    /// handler of ours; the drop zones are hidden again either way.
    /// </summary>
    private void Tabs_TabDragCompleted(TabView sender, TabViewTabDragCompletedEventArgs args)
    {
        // State is cleared only if args.Tab is the tab recorded when the drag started.
        ResetDragStateFor(args.Tab);
    }

    private void Tabs_TabStripDragOver(object sender, DragEventArgs e)
    {
        // Accepting Move on drag-over is what makes the strip a drop target; the same localized
        // caption is shown over strips and both dock zones.
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        e.DragUIOverride.Caption = LocalizationService.GetString("MainWindow_TabDrag_Move");
        e.DragUIOverride.IsCaptionVisible = true;
    }

    private void Tabs_TabStripDrop(object sender, DragEventArgs e)
    {
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        // Only TabView senders are handled; the dragged tab is appended to that strip.
        if (sender is TabView host)
            MoveDraggedTabToHost(host);
    }

    private void LeftDockDropZone_DragOver(object sender, DragEventArgs e)
    {
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        e.DragUIOverride.Caption = LocalizationService.GetString("MainWindow_TabDrag_Move");
        e.DragUIOverride.IsCaptionVisible = true;
    }

    private void LeftDockDropZone_Drop(object sender, DragEventArgs e)
    {
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        // A dock-zone drop always targets the fixed side strip, whichever strip the drag began in.
        MoveDraggedTabToHost(LeftTabs);
    }

    private void RightDockDropZone_DragOver(object sender, DragEventArgs e)
    {
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        e.DragUIOverride.Caption = LocalizationService.GetString("MainWindow_TabDrag_Move");
        e.DragUIOverride.IsCaptionVisible = true;
    }

    private void RightDockDropZone_Drop(object sender, DragEventArgs e)
    {
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        MoveDraggedTabToHost(RightTabs);
    }

    private void MoveDraggedTabToHost(TabView targetHost)
    {
        // A drop with no recorded drag, or of a non-closable tab, does nothing, so the home tab
        // never leaves the center strip.
        if (_draggedTab is not { IsClosable: true })
            return;

        // Falls back to searching every strip when the source was not recorded.
        var source = _dragSourceHost ?? FindHostContainingTab(_draggedTab);
        // Dropping onto the strip the tab came from only reselects it and clears the drag state;
        // the layout does not change.
        if (source is null || source == targetHost)
        {
            targetHost.SelectedItem = _draggedTab;
            ResetDragState();
            return;
        }

        // Removal comes before Add because the same TabViewItem cannot sit in two strips at once.
        if (source.TabItems.Contains(_draggedTab))
            source.TabItems.Remove(_draggedTab);

        targetHost.TabItems.Add(_draggedTab);
        targetHost.SelectedItem = _draggedTab;
        ResetDragState();
        // The layout is updated after the move, so a pane emptied by it collapses and a pane
        // receiving its first tab appears.
        UpdateDockLayout();
    }

    private TabView? FindHostContainingTab(TabViewItem tab)
    {
        foreach (var host in EnumerateTabHosts())
        {
            if (host.TabItems.Contains(tab))
                return host;
        }

        return null;
    }

    /// <summary>
    /// Closing an unrelated tab in the middle of a drag leaves the drag intact.
    /// </summary>
    private void ResetDragStateFor(TabViewItem tab)
    {
        if (_draggedTab == tab)
            ResetDragState();
    }

    private void ResetDragState()
    {
        _dragSourceHost = null;
        _draggedTab = null;
        LeftDockDropZone.IsHitTestVisible = false;
        RightDockDropZone.IsHitTestVisible = false;
    }

    /// <summary>
    /// Yields in the same left, center, right order that TryActivateExistingTab uses.
    /// </summary>
    private IEnumerable<TabView> EnumerateTabHosts()
    {
        yield return LeftTabs;
        yield return CenterTabs;
        yield return RightTabs;
    }

    /// <summary>
    /// Counts closable tabs only, so the home tab never keeps a pane open.
    /// </summary>
    private static int GetClosableCount(TabView host)
    {
        var count = 0;
        foreach (var item in host.TabItems)
        {
            if (item is TabViewItem { IsClosable: true })
                count++;
        }
        return count;
    }

    /// <summary>
    /// Each side pane is shown exactly when its strip holds at least one closable tab. Collapsing
    /// sets the column to 0, so a pane that reappears restarts at DockPaneWidth (510); while it
    /// stays open a dragged width is kept, since only widths of 0 or less are reset.
    /// </summary>
    private void UpdateDockLayout()
    {
        var leftCount = GetClosableCount(LeftTabs);
        var rightCount = GetClosableCount(RightTabs);
        var hasLeft = leftCount > 0;
        var hasRight = rightCount > 0;

        LeftDockHost.Visibility = hasLeft ? Visibility.Visible : Visibility.Collapsed;
        RightDockHost.Visibility = hasRight ? Visibility.Visible : Visibility.Collapsed;
        LeftDockSplitter.Visibility = hasLeft ? Visibility.Visible : Visibility.Collapsed;
        RightDockSplitter.Visibility = hasRight ? Visibility.Visible : Visibility.Collapsed;

        if (!hasLeft)
        {
            LeftDockColumn.Width = new GridLength(0);
            // MinWidth is cleared too, otherwise MinDockPaneWidth would hold the hidden column at
            // 260.
            LeftDockColumn.MinWidth = 0;
            LeftDockSplitterColumn.Width = new GridLength(0);
        }
        else
        {
            if (LeftDockColumn.Width.Value <= 0)
                LeftDockColumn.Width = new GridLength(DockPaneWidth);
            LeftDockColumn.MinWidth = MinDockPaneWidth;
            LeftDockSplitterColumn.Width = new GridLength(DockSplitterWidth);
        }

        if (!hasRight)
        {
            RightDockColumn.Width = new GridLength(0);
            RightDockColumn.MinWidth = 0;
            RightDockSplitterColumn.Width = new GridLength(0);
        }
        else
        {
            if (RightDockColumn.Width.Value <= 0)
                RightDockColumn.Width = new GridLength(DockPaneWidth);
            RightDockColumn.MinWidth = MinDockPaneWidth;
            RightDockSplitterColumn.Width = new GridLength(DockSplitterWidth);
        }
    }

    /// <summary>
    /// Finds the first closable tab in any strip whose content is the given element, disposes that
    /// content if it is disposable and removes the tab; an element no tab holds changes nothing.
    /// Unlike Tabs_TabCloseRequested no log entry is written and drag state is left as it is.
    /// </summary>
    private void CloseTabHosting(UIElement content)
    {
        foreach (var host in EnumerateTabHosts())
        {
            for (var i = 0; i < host.TabItems.Count; i++)
            {
                if (host.TabItems[i] is TabViewItem { IsClosable: true } tab && tab.Content == content)
                {
                    if (tab.Content is IDisposable disposable)
                        disposable.Dispose();

                    host.TabItems.RemoveAt(i);
                    UpdateDockLayout();
                    return;
                }
            }
        }
    }

    private void LeftDockSplitter_ManipulationDelta(object sender, Microsoft.UI.Xaml.Input.ManipulationDeltaRoutedEventArgs e)
    {
        // The pane may grow until only MinDockPaneWidth plus the splitter remain of DockRoot;
        // Math.Max keeps the upper bound at or above the minimum, since Math.Clamp throws when max
        // is below min. Example: DockRoot 1600 wide gives a maximum of 1334, and a 510 pane
        // dragged 40 to the right becomes 550.
        var maxLeft = Math.Max(MinDockPaneWidth, DockRoot.ActualWidth - MinDockPaneWidth - DockSplitterWidth);
        var newWidth = LeftDockColumn.Width.Value + e.Delta.Translation.X;
        newWidth = Math.Clamp(newWidth, MinDockPaneWidth, maxLeft);
        LeftDockColumn.Width = new GridLength(newWidth);
    }

    private void RightDockSplitter_ManipulationDelta(object sender, Microsoft.UI.Xaml.Input.ManipulationDeltaRoutedEventArgs e)
    {
        var maxRight = Math.Max(MinDockPaneWidth, DockRoot.ActualWidth - MinDockPaneWidth - DockSplitterWidth);
        // The horizontal delta is subtracted because the right pane lies right of its splitter:
        // dragging 40 to the left turns 510 into 550, with the same clamp as the left side.
        var newWidth = RightDockColumn.Width.Value - e.Delta.Translation.X;
        newWidth = Math.Clamp(newWidth, MinDockPaneWidth, maxRight);
        RightDockColumn.Width = new GridLength(newWidth);
    }

    // ── Menu handlers ────────────────────────────────────────────────────

    private void CloseMenu_Click(object sender, RoutedEventArgs e)
    {
        GuiOperationLog.Write("menu_file_close_clicked", null);
        Close();
    }

    private void SubmitTicketMenu_Click(object sender, RoutedEventArgs e)
    {
        GuiOperationLog.Write("menu_help_submit_ticket_clicked", null);

        // The subject uses local time to the second, for example
        // "BrateTix_2024-01-31_14-05-09_Ticket", and is escaped to keep it valid inside the
        // mailto URI.
        var subject = $"BrateTix_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_Ticket";
        // The launch is fire-and-forget; its result is not checked.
        _ = Launcher.LaunchUriAsync(new Uri(
            "mailto:support@helpdesk.example?subject=" + Uri.EscapeDataString(subject)));
    }

    /// <summary>
    /// A ContentDialog in a desktop window needs a XamlRoot, taken from RootGrid so the dialog
    /// appears over this window; only a close button is shown.
    /// </summary>
    private async Task ShowDialogAsync(string title, string content)
    {
        var local = LocalizationService.Instance;
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            CloseButtonText = local.Get("LanguageChanged_Dialog_Close"),
            XamlRoot = RootGrid.XamlRoot
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// These codes must match the ones compared in UpdateLanguageMenuChecks.
    /// </summary>
    private void LangEnglish_Click(object sender, RoutedEventArgs e) => OnLanguageSelected("en-US");
    private void LangSpanish_Click(object sender, RoutedEventArgs e) => OnLanguageSelected("es-ES");

    private async void OnLanguageSelected(string language)
    {
        // Runs before the early return, so clicking the language already active still resets both
        // check marks to the current language.
        UpdateLanguageMenuChecks();

        if (string.Equals(LocalizationService.CurrentLanguage, language, StringComparison.OrdinalIgnoreCase))
            return;

        // Logged before SetLanguage, so "from" still holds the old language.
        GuiOperationLog.Write("language_changed", new Dictionary<string, object?>
        {
            ["from"] = LocalizationService.CurrentLanguage,
            ["to"] = language
        });

        LocalizationService.SetLanguage(language);

        var local = LocalizationService.Instance;
        var dialog = new ContentDialog
        {
            Title = local.Get("LanguageChanged_Dialog_Title"),
            Content = local.Get("LanguageChanged_Dialog_Content"),
            CloseButtonText = local.Get("LanguageChanged_Dialog_Close"),
            XamlRoot = RootGrid.XamlRoot
        };
        await dialog.ShowAsync();
    }

    private void UpdateLanguageMenuChecks()
    {
        var current = LocalizationService.CurrentLanguage;
        LangEnglishItem.IsChecked = string.Equals(current, "en-US", StringComparison.OrdinalIgnoreCase);
        LangSpanishItem.IsChecked = string.Equals(current, "es-ES", StringComparison.OrdinalIgnoreCase);
    }

    // ── Theme toggle ─────────────────────────────────────────────────────

    private void ThemeToggle_Click(object sender, RoutedEventArgs e)
    {
        // Any theme other than Dark, including Default, toggles to Dark.
        var newTheme = RootGrid.RequestedTheme == ElementTheme.Dark
            ? ElementTheme.Light
            : ElementTheme.Dark;
        GuiOperationLog.Write("theme_toggled", new Dictionary<string, object?>
        {
            ["from"] = RootGrid.RequestedTheme.ToString(),
            ["to"] = newTheme.ToString()
        });
        // RootGrid re-themes the XAML under it, but the caption buttons belong to the system title
        // bar, so their colors are applied again by hand.
        RootGrid.RequestedTheme = newTheme;
        ApplyTitleBarButtonColors(newTheme);
    }

    /// <summary>
    /// Caption buttons keep transparent backgrounds so the custom title bar shows through;
    /// foregrounds are black for Light and white for any other theme, with the same lower alpha
    /// values used for inactive text and for hover and pressed backgrounds in both.
    /// </summary>
    private void ApplyTitleBarButtonColors(ElementTheme theme)
    {
        var titleBar = AppWindow.TitleBar;
        titleBar.ButtonBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
        titleBar.ButtonInactiveBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);

        if (theme == ElementTheme.Light)
        {
            titleBar.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, 0, 0, 0);
            titleBar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(204, 0, 0, 0);
            titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(51, 0, 0, 0);
            titleBar.ButtonHoverForegroundColor = Windows.UI.Color.FromArgb(255, 0, 0, 0);
            titleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(34, 0, 0, 0);
            titleBar.ButtonPressedForegroundColor = Windows.UI.Color.FromArgb(255, 0, 0, 0);
        }
        else
        {
            titleBar.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);
            titleBar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(204, 255, 255, 255);
            titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(51, 255, 255, 255);
            titleBar.ButtonHoverForegroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);
            titleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(34, 255, 255, 255);
            titleBar.ButtonPressedForegroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);
        }
    }

    private void ConfigureTitleBarButtons()
    {
        ApplyTitleBarButtonColors(RootGrid.RequestedTheme);
    }

    /// <summary>
    /// Read the right inset reserved for the caption buttons and resize the
    /// inset column so the title row stops short of min/max/close.
    /// </summary>
    private void UpdateTitleBarInsets()
    {
        // RightInset is in physical pixels while GridLength is in DIPs, so it is divided by the
        // rasterization scale: 138 px at scale 1.5 becomes 92. Before the title bar has a
        // XamlRoot, or with a non-positive scale, 1 is used.
        var titleBar = AppWindow.TitleBar;
        var dpiScale = AppTitleBar.XamlRoot?.RasterizationScale ?? 1.0;
        if (dpiScale <= 0) dpiScale = 1.0;

        var rightInsetDips = titleBar.RightInset / dpiScale;

        // Negative, NaN or infinite results fall back to 0 so the column width stays valid.
        if (rightInsetDips < 0 || double.IsNaN(rightInsetDips) || double.IsInfinity(rightInsetDips))
            rightInsetDips = 0;

        RightInset.Width = new GridLength(rightInsetDips);
    }

    private void RestoreTheme()
    {
        // Dark is the default; only deviate when the user has
        // previously switched to Light via the toolbar toggle.
        var theme = string.Equals(_windowStateService.Load().Theme, "Light", StringComparison.OrdinalIgnoreCase)
            ? ElementTheme.Light
            : ElementTheme.Dark;
        RootGrid.RequestedTheme = theme;
    }

    private void RestoreWindowState()
    {
        // The filter is set on the view model and then pushed into MainView, with a missing filter
        // restored as an empty string.
        var state = _windowStateService.Load();
        ViewModel.Filter = state.Filter ?? string.Empty;
        _mainView.ApplyRestoredFilter(ViewModel.Filter);

        if (state.IsMaximized)
        {
            // X == −1 means no position was saved. Otherwise the window takes its saved normal
            // bounds first, so it maximizes on the monitor it was last on and restores to them.
            if (state.X != -1)
            {
                // Setting _normalBounds here means OnClosing saves these bounds even if the window
                // is never restored before it closes, since OnAppWindowChanged ignores the
                // maximized state.
                _normalBounds = new RectInt32(state.X, state.Y, state.Width, state.Height);
                AppWindow.MoveAndResize(_normalBounds);
            }
            ((OverlappedPresenter)AppWindow.Presenter).Maximize();
        }
        else
        {
            var x = state.X;
            var y = state.Y;
            var width = state.Width;
            var height = state.Height;

            // An X of −1 or a position on no display is replaced by centering on the primary work
            // area with the saved size: a 1200×800 window in a 1920×1040 work area at 0,0 lands at
            // 360,120.
            if (x == -1 || !IsPositionVisibleOnAnyDisplay(x, y, width, height))
            {
                var workArea = DisplayArea.Primary.WorkArea;
                x = workArea.X + (workArea.Width - width) / 2;
                y = workArea.Y + (workArea.Height - height) / 2;
            }

            AppWindow.MoveAndResize(new RectInt32(x, y, width, height));
        }
    }

    /// <summary>
    /// Check if a window position is visible on at least one monitor.
    /// Requires at least 100x50 pixels of the window to be on screen.
    /// </summary>
    private static bool IsPositionVisibleOnAnyDisplay(int x, int y, int w, int h)
    {
        try
        {
            var displays = DisplayArea.FindAll();
            foreach (var display in displays)
            {
                var wa = display.WorkArea;
                // With a work area from 0 to 1920, x = −150 fails because −150 + 100 is not past
                // 0, while x = −50 passes; the vertical test works the same way with 50.
                var overlapX = (x + 100 > wa.X) && (x < wa.X + wa.Width);
                var overlapY = (y + 50 > wa.Y) && (y < wa.Y + wa.Height);
                if (overlapX && overlapY)
                    return true;
            }
            return false;
        }
        catch (InvalidCastException)
        {
            // Fall back to the primary display check.
            var wa = DisplayArea.Primary.WorkArea;
            var overlapX = (x + 100 > wa.X) && (x < wa.X + wa.Width);
            var overlapY = (y + 50 > wa.Y) && (y < wa.Y + wa.Height);
            return overlapX && overlapY;
        }
    }

    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Changes other than position or size are ignored.
        if (!args.DidPositionChange && !args.DidSizeChange)
            return;

        // Only the Restored state records bounds, so maximized or minimized geometry never
        // overwrites the size to return to.
        if (AppWindow.Presenter is OverlappedPresenter presenter
            && presenter.State == OverlappedPresenterState.Restored)
        {
            _normalBounds = new RectInt32(
                AppWindow.Position.X,
                AppWindow.Position.Y,
                AppWindow.Size.Width,
                AppWindow.Size.Height);
        }
    }

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        GuiOperationLog.Write("app_closing", null);
        // Pending rule work is committed before any window state is written.
        ViewModel.CommitCurrentRuleVersion();

        // Any presenter other than OverlappedPresenter counts as not maximized.
        var isMaximized = AppWindow.Presenter is OverlappedPresenter presenter
            && presenter.State == OverlappedPresenterState.Maximized;

        // When maximized, save the normal bounds for restore on next launch.
        var x = _normalBounds.X != 0 || _normalBounds.Y != 0 ? _normalBounds.X : AppWindow.Position.X;
        // X and Y fall back together: _normalBounds at (0,0) counts as unset and the current
        // position is used; width and height each fall back on their own when not positive.
        var y = _normalBounds.X != 0 || _normalBounds.Y != 0 ? _normalBounds.Y : AppWindow.Position.Y;
        var width = _normalBounds.Width > 0 ? _normalBounds.Width : AppWindow.Size.Width;
        var height = _normalBounds.Height > 0 ? _normalBounds.Height : AppWindow.Size.Height;

        // Preserve LastBackupFolder from the previously-saved state.
        var existing = _windowStateService.Load();
        // State is loaded again so LastBackupFolder, which this window does not manage, survives
        // the save; an empty filter is stored as null, which RestoreWindowState turns back into an
        // empty string.
        _windowStateService.Save(new WindowState
        {
            X = x,
            Y = y,
            Width = width,
            Height = height,
            IsMaximized = isMaximized,
            Theme = RootGrid.RequestedTheme == ElementTheme.Light ? "Light" : "Dark",
            LastBackupFolder = existing.LastBackupFolder,
            Filter = string.IsNullOrEmpty(ViewModel.Filter) ? null : ViewModel.Filter
        });
    }
}
