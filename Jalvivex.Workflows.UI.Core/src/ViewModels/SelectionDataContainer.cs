/*
 * Holds a selected set of nodes and the connections between them.
 */
using System.Collections.Generic;

namespace Jalvivex.Workflows.UI.Core.ViewModels
{
    public class SelectionDataContainer
    {
        public List<NodeViewModelBase> Nodes { get; set; } = [];
        public List<SelectionConnection> Connections { get; set; } = [];
    }

    /// <summary>
    /// Refers to endpoints by integer positions rather than by object references.
    /// </summary>
    public class SelectionConnection
    {
        public int SourceNodeIndex { get; set; }
        public int SourceOutputIndex { get; set; }
        public int TargetNodeIndex { get; set; }
        public int TargetInputIndex { get; set; }
    }
}
