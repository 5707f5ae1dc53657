/*
 * Keeps undo and redo stacks of change groups, each a list of items with the edit they had before
 * the change, along with each tracked item's last-seen edit. Checkpoint compares every tracked
 * item with that record and pushes all the differences as one group. Undo and Redo apply a group
 * and push its inverse onto the other stack.
 */
namespace CalvaVex;

/// <summary>
/// Undo and redo for changes to pictures' edits. The whole selection counts as one change: one ctrl+Z
/// puts every changed picture back. A change is noticed when the list is about to change — by then every
/// item still holds what it did, so the state before the change can be captured.
/// </summary>
internal sealed class EditHistory
{
    private readonly Stack<List<(MediaItem Item, PictureEdit Before)>> _undo = [];
    private readonly Stack<List<(MediaItem Item, PictureEdit Before)>> _redo = [];
    /// <summary>
    /// This holds the baseline for each tracked item; only items in it are ever checked for
    /// changes.
    /// </summary>
    private readonly Dictionary<MediaItem, PictureEdit> _known = [];

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Remembers an item's edits, so a later change to it can be undone to these.</summary>
    public void Track(MediaItem item) => _known[item] = PictureEdit.Of(item);

    /// <summary>A fresh file: the history is of changes to it, and opening one isn't one of them.</summary>
    public void Restart(MediaItem item) { _undo.Clear(); _redo.Clear(); Track(item); }

    public void Forget(MediaItem item) => _known.Remove(item);

    /// <summary>
    /// Records a change of an item's edits — call before the list changes. One change for all the items
    /// whose edits differ from what was last seen, whether one or several; new work clears redo.
    /// Returns those items, so the caller can make them the selection and show them changed.
    /// </summary>
    public List<MediaItem> Checkpoint()
    {
        var steps = new List<(MediaItem, PictureEdit)>();
        // The dictionary is copied with ToList because the loop updates _known as it goes.
        foreach ((MediaItem item, PictureEdit before) in _known.ToList())
        {
            var now = PictureEdit.Of(item);
            if (!now.Same(before)) { steps.Add((item, before)); _known[item] = now; }
        }
        if (steps.Count > 0) { _undo.Push(steps); _redo.Clear(); }
        return [.. steps.Select(s => s.Item1)];
    }

    public List<MediaItem> Undo() => Move(_undo, _redo);
    public List<MediaItem> Redo() => Move(_redo, _undo);

    /// <summary>Steps back (or on) through the changes; returns the items changed, so the page can show them.</summary>
    private List<MediaItem> Move(Stack<List<(MediaItem Item, PictureEdit Before)>> from, Stack<List<(MediaItem Item, PictureEdit Before)>> to)
    {
        // Any change not yet recorded becomes its own undo step first, so stepping doesn't lose
        // it. Recording it also clears redo, so a Redo made then returns nothing.
        Checkpoint();
        if (from.Count == 0) return [];
        var steps = from.Pop();
        var reverse = new List<(MediaItem, PictureEdit)>();
        foreach ((MediaItem item, PictureEdit edit) in steps)
        {
            // For example, with group [(A,P),(B,P)] and both items now at Q, each item gets P
            // again and [(A,Q),(B,Q)] goes on the other stack. Setting _known to P means the next
            // Checkpoint sees no change.
            reverse.Add((item, PictureEdit.Of(item)));
            edit.ApplyTo(item);
            _known[item] = edit;
        }
        to.Push(reverse);
        return [.. steps.Select(s => s.Item)];
    }
}
