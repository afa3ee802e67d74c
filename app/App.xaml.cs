/*
 * On launch, picks the database path, makes sure its folder and database exist, and builds the
 * repository, a rule editor with versioning on, and the main window.
 */
using System;
using System.IO;
using BrateTix.Model;
using BrateTix.Shared;
using BrateTix.Shared.Services;
using BrateTix.Shared.Services.Localization;
using BrateTix.Shared.ViewModels;
using Microsoft.UI.Xaml;

namespace BrateTix.App;

/// <summary>
/// Opens the rule database (the first argument, else BrateTix.db in the user's local application
/// data folder) and shows the main window.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The window is kept in a field, so the app holds a reference to it after launch.
    /// </summary>
    private MainWindow? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var commandLine = Environment.GetCommandLineArgs();
        // Element 0 is the program itself, so a length above 1 means a path was given. A relative
        // path is resolved against the current directory.
        var databasePath = commandLine.Length > 1
            ? Path.GetFullPath(commandLine[1])
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrateTix", "BrateTix.db");
        // The folder is created first, since the database file cannot be created inside a folder
        // that does not exist.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        DatabaseInitializer.EnsureCreated(databasePath);

        var repository = new PatchRepository(databasePath, readOnly: false);
        var ruleEditor = new RuleEditorViewModel(repository, new DescriptionGeneratorService(new PluralizeService()))
        {
            VersioningEnabled = true,
        };
        _window = new MainWindow(new MainViewModel(ruleEditor), new WindowStateService());
        _window.Activate();
    }
}
