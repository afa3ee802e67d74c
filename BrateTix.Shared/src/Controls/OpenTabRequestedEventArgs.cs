using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BrateTix.Shared.Controls;

/// <summary>Asks the window to host <see cref="Content"/> in a new closable tab.</summary>
public sealed class OpenTabRequestedEventArgs(object header, UIElement content, IconSource? icon) : EventArgs
{
    public object Header { get; } = header;

    public UIElement Content { get; } = content;

    public IconSource? Icon { get; } = icon;
}
