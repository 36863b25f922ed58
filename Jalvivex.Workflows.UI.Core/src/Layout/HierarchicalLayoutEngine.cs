using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Jalvivex.Workflows.UI.Core.ViewModels;
using Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels;

namespace Jalvivex.Workflows.UI.Core.Layout;

/// <summary>
/// Sugiyama-style layered graph layout: cycle removal, longest-path layering,
/// dummy nodes for long edges, barycenter crossing minimization (+ transpose
/// refinement) and iterative placement that straightens edges.
/// </summary>
public static class HierarchicalLayoutEngine
{
    private const int MaxOrderingIterations = 24;
    private const int MaxStaleIterations = 4;
    private const int CoordinateSweeps = 7;
    private const double DummySize = 12;
    private const double UnconnectedWeight = 0.1;

    /// <summary>
    /// A candidate configuration. <see cref="LayoutQuality.Smart"/> evaluates up
    /// to a dozen combinations (layering strategy x ordering seed) per component
    /// and keeps the one with the best (crossings, bends, length) result.
    /// </summary>
    private readonly record struct Variant(bool Promote, int Seed);

    /// <summary>A run of adjacent nodes that share one weighted mean position.</summary>
    private readonly record struct Block(int Start, int End, double WeightSum, double WeightedSum)
    {
        public double Mean => WeightedSum / WeightSum;
    }

    private sealed class LNode
    {
        public readonly List<LEdge> In = new();
        public readonly List<LEdge> Out = new();

        /// <summary>Null for dummy nodes.</summary>
        public NodeViewModelBase Node;

        public int Layer;
        public int Order;
        public double OriginalPos; // cross-axis position, used as a stable tie breaker
        public double Pos;         // cross-axis position assigned by the last pass
        public double Primary;     // layer thickness (width for left-to-right)
        public double PrimaryCenter;
        public double Secondary;   // extent along the cross axis

        public bool IsDummy => Node == null;
    }

    private sealed class LEdge
    {
        /// <summary>Position of the connection along the cross axis, 0..node size.</summary>
        public double PortFraction;

        public LNode Source;
        public double SourceOffset;
        public LNode Target;
        public double TargetOffset;
    }

    public static LayoutResult Compute(IReadOnlyList<NodeViewModelBase> nodes,
        IReadOnlyList<LayoutEdge> edges,
        LayoutOptions options)
    {
        if (nodes == null || nodes.Count == 0)
            return new LayoutResult {Direction = options.Direction};

        if (options.Quality != LayoutQuality.Smart)
            return ComputeVariant(nodes, edges, options, new Variant(true, 0));

        // Smart: every connected component is laid out on its own with several
        // candidate variants, and the best candidate per component is kept.

        var components = SplitComponents(nodes, edges);
        var ltr = options.Direction == LayoutDirection.LeftToRight;
        var merged = new LayoutResult {Direction = options.Direction};
        var offset = 0.0;

        foreach (var (componentNodes, componentEdges) in components)
        {
            LayoutResult best = null;
            foreach (var variant in SmartVariants(componentNodes.Count))
            {
                var candidate = ComputeVariant(componentNodes, componentEdges, options, variant);
                if (best == null || CompareQuality(candidate.QualityKey, best.QualityKey) < 0)
                    best = candidate;

                if (best.Crossings == 0 && best.Bends == 0)
                    break; // already a perfect drawing
            }

            Merge(merged, best, ltr, offset);
            var extent = ltr ? best.Bounds.Height : best.Bounds.Width;
            offset += extent + options.ComponentGap; // stack along the secondary axis
        }

        return merged;
    }

    private static IEnumerable<Variant> SmartVariants(int nodeCount)
    {
        // Smaller graphs can afford more ordering seeds; every seed is tried
        // with and without the promotion rule.
        var orderings = nodeCount <= 40 ? 6 : nodeCount <= 120 ? 3 : 1;

        for (var seed = 0; seed < orderings; seed++)
        {
            yield return new Variant(true, seed);
            yield return new Variant(false, seed);
        }
    }

    private static int CompareQuality(
        (int Crossings, int Bends, double Length) a,
        (int Crossings, int Bends, double Length) b)
    {
        if (a.Crossings != b.Crossings)
            return a.Crossings.CompareTo(b.Crossings);
        if (a.Bends != b.Bends)
            return a.Bends.CompareTo(b.Bends);
        return a.Length.CompareTo(b.Length);
    }

