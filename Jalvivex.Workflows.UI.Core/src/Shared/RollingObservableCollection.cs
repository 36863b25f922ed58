using System.Collections.ObjectModel;

namespace Jalvivex.Workflows.UI.Core.Shared;

/// <summary>An observable collection that drops its oldest items once it holds more than the capacity.</summary>
public class RollingObservableCollection<T>(int capacity) : ObservableCollection<T>
{
    protected override void InsertItem(int index, T item)
    {
        base.InsertItem(index, item);
        while (Count > capacity)
        {
            RemoveAt(0);
        }
    }
}
