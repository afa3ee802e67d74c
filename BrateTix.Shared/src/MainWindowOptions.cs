/*
 * Holds main window settings: a title and home tab header that share a default text, an optional
 * auth session, and optional hooks for customizing the view and menu.
 */
using Microsoft.UI.Xaml.Controls;
using BrateTix.Model.Auth;
namespace BrateTix.Shared;
public sealed class MainWindowOptions
{
	public string WindowTitle { get; set; } = "CalviVan 2";
	public string HomeTabHeader { get; set; } = "CalviVan 2";
	public AuthSession? AuthSession { get; set; }
	public System.Action<BrateTix.Shared.Controls.MainView>? ConfigureMainView { get; set; }
	public System.Action<MenuBar, MainWindow>? ConfigureMenu { get; set; }
}
