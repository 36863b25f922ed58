namespace Nodify.Calculator.Models
{
    /// <summary>
    /// A stored connection: InputNodeId is the node whose output connector feeds it, OutputNodeId
    /// the node whose input connector receives it, with each connector's position on its node.
    /// </summary>
    public class ConnectionData
    {
        public string InputNodeId { get; set; } = string.Empty;
        public string OutputNodeId { get; set; } = string.Empty;
        public int OutputConnectorIndex { get; set; }
        public int InputConnectorIndex { get; set; }
    }

    /// <summary>A stored function parameter.</summary>
    public class FunctionParamData
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = "string";
    }
}