    private static void Merge(LayoutResult into, LayoutResult part, bool ltr, double secondaryOffset)
    {
        foreach (var (node, position) in part.Positions)
            into.Positions[node] = ltr
                ? new Point(position.X, position.Y + secondaryOffset)
                : new Point(position.X + secondaryOffset, position.Y);

        if (!part.Bounds.IsEmpty)
        {
            var bounds = part.Bounds;
            bounds.Offset(ltr ? 0 : secondaryOffset, ltr ? secondaryOffset : 0);

            into.Bounds = into.Bounds.IsEmpty ? bounds : Rect.Union(into.Bounds, bounds);
        }

        into.Crossings += part.Crossings;
        into.Bends += part.Bends;
        into.EdgeCount += part.EdgeCount;
        into.TotalEdgeLength += part.TotalEdgeLength;
    }

    /// <summary>
    /// Groups the nodes into connectivity components, preserving the input order
    /// (components are stacked along the cross axis). Single nodes without any
    /// connection, other than a start node, end up in a final component of their own.
    /// </summary>
    private static List<(List<NodeViewModelBase> Nodes, List<LayoutEdge> Edges)> SplitComponents(
        IReadOnlyList<NodeViewModelBase> nodes, IReadOnlyList<LayoutEdge> edges)
    {
        var parent = new Dictionary<NodeViewModelBase, NodeViewModelBase>();

        NodeViewModelBase Find(NodeViewModelBase n)
        {
            while (parent[n] != n)
            {
                parent[n] = parent[parent[n]];
                n = parent[n];
            }

            return n;
        }

        foreach (var node in nodes.Where(n => n != null))
            parent[node] = node;

        var componentEdges = new List<LayoutEdge>();
        foreach (var edge in edges ?? Array.Empty<LayoutEdge>())
        {
            if (edge?.Source == null || edge.Target == null ||
                !parent.ContainsKey(edge.Source) || !parent.ContainsKey(edge.Target))
                continue;

            componentEdges.Add(edge);

            var a = Find(edge.Source);
            var b = Find(edge.Target);
            if (a != b)
                parent[a] = b;
        }

        var groups = parent.Keys.GroupBy(Find).ToList();
        var singles = new List<NodeViewModelBase>();

        var result = new List<(List<NodeViewModelBase> Nodes, List<LayoutEdge> Edges)>();
        foreach (var group in groups)
        {
            var component = group.ToList();

            // a node without any connection
            if (component.Count == 1 && component[0] is not StartNodeViewModel)
            {
                singles.Add(component[0]);
                continue;
            }

            var componentSet = new HashSet<NodeViewModelBase>(component);
            result.Add((
                nodes.Where(componentSet.Contains).ToList(),
                componentEdges.Where(e => componentSet.Contains(e.Source)).ToList()));
        }

        // Components with a start node first, then the largest ones.
        result = result
            .OrderByDescending(c => c.Nodes.Any(n => n is StartNodeViewModel) ? 1 : 0)
            .ThenByDescending(c => c.Nodes.Count)
            .ToList();

        if (singles.Count > 0)
            result.Add((nodes.Where(singles.Contains).ToList(), new List<LayoutEdge>()));

        return result;
    }

    private static LayoutResult ComputeVariant(IReadOnlyList<NodeViewModelBase> nodes,
        IReadOnlyList<LayoutEdge> edges,
        LayoutOptions options,
        Variant variant)
    {
        var result = new LayoutResult {Direction = options.Direction};
        var ltr = options.Direction == LayoutDirection.LeftToRight;

        // 1. build the wrapper graph, one lnode per distinct view model

        var map = new Dictionary<NodeViewModelBase, LNode>();
        var lnodes = new List<LNode>();
        foreach (var node in nodes)
        {
            if (node == null || map.ContainsKey(node))
                continue;

            var size = GetSize(node, options);
            var lnode = new LNode
            {
                Node = node,
                Primary = ltr ? size.Width : size.Height,
                Secondary = ltr ? size.Height : size.Width,
                OriginalPos = ltr ? node.Location.Y : node.Location.X,
            };
            map[node] = lnode;
            lnodes.Add(lnode);
        }

        if (lnodes.Count == 0)
            return result;

        var metricEdges = BuildEdges(edges, map, ltr)
            .Select(e => (e.Source, e.Target, e.SourceOffset, e.TargetOffset))
            .ToList();

        // 2. acyclic ordering of the wrapper graph

        RemoveCycles(lnodes);

        // 3. longest path layering, followed by dummy nodes for long edges.
        //    The metrics use the original edges, so dummies do not count as bends.

        AssignLayers(lnodes, variant.Promote);
        var layers = InsertDummies(lnodes);

        // 4. crossing reduction, starting from an order chosen by the variant's seed

        InitialOrder(layers, variant.Seed);
        result.Crossings = MinimizeCrossings(layers);

        // 5. coordinate assignment (median sweeps: every edge end wants a
        //    straight position, which is what removes bends)

        AssignCoordinates(layers, options.NodeGap);

        // 6. emit positions, compute the bounding box and quality metrics

        Emit(layers, lnodes, metricEdges, options, ltr, result);
        return result;
    }

