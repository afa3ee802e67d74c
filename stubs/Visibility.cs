// Stand-in for WinUI's Microsoft.UI.Xaml.Visibility, compiled only where WinUI can't be built
// (Linux, CI): the view models expose their panels' visibility with it. The Windows build uses
// the real type from the Windows App SDK instead.
namespace Microsoft.UI.Xaml;

/// <summary>Whether an element is shown.</summary>
public enum Visibility
{
    Visible = 0,
    Collapsed = 1,
}
