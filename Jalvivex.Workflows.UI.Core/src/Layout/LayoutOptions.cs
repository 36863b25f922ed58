using System.Collections.Generic;
using System.Windows;
using Jalvivex.Workflows.UI.Core.ViewModels;

namespace Jalvivex.Workflows.UI.Core.Layout;

/// <summary>The flow direction of the layers.</summary>
public enum LayoutDirection
{
    LeftToRight,
    TopDown,
    Horizontal = LeftToRight
}

/// <summary>
/// Fast lays the graph out once; Comprehensive (also called Smart) tries several variants per
/// connected component and keeps the best.
/// </summary>
public enum LayoutQuality
{
    Fast,
    Comprehensive,
    Smart = Comprehensive
}

/// <summary>Where a node sits inside its layer when it is thinner than the layer.</summary>
public enum NodeAlignment
{
    Left,
    Center,
    Right
}

/// <summary>Settings of one <see cref="HierarchicalLayoutEngine.Compute"/> run.</summary>
public sealed class LayoutOptions
{
    public LayoutDirection Direction { get; init; }
    public LayoutQuality Quality { get; init; }

    /// <summary>Gap between neighbouring layers, along the flow.</summary>
    public double LayerGap { get; init; } = 100;

    /// <summary>Gap between neighbouring nodes of one layer.</summary>
    public double NodeGap { get; init; } = 40;

    /// <summary>Gap between unconnected parts of the graph, which are stacked across the flow.</summary>
    public double ComponentGap { get; init; } = 80;

    /// <summary>Top-left corner of the laid-out graph.</summary>
    public Point Origin { get; init; }

    public NodeAlignment Alignment { get; init; }

    /// <summary>Sizes used instead of a node's own size (for example a group with its members).</summary>
    public IReadOnlyDictionary<NodeViewModelBase, Size> SizeOverrides { get; init; }
}

/// <summary>One connection between two nodes, as the layout sees it.</summary>
public sealed class LayoutEdge
{
    /// <summary>An anchor that has not been measured; the layout uses the node's centre instead.</summary>
    public static readonly Point UnknownOffset = new(double.NaN, double.NaN);

    public NodeViewModelBase Source { get; init; }
    public NodeViewModelBase Target { get; init; }

    /// <summary>Index of the output the edge leaves from, among <see cref="SourcePortCount"/> outputs.</summary>
    public int SourcePortIndex { get; init; }
    public int SourcePortCount { get; init; } = 1;

    /// <summary>Connector anchors relative to the node's location.</summary>
    public Point SourceAnchorOffset { get; init; } = UnknownOffset;
    public Point TargetAnchorOffset { get; init; } = UnknownOffset;
}