    private static Size GetSize(NodeViewModelBase node, LayoutOptions options)
    {
        return options.SizeOverrides != null && options.SizeOverrides.TryGetValue(node, out var size)
            ? size
            : new Size(node.NodeWidth, node.NodeHeight);
    }

    private static List<LEdge> BuildEdges(IReadOnlyList<LayoutEdge> edges,
        Dictionary<NodeViewModelBase, LNode> map, bool ltr)
    {
        var result = new List<LEdge>();
        if (edges == null)
            return result;

        var seen = new HashSet<(LNode, LNode)>();

        foreach (var edge in edges)
        {
            if (edge?.Source == null || edge.Target == null)
                continue;

            if (!map.TryGetValue(edge.Source, out var source) ||
                !map.TryGetValue(edge.Target, out var target))
                continue;

            if (source == target || !seen.Add((source, target)))
                continue;

            var lEdge = new LEdge
            {
                Source = source,
                Target = target,
                SourceOffset = ResolveOffset(edge.SourceAnchorOffset, source, ltr),
                TargetOffset = ResolveOffset(edge.TargetAnchorOffset, target, ltr),
                PortFraction = edge.SourcePortCount > 1
                    ? (edge.SourcePortIndex + 0.5) / edge.SourcePortCount
                    : 0.5,
            };

            source.Out.Add(lEdge);
            target.In.Add(lEdge);
            result.Add(lEdge);
        }

        return result;
    }

    private static double ResolveOffset(Point anchorOffset, LNode node, bool ltr)
    {
        if (!ltr)
            return node.Secondary / 2;

        // Invalid anchors fall back to the node center; valid ones are clamped
        // onto the node.
        var offset = anchorOffset.Y;
        if (double.IsNaN(offset) || double.IsInfinity(offset))
            return node.Secondary / 2;

        return Math.Clamp(offset, 0, node.Secondary);
    }

    #region cycle removal

    private static void RemoveCycles(List<LNode> nodes)
    {
        // Longest path layering assumes a DAG. Back edges of a depth-first
        // search are reversed; reversing the wire keeps the declared port
        // offsets attached to the same node.

        var marks = new Dictionary<LNode, int>(); // 0 / 1 in progress / 2 done
        var backEdges = new List<LEdge>();

        var ordered = nodes.OrderBy(n => n.Node is StartNodeViewModel ? 0 : 1)
            .ThenBy(n => n.In.Count)
            .ThenBy(n => n.OriginalPos)
            .ToList();

        foreach (var root in ordered)
        {
            if (marks.GetValueOrDefault(root) != 0)
                continue;

            marks[root] = 1;
            var stack = new Stack<(LNode Node, int NextEdge)>();
            stack.Push((root, 0));

            while (stack.Count > 0)
            {
                var (node, next) = stack.Pop();

                if (next >= node.Out.Count)
                {
                    marks[node] = 2;
                    continue;
                }

                stack.Push((node, next + 1));

                var edge = node.Out[next];
                switch (marks.GetValueOrDefault(edge.Target))
                {
                    case 1:
                        backEdges.Add(edge);
                        break;

                    case 0:
                        marks[edge.Target] = 1;
                        stack.Push((edge.Target, 0));
                        break;
                }
            }
        }

        foreach (var edge in backEdges)
        {
            edge.Source.Out.Remove(edge);
            edge.Target.In.Remove(edge);

            (edge.Source, edge.Target) = (edge.Target, edge.Source);
            (edge.SourceOffset, edge.TargetOffset) = (edge.TargetOffset, edge.SourceOffset);

            edge.Source.Out.Add(edge);
            edge.Target.In.Add(edge);
        }
    }

