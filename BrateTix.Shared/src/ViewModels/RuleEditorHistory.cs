using System;
using System.Collections.Generic;
using BrateTix.Model;

namespace BrateTix.Shared.ViewModels;

/// <summary>
/// Undo/redo stack for the rule editor (max 50 snapshots).
/// </summary>
public sealed class RuleEditorHistory
{
    public const int Capacity = 50;

    private readonly LinkedList<EditorSnapshot> _undo = new();
    private readonly Stack<EditorSnapshot> _redo = new();

    /// <summary>
    /// The last entry is the current state, so undo needs at least two entries.
    /// </summary>
    public bool CanUndo => _undo.Count > 1;

    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Records a snapshot after an edit. Duplicate consecutive snapshots are ignored.
    /// </summary>
    public bool Push(EditorSnapshot snapshot)
    {
        // Comparing only with the newest entry lets an edit back to an older state still be
        // recorded.
        if (_undo.Last != null && AreEqual(_undo.Last.Value, snapshot))
        {
            return false;
        }

        _undo.AddLast(snapshot);
        // Any new edit drops the redo branch.
        _redo.Clear();

        // Oldest snapshots are dropped first; after 51 pushes, the first one is gone.
        while (_undo.Count > Capacity)
        {
            _undo.RemoveFirst();
        }

        return true;
    }

    /// <summary>
    /// Undo to previous snapshot. Returns null when there is nothing to undo.
    /// </summary>
    public EditorSnapshot Undo()
    {
        if (_undo.Count < 2 || _undo.Last == null)
        {
            return null;
        }

        var current = _undo.Last.Value;
        _undo.RemoveLast();
        _redo.Push(current);
        // Returns the state to restore, not the one just undone.
        return _undo.Last.Value;
    }

    /// <summary>
    /// Redo a previously undone snapshot.
    /// </summary>
    public EditorSnapshot Redo()
    {
        if (_redo.Count == 0)
        {
            return null;
        }

        var next = _redo.Pop();
        // A redone snapshot becomes current again, so it can be undone once more.
        _undo.AddLast(next);
        return next;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }

    private static bool AreEqual(EditorSnapshot a, EditorSnapshot b)
    {
        if (!DocumentsEqual(a.Document, b.Document))
        {
            return false;
        }

        // Operations are compared by their serialized JSON text, so order and every serialized
        // field count.
        return PatchOperationJson.Serialize(a.Operations) == PatchOperationJson.Serialize(b.Operations);
    }

    private static bool DocumentsEqual(PatchDocument a, PatchDocument b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        if (a == null || b == null)
        {
            return false;
        }

        if (a.MimeType != b.MimeType)
        {
            return false;
        }

        // Documents with the same MIME type and identical data bytes count as equal even when they
        // are different objects.
        return a.Data.AsSpan().SequenceEqual(b.Data);
    }
}
