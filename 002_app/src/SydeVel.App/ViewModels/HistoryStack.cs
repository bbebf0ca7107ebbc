/*
 * Keeps a capped, linear list of settings snapshots with a cursor that undo, redo and jumps move
 * along.
 */
using SydeVel.Core.Settings;

namespace SydeVel.App.ViewModels;

public sealed class HistoryEntry
{
    public DateTime Time { get; init; } = DateTime.Now;
    public required string Label { get; init; }
    public required EditSettings Settings { get; init; }
    public override string ToString() => $"{Time:HH:mm:ss}  {Label}";
}

/// <summary>
/// Snapshot-based history: every completed edit pushes a full settings
/// snapshot. Undo/redo steps through snapshots, and any entry can be
/// jumped to directly.
/// </summary>
public sealed class HistoryStack
{
    private readonly List<HistoryEntry> _items = [];
    private int _index = -1;

    public IReadOnlyList<HistoryEntry> Items => _items;
    public int Index => _index;
    public bool CanUndo => _index > 0;
    public bool CanRedo => _index < _items.Count - 1;

    public void Push(string label, EditSettings settings)
    {
        // A push identical in content to the current entry is dropped, so edits that change
        // nothing add no history.
        if (_index >= 0 && _items[_index].Settings.ContentEquals(settings))
            return;
        // Pushing after an undo discards the redo branch, e.g. 5 entries at index 2 lose entries 3
        // and 4.
        if (_index < _items.Count - 1)
            _items.RemoveRange(_index + 1, _items.Count - _index - 1);
        _items.Add(new HistoryEntry { Label = label, Settings = settings.Clone() });
        // Over 200 entries the oldest is dropped; the cursor then still ends on the new last
        // entry.
        if (_items.Count > 200) _items.RemoveAt(0);
        _index = _items.Count - 1;
    }

    /// <summary>
    /// Returns a Clone of the snapshot, as Push stores one, rather than the stored object.
    /// </summary>
    public EditSettings? Undo() => CanUndo ? _items[--_index].Settings.Clone() : null;
    public EditSettings? Redo() => CanRedo ? _items[++_index].Settings.Clone() : null;

    public EditSettings? GoTo(int i)
    {
        if (i < 0 || i >= _items.Count) return null;
        _index = i;
        return _items[i].Settings.Clone();
    }
}