    #endregion

    #region layering

    private static void AssignLayers(List<LNode> nodes, bool promote)
    {
        // Longest path layering. When enabled, a second pass moves nodes with
        // more outgoing than incoming edges down to the row just above their
        // nearest successor.

        var hasEdges = nodes.Any(n => n.In.Count > 0 || n.Out.Count > 0);

        var incoming = nodes.ToDictionary(n => n, n => n.In.Count);
        var queue = new Queue<LNode>(nodes.Where(n => n.In.Count == 0));

        foreach (var node in nodes)
            node.Layer = 0;

        while (queue.Count > 0)
        {
            var node = queue.Dequeue();

            foreach (var edge in node.Out)
            {
                edge.Target.Layer = Math.Max(edge.Target.Layer, node.Layer + 1);

                if (--incoming[edge.Target] == 0)
                    queue.Enqueue(edge.Target);
            }
        }

        var pass = 0;
        bool changed;
        do
        {
            changed = false;
            pass++;

            foreach (var node in nodes)
            {
                if (!promote || node.Out.Count == 0 || node.Out.Count <= node.In.Count)
                    continue;

                var slid = node.Out.Min(e => e.Target.Layer) - 1;
                if (slid <= node.Layer)
                    continue;

                node.Layer = slid;
                changed = true;
            }
        }
        while (changed && pass <= nodes.Count);

        // nodes without any connection are parked on their own row after the graph

        if (hasEdges)
        {
            var max = nodes.Max(n => n.Layer);
            foreach (var node in nodes.Where(n => n.In.Count == 0 && n.Out.Count == 0))
                node.Layer = max + 1;
        }

        // compact so that no layer is empty
        var used = nodes.Select(n => n.Layer).Distinct().OrderBy(l => l).Select((l, i) => (l, i))
            .ToDictionary(x => x.l, x => x.i);
        foreach (var node in nodes)
            node.Layer = used[node.Layer];
    }

    private static List<List<LNode>> InsertDummies(List<LNode> nodes)
    {
        foreach (var edge in nodes.SelectMany(n => n.Out).ToList())
        {
            if (edge.Target.Layer - edge.Source.Layer <= 1)
                continue;

            edge.Source.Out.Remove(edge);
            edge.Target.In.Remove(edge);

            var current = edge.Source;
            var offset = edge.SourceOffset;
            var fraction = edge.PortFraction;

            for (var layer = edge.Source.Layer + 1; layer < edge.Target.Layer; layer++)
            {
                var dummy = new LNode
                {
                    Layer = layer,
                    Primary = 0,
                    Secondary = DummySize,
                    OriginalPos = edge.Source.OriginalPos,
                };
                nodes.Add(dummy);

                var next = new LEdge
                {
                    Source = current,
                    Target = dummy,
                    SourceOffset = offset,
                    TargetOffset = DummySize / 2,
                    PortFraction = fraction,
                };
                current.Out.Add(next);
                dummy.In.Add(next);

                current = dummy;
                offset = DummySize / 2;
                fraction = 0.5;
            }

            var last = new LEdge
            {
                Source = current,
                Target = edge.Target,
                SourceOffset = offset,
                TargetOffset = edge.TargetOffset,
                PortFraction = fraction,
            };
            current.Out.Add(last);
            edge.Target.In.Add(last);
        }

        var layerCount = nodes.Max(n => n.Layer) + 1;
        var layers = Enumerable.Range(0, layerCount).Select(_ => new List<LNode>()).ToList();

        foreach (var node in nodes)
            layers[node.Layer].Add(node);

        return layers;
    }

    private static void SetOrder(List<LNode> layer)
    {
        for (var i = 0; i < layer.Count; i++)
            layer[i].Order = i;
    }

    #endregion

    #region crossing minimization

    /// <summary>
    /// The weighted position a node would like to take within its layer, based
    /// on where its connections of the given side currently are. Nodes without
    /// connections on that side get NaN (no preference).
    /// </summary>
    private static double Barycenter(LNode node, bool useIn)
    {
        var edges = useIn ? node.In : node.Out;
        if (edges.Count == 0)
            return double.NaN;

        var sum = 0.0;
        foreach (var edge in edges)
            sum += useIn ? edge.Source.Order + edge.PortFraction - 0.5 : edge.Target.Order;

        return sum / edges.Count;
    }

