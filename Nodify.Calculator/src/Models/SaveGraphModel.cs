using System.Collections.Generic;
using System.Windows;

namespace Nodify.Calculator.Models
{
    /// <summary>
    /// Defines the SaveGraphModel class.
    /// </summary>
    public class SaveGraphModel
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public int Id { get; set; } = 1;
        /// <summary>
        /// Gets or sets the nodes.
        /// </summary>
        /// <value>
        /// The nodes.
        /// </value>
        public List<NodeData> Nodes { get; set; } = [];
        /// <summary>
        /// Gets or sets the connections.
        /// </summary>
        /// <value>
        /// The connections.
        /// </value>
        public List<ConnectionData> Connections { get; set; } = [];
    }
    /// <summary>
    /// Defines the NodeData class.
    /// </summary>
    public class NodeData
    {
        /// <summary>
        /// Gets or sets the node identifier.
        /// </summary>
        /// <value>
        /// The node identifier.
        /// </value>
        public string NodeId { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the type of the node.
        /// </summary>
        /// <value>
        /// The type of the node.
        /// </value>
        public string NodeType { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the type of the op.
        /// </summary>
        /// <value>
        /// The type of the op.
        /// </value>
        public string OPType { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the location x.
        /// </summary>
        /// <value>
        /// The location x.
        /// </value>
        public double LocationX { get; set; }
        /// <summary>
        /// Gets or sets the location y.
        /// </summary>
        /// <value>
        /// The location y.
        /// </value>
        public double LocationY { get; set; }
        /// <summary>
        /// Gets or sets the name of the response model class.
        /// </summary>
        /// <value>
        /// The name of the response model class.
        /// </value>
        public string ResponseModelClassName { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the system op.
        /// </summary>
        /// <value>
        /// The system op.
        /// </value>
        public string SystemOp { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the name of the class.
        /// </summary>
        /// <value>
        /// The name of the class.
        /// </value>
        public string ClassName { get; set; } = string.Empty;
        /// <summary>
        /// Name of the function a node runs, stored as plain text; it stays empty for nodes that do
        /// not call a function.
        /// </summary>
        public string FunctionName { get; set; } = string.Empty;
        /// <summary>
        /// Parameter descriptions for the function inputs, in order; the list starts empty, never
        /// null, so a graph saved without them still loads as an empty list.
        /// </summary>
        public List<FunctionParamData> FunctionInputs { get; set; } = [];
        /// <summary>
        /// Parameter descriptions for the function outputs, in order; like the inputs, the list
        /// defaults to empty rather than null.
        /// </summary>
        public List<FunctionParamData> FunctionOutputs { get; set; } = [];
        /// <summary>
        /// Gets or sets the nth index.
        /// </summary>
        /// <value>
        /// The nth index.
        /// </value>
        public int NthIndex { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is random.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is random; otherwise, <c>false</c>.
        /// </value>
        public bool IsRandom { get; set; }
        /// <summary>
        /// Gets or sets the input connectors.
        /// </summary>
        /// <value>
        /// The input connectors.
        /// </value>
        public List<ConnectorData> InputConnectors { get; set; } = [];
        /// <summary>
        /// Gets or sets the output connectors.
        /// </summary>
        /// <value>
        /// The output connectors.
        /// </value>
        public List<ConnectorData> OutputConnectors { get; set; } = [];
    }
    /// <summary>
    /// Defines the ConnectorData class.
    /// </summary>
    public class ConnectorData
    {
        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the shape.
        /// </summary>
        /// <value>
        /// The shape.
        /// </value>
        public string Shape { get; set; } = ConnectorShape.Circle.ToString();
        /// <summary>
        /// Gets or sets the color argb.
        /// </summary>
        /// <value>
        /// The color argb.
        /// </value>
        public int ColorArgb { get; set; }
        /// <summary>
        /// Gets or sets the type of the data.
        /// </summary>
        /// <value>
        /// The type of the data.
        /// </value>
        public string DataType { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets a value indicating whether this instance is copy connector.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is copy connector; otherwise, <c>false</c>.
        /// </value>
        public bool IsCopyConnector { get; set; }
        /// <summary>
        /// Marks a connector that takes a whole list; it defaults to false, so data saved before
        /// this property existed loads as an ordinary connector.
        /// </summary>
        public bool IsTakeListConnector { get; set; } = false;
    }
    /// <summary>
    /// Defines the SaveNodes class.
    /// </summary>
    public class SaveNodes
    {
        /// <summary>
        /// Gets or sets the location.
        /// </summary>
        /// <value>
        /// The location.
        /// </value>
        public Point Location { get; set; }

    }

    /// <summary>
    /// Saved template for a node built from an API description, used to create API nodes in the
    /// editor.
    /// </summary>
    public class SwaggerNodeModel
    {
        /// <summary>
        /// Starts at zero, while a saved graph's Id starts at 1.
        /// </summary>
        public int Id { get; set; } = 0;
        /// <summary>
        /// Caption shown for the template node.
        /// </summary>
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// Operation kind kept as text rather than as the enum, so stored data does not depend on
        /// enum member order.
        /// </summary>
        public string OPType { get; set; } = string.Empty;
        /// <summary>
        /// Names of the inputs the node exposes, in order; empty when the operation takes none.
        /// </summary>
        public List<string> InputNames { get; set; } = [];
        // The swagger file considered the unique identity here
        public string SwaggerFileName { get; set; } = string.Empty;
        /// <summary>
        /// Name of the class that models the response, kept as text.
        /// </summary>
        public string ResponseModelClassName { get; set; } = string.Empty;
        /// <summary>
        /// Grouping label for the template; an empty string means no group was set.
        /// </summary>
        public string SwaggerGroup { get; set; } = string.Empty;
    }
    /// <summary>
    /// Saved variable, with its type and default value both held as text.
    /// </summary>
    public class VariableModel
    {
        /// <summary>
        /// Starts at zero, the same as template ids.
        /// </summary>
        public int Id { get; set; } = 0;
        /// <summary>
        /// Name of the variable; it starts empty.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The type is text and defaults to "string", so a variable saved without a type reads back
        /// as a string.
        /// </summary>
        public string VariableType { get; set; } = "string";
        /// <summary>
        /// Default value kept as text whatever the VariableType is; it is empty unless one is set.
        /// </summary>
        public string DefaultValue { get; set; } = string.Empty;
    }

}
