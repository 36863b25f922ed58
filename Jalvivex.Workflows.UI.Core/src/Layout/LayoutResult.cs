/*
 * Holds one candidate layout's node positions and metrics, reducing them to a weighted Score or a
 * tuple QualityKey for comparison.
 */
using System.Windows;
using Jalvivex.Workflows.UI.Core.ViewModels;

namespace Jalvivex.Workflows.UI.Core.Layout;

public sealed class LayoutResult
{
    public LayoutDirection Direction { get; init; }

    /// <summary>Primary comparison key.</summary>
    public int Crossings { get; internal set; }

    public int Bends { get; internal set; }

    public int EdgeCount { get; internal set; }

    public System.Collections.Generic.Dictionary<NodeViewModelBase, Point> Positions { get; } = new();
    public Rect Bounds { get; internal set; } = Rect.Empty;

    private const double TargetAspectRatio = 16.0 / 9.0;
    /// <summary>
    /// Tuples compare element by element, so Bends and TotalEdgeLength only decide when Crossings
    /// tie.
    /// </summary>
    internal (int, int, double) QualityKey => (Crossings, Bends, TotalEdgeLength);

    public double Score
    {
        get
        {
            // The +1 avoids division by zero; empty bounds use ratio 1, giving targetDelta
            // log(16/9) ≈ 0.575.
            double ratio = Bounds.IsEmpty ? 1 : (Bounds.Width + 1) / (Bounds.Height + 1);
            double logRatio = System.Math.Log(ratio);
            // Log differences make 2x too wide and 2x too tall equally costly; 1599 by 899 bounds
            // give 1600/900 = 16/9, delta 0.
            double targetDelta = System.Math.Abs(logRatio - System.Math.Log(TargetAspectRatio));
            // Horizontal layouts are penalised per edge.
            double flowPenalty = Direction == LayoutDirection.Horizontal ? EdgeCount * 500.0 : 0;
            // One crossing outweighs 200 bends.
            return Crossings * 100_000.0
                 + Bends * 500.0
                 + TotalEdgeLength * 0.02
                 + targetDelta * 40.0
                 + flowPenalty;
        }
    }

    public double TotalEdgeLength { get; internal set; }
}