    /// <summary>
    /// Starting order for the crossing reducer. Ties between structurally
    /// equal nodes are broken in a stable way:
    /// seed 0 uses the original cross-axis position, seed 1 uses a
    /// depth-first flow order, higher seeds use deterministic noise. Layout
    /// variants with different seeds explore different local optima.
    /// </summary>
    private static void InitialOrder(List<List<LNode>> layers, int seed)
    {
        // tie breaker per node; without one the original position decides

        Dictionary<LNode, double> tieKey = null;

        if (seed == 1)
        {
            tieKey = DfsOrder(layers);
        }
        else if (seed > 1)
        {
            var rng = new Random(seed * 7919);
            tieKey = layers
                .SelectMany(l => l)
                .ToDictionary(n => n, _ => rng.NextDouble());
        }

        double TieKey(LNode n) => tieKey == null ? n.OriginalPos : tieKey[n];

        for (var i = 0; i < layers.Count; i++)
        {
            var layer = layers[i];
            List<LNode> ordered;

            if (i == 0)
            {
                ordered = layer.OrderBy(n => n.Node is StartNodeViewModel ? 0 : 1)
                    .ThenBy(TieKey)
                    .ToList();
            }
            else
            {
                // keep the standard branch order (barycenter) and only use the
                // tie key for nodes with equal barycenters
                ordered = layer.Select((n, idx) =>
                    {
                        var b = Barycenter(n, true);
                        return (Node: n, Bary: double.IsNaN(b) ? double.MaxValue : b, Index: idx);
                    })
                    .OrderBy(x => x.Bary)
                    .ThenBy(x => TieKey(x.Node))
                    .ThenBy(x => x.Index)
                    .Select(x => x.Node)
                    .ToList();
            }

            layer.Clear();
            layer.AddRange(ordered);
            SetOrder(layer);
        }
    }

    /// <summary>
    /// Depth-first flow order: zero in-degree nodes first (the start node
    /// leading), each followed by its successors. Keys are the DFS visit index.
    /// </summary>
    private static Dictionary<LNode, double> DfsOrder(List<List<LNode>> layers)
    {
        var visited = new Dictionary<LNode, double>();
        var counter = 0;

        var roots = layers.SelectMany(l => l)
            .Where(n => n.In.Count == 0)
            .OrderBy(n => n.Node is StartNodeViewModel ? 0 : 1)
            .ThenBy(n => n.OriginalPos)
            .ToList();

        var stack = new Stack<LNode>();
        foreach (var root in roots)
        {
            stack.Push(root);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (!visited.TryAdd(node, counter++))
                    continue;

                foreach (var edge in node.Out.OrderByDescending(e => e.PortFraction))
                    stack.Push(edge.Target);
            }
        }

        foreach (var node in layers.SelectMany(l => l))
            visited.TryAdd(node, counter++);

