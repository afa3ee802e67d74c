using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace BrateTix.Shared.Controls;

/// <summary>
/// The dock splitter: a strip that shows the west-east resize cursor. WinUI's Border is sealed, so
/// it derives from Grid; the window handles its ManipulationDelta.
/// </summary>
public sealed partial class SplitterBorder : Grid
{
    public SplitterBorder()
    {
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
    }
}
