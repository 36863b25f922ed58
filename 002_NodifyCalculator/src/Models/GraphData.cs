namespace Nodify.Calculator.Models
{
    /// <summary>A stored connection, by the ids of the nodes at its input and output.</summary>
    public class ConnectionData
    {
        public string InputNodeId { get; set; } = string.Empty;
        public string OutputNodeId { get; set; } = string.Empty;
    }

    /// <summary>A stored function parameter.</summary>
    public class FunctionParamData
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = "string";
    }
}