        return visited;
    }

    private static int MinimizeCrossings(List<List<LNode>> layers)
    {
        // Alternating down and up barycenter sweeps with transpose refinement,
        // stopped after a run of non-improving iterations; the best order seen
        // is kept.

        if (layers.Count <= 1)
            return 0;

        var best = CountCrossings(layers);
        var bestSnapshot = Snapshot(layers);
        var stale = 0;

        for (var iteration = 0; iteration < MaxOrderingIterations && best > 0 && stale < MaxStaleIterations; iteration++)
        {
            if (iteration % 2 == 0)
            {
                for (var i = 1; i < layers.Count; i++)
                    SortLayer(layers[i], true);
            }
            else
            {
                for (var i = layers.Count - 2; i >= 0; i--)
                    SortLayer(layers[i], false);
            }

            Transpose(layers);

            var crossings = CountCrossings(layers);
            if (crossings < best)
            {
                best = crossings;
                bestSnapshot = Snapshot(layers);
                stale = 0;
            }
            else
            {
                stale++;
            }
        }

        Restore(layers, bestSnapshot);
        return best;
    }

    private static void SortLayer(List<LNode> layer, bool useIn)
    {
        var ordered = layer.Select((n, idx) =>
            {
                var b = Barycenter(n, useIn);
                return (Node: n, Bary: double.IsNaN(b) ? n.Order : b, Index: idx);
            })
            .OrderBy(x => x.Bary)
            .ThenBy(x => x.Index)
            .Select(x => x.Node)
            .ToList();

        layer.Clear();
        layer.AddRange(ordered);
        SetOrder(layer);
    }

    private static void Transpose(List<List<LNode>> layers)
    {
        // local swaps between adjacent nodes of the same layer, re-run until no
        // swap improves the crossing count of the two layers in question

        var improved = true;
        var passes = 0;

        while (improved && passes++ < 10)
        {
            improved = false;

            foreach (var layer in layers)
            {
                for (var i = 0; i + 1 < layer.Count; i++)
                {
                    var a = layer[i];
                    var b = layer[i + 1];

                    if (PairCrossings(a, b) <= PairCrossings(b, a))
                        continue;

                    layer[i] = b;
                    layer[i + 1] = a;
                    b.Order = i;
                    a.Order = i + 1;
                    improved = true;
                }
            }
        }
    }

    /// <summary>Crossings created by having <paramref name="a"/> above <paramref name="b"/>.</summary>
    private static int PairCrossings(LNode a, LNode b)
    {
        var crossings = 0;

        foreach (var edgeA in a.In)
        foreach (var edgeB in b.In)
            if (edgeA.Source.Order > edgeB.Source.Order)
                crossings++;

        foreach (var edgeA in a.Out)
        foreach (var edgeB in b.Out)
            if (edgeA.Target.Order > edgeB.Target.Order)
                crossings++;

        return crossings;
    }

    private static int CountCrossings(List<List<LNode>> layers)
    {
        var total = 0;

        for (var i = 0; i + 1 < layers.Count; i++)
        {
            var edges = layers[i].SelectMany(n => n.Out).ToList();

            for (var a = 0; a < edges.Count; a++)
            for (var b = a + 1; b < edges.Count; b++)
            {
                var x = edges[a].Source.Order - edges[b].Source.Order;
                var y = edges[a].Target.Order - edges[b].Target.Order;

                if ((long) x * y < 0)
                    total++;
            }
        }

        return total;
    }

    private static List<List<LNode>> Snapshot(List<List<LNode>> layers)
    {
        return layers.Select(l => new List<LNode>(l)).ToList();
    }

    private static void Restore(List<List<LNode>> layers, List<List<LNode>> snapshot)
    {
        for (var i = 0; i < layers.Count; i++)
        {
            layers[i].Clear();
            layers[i].AddRange(snapshot[i]);
            SetOrder(layers[i]);
        }
    }

    #endregion

    #region coordinates

    private static double Gap(LNode a, LNode b, double gap)
    {
        return a.IsDummy || b.IsDummy ? gap / 2 : gap;
    }

    private static void AssignCoordinates(List<List<LNode>> layers, double gap)
    {
        // Median sweeps: each node wants to continue straight along the edges of
        // the neighboring layer (that is what removes the bends), taking the
        // port offsets of the connections into account. The block solver then
        // resolves overlaps within the layer.

        foreach (var layer in layers)
        {
            var pos = 0.0;
            for (var i = 0; i < layer.Count; i++)
            {
                if (i > 0)
                    pos += Gap(layer[i - 1], layer[i], gap);

                layer[i].Pos = pos;
                pos += layer[i].Secondary;
            }
        }

        for (var sweep = 0; sweep < CoordinateSweeps; sweep++)
        {
            if (sweep % 2 == 0)
            {
                for (var i = 1; i < layers.Count; i++)
                    PlaceLayer(layers[i], true, gap);
            }
            else
            {
                for (var i = layers.Count - 2; i >= 0; i--)
                    PlaceLayer(layers[i], false, gap);
            }
        }
    }

    private static void PlaceLayer(List<LNode> layer, bool useIn, double gap)
    {
        var count = layer.Count;
        var ideal = new double[count];
        var weight = new double[count];
        var samples = new List<double>();

        for (var i = 0; i < count; i++)
        {
            var node = layer[i];
            var edges = useIn ? node.In : node.Out;

            if (edges.Count == 0)
            {
                ideal[i] = node.Pos; // no preference: keep where the layout put it
                weight[i] = UnconnectedWeight;
                continue;
            }

            samples.Clear();
            foreach (var edge in edges)
            {
                samples.Add(useIn
                    ? edge.Source.Pos + edge.SourceOffset - edge.TargetOffset
                    : edge.Target.Pos + edge.TargetOffset - edge.SourceOffset);
            }

            ideal[i] = Median(samples);
            weight[i] = 1;
        }

        Solve(layer, ideal, weight, gap);
    }

    private static double Median(List<double> values)
    {
        values.Sort();
        var count = values.Count;
        return count % 2 == 1 ? values[count / 2] : (values[count / 2 - 1] + values[count / 2]) / 2;
    }

    /// <summary>
    /// Places the nodes of a layer at their ideal positions where possible and
    /// merges overlapping ones into blocks placed at their weighted mean.
    /// Every node keeps a slot of its own.
    /// </summary>
    private static void Solve(List<LNode> layer, double[] ideal, double[] weight, double gap)
    {
        var n = layer.Count;
        if (n == 0)
            return;

        // positions are shifted by the accumulated minimum distances, so the
        // problem becomes an unconstrained weighted average which the merge
        // below solves exactly

        var offset = new double[n];
        for (var i = 1; i < n; i++)
            offset[i] = offset[i - 1] + layer[i - 1].Secondary + Gap(layer[i - 1], layer[i], gap);

        var blocks = new List<Block>(n);
        for (var i = 0; i < n; i++)
        {
            var block = new Block(i, i, weight[i], weight[i] * (ideal[i] - offset[i]));

            while (blocks.Count > 0 && blocks[^1].Mean > block.Mean)
            {
                var previous = blocks[^1];
                blocks.RemoveAt(blocks.Count - 1);

                block = new Block(
                    previous.Start,
                    block.End,
                    previous.WeightSum + block.WeightSum,
                    previous.WeightedSum + block.WeightedSum);
            }

            blocks.Add(block);
        }

        foreach (var block in blocks)
        {
            for (var i = block.Start; i <= block.End; i++)
                layer[i].Pos = block.Mean + offset[i];
        }
    }

    #endregion

    #region emit

    private static double AlignOffset(NodeAlignment alignment, double maxSize, double size)
    {
        return alignment switch
        {
            NodeAlignment.Center => (maxSize - size) / 2,
            NodeAlignment.Right => maxSize - size,
            _ => 0,
        };
    }

    private static void Emit(List<List<LNode>> layers,
        List<LNode> nodes,
        List<(LNode Source, LNode Target, double SourceOffset, double TargetOffset)> metricEdges,
        LayoutOptions options,
        bool ltr,
        LayoutResult result)
    {
        // primary extent per layer (largest real node)

        var layerStart = new double[layers.Count];
        var layerSize = new double[layers.Count];
        var acc = 0.0;

        for (var i = 0; i < layers.Count; i++)
        {
            layerStart[i] = acc;
            layerSize[i] = layers[i].Where(n => !n.IsDummy).Select(n => n.Primary).DefaultIfEmpty(0).Max();

            acc += layerSize[i] + options.LayerGap;
        }

        // shift the cross axis so that the topmost real node sits at Origin

        var real = nodes.Where(n => !n.IsDummy).ToList();
        var crossMin = real.Count > 0 ? real.Min(n => n.Pos) : 0;

        var baseX = ltr ? options.Origin.X : options.Origin.Y;
        var baseY = ltr ? options.Origin.Y : options.Origin.X;

        var leftBound = Rect.Empty;

        foreach (var node in nodes)
        {
            var start = baseX + layerStart[node.Layer] + AlignOffset(options.Alignment, layerSize[node.Layer], node.Primary);
            node.PrimaryCenter = start + node.Primary / 2;
            node.Pos = baseY + node.Pos - crossMin;

            if (!node.IsDummy)
            {
                var position = ltr ? new Point(start, node.Pos) : new Point(node.Pos, start);
                var size = ltr ? new Size(node.Primary, node.Secondary) : new Size(node.Secondary, node.Primary);

                result.Positions[node.Node] = position;
                leftBound = Rect.Union(leftBound, new Rect(position, size));
            }
        }

        result.Bounds = leftBound;

        // quality metrics on the final geometry
        result.EdgeCount = metricEdges.Count;

        var bends = 0;
        var length = 0.0;

        foreach (var (source, target, sourceOffset, targetOffset) in metricEdges)
        {
            var sourcePoint = source.Pos + sourceOffset;
            var targetPoint = target.Pos + targetOffset;

            var deviation = sourcePoint - targetPoint;
            var span = target.PrimaryCenter - source.PrimaryCenter;

            if (Math.Abs(deviation) > 0.5)
                bends++;

            length += Math.Sqrt(span * span + deviation * deviation);
        }

        result.Bends = bends;
        result.TotalEdgeLength = length;
    }

    #endregion
}
