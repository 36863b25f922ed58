using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Nodify.Calculator;

public static class Extensions
{
    /// <summary>Runs the action when the condition holds, e.g. after a property really changed.</summary>
    public static void Then(this bool condition, System.Action action)
    {
        if (condition)
            action();
    }

    public static void ForEach<T>(this IEnumerable<T> items, System.Action<T> action)
    {
        foreach (var item in items)
            action(item);
    }

    /// <summary>The area around the nodes, widened by the margin on each side and the title bar above.</summary>
    public static Rect GetBoundingBox(this IEnumerable<OperationViewModel> nodes, double margin, double titleBarHeight)
    {
        var bounds = nodes.Select(x => new Rect(x.Location, x.Size)).Aggregate(Rect.Empty, Rect.Union);
        if (bounds.IsEmpty)
            return bounds;
        bounds.Inflate(margin, margin);
        return new Rect(bounds.X, bounds.Y - titleBarHeight, bounds.Width, bounds.Height + titleBarHeight);
    }
}
