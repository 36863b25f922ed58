using System.Collections.ObjectModel;

namespace Jalvivex.Workflows.UI.Core.Shared;

/// <summary>
/// An observable collection that runs the registered callbacks for each item added or removed;
/// clearing counts as removing every item.
/// </summary>
public class NodifyObservableCollection<T> : ObservableCollection<T>
{
    private readonly List<Action<T>> _added = [];
    private readonly List<Action<T>> _removed = [];

    public NodifyObservableCollection()
    {
    }

    public NodifyObservableCollection(IEnumerable<T> items) : base(items)
    {
    }

    public NodifyObservableCollection<T> WhenAdded(Action<T> added)
    {
        _added.Add(added);
        return this;
    }

    public NodifyObservableCollection<T> WhenRemoved(Action<T> removed)
    {
        _removed.Add(removed);
        return this;
    }

    public void AddRange(IEnumerable<T> items)
    {
        foreach (var item in items.ToList())
            Add(item);
    }

    protected override void InsertItem(int index, T item)
    {
        base.InsertItem(index, item);
        _added.ForEach(added => added(item));
    }

    protected override void RemoveItem(int index)
    {
        var item = this[index];
        base.RemoveItem(index);
        _removed.ForEach(removed => removed(item));
    }

    protected override void SetItem(int index, T item)
    {
        var old = this[index];
        base.SetItem(index, item);
        _removed.ForEach(removed => removed(old));
        _added.ForEach(added => added(item));
    }

    protected override void ClearItems()
    {
        var items = this.ToList();
        base.ClearItems();
        items.ForEach(item => _removed.ForEach(removed => removed(item)));
    }
}
