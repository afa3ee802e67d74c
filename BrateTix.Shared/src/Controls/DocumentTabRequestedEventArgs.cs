using System;
using BrateTix.Model;

namespace BrateTix.Shared.Controls;

/// <summary>Asks the window to open <see cref="Document"/> in a tab titled <see cref="Title"/>.</summary>
public sealed class DocumentTabRequestedEventArgs(PatchDocument document, string title) : EventArgs
{
    public PatchDocument Document { get; } = document;

    public string Title { get; } = title;
}
