using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Nodify.Calculator.Models;

namespace Nodify.Calculator;

/// <summary>
/// Keeps a calculator's graph in the project's database (ProjectManager.DatabasePath) as one
/// SaveGraphModel. Group frames are not stored, because a node keeps no size.
/// </summary>
public static class GraphStore
{
    private const string CollectionName = "Graphs";

    /// <summary>Replaces the stored graph with the calculator's nodes and connections.</summary>
    public static void Save(CalculatorViewModel calculator)
    {
        var graph = new SaveGraphModel();
        foreach (var op in calculator.Operations.Where(o => o is not OperationGroupViewModel))
        {
            var data = new NodeData
            {
                NodeId = op.NodeId ?? string.Empty,
                Title = op.Title ?? string.Empty,
                OPType = (op is APIOperationViewModel ? OperationType.API : OperationType.System).ToString(),
                LocationX = op.Location.X,
                LocationY = op.Location.Y,
                InputConnectors = op.Input.Select(ToData).ToList(),
                OutputConnectors = op.Output.Select(ToData).ToList()
            };
            if (op is SystemOperationViewModel system)
                data.SystemOp = system.SystemOperationType.ToString();
            if (op is AuthOperationViewModel)
                data.SystemOp = nameof(SystemOperations.AUTH);
            if (op is APIOperationViewModel api)
            {
                // The API node's type is its HTTP method.
                data.NodeType = api.OperationType ?? string.Empty;
                data.ResponseModelClassName = api.ResponseModelClassName ?? string.Empty;
            }
            if (op is FunctionOperationViewModel function)
            {
                data.FunctionName = function.FunctionName ?? string.Empty;
                data.FunctionInputs = function.InputParameters.Select(p => new FunctionParamData { Name = p.Name, Type = p.Type }).ToList();
                data.FunctionOutputs = function.OutputParameters.Select(p => new FunctionParamData { Name = p.Name, Type = p.Type }).ToList();
            }
            if (op is TakeOperationViewModel take)
            {
                data.NthIndex = take.NthIndex;
                data.IsRandom = take.IsRandom;
            }
            graph.Nodes.Add(data);
        }

        // The node ids are stored as CreateConnection records them: InputNodeId is the node the
        // link's data comes from.
        foreach (var connection in calculator.Connections)
        {
            graph.Connections.Add(new ConnectionData
            {
                InputNodeId = connection.InputNodeId,
                OutputNodeId = connection.OutputNodeId,
                OutputConnectorIndex = connection.Output.Operation.Output.IndexOf(connection.Output),
                InputConnectorIndex = connection.Input.Operation.Input.IndexOf(connection.Input)
            });
        }

        using var db = new LiteDbHelper<SaveGraphModel>(CollectionName);
        db.DeleteMany(g => g.Id == graph.Id);
        db.Insert(graph);
    }

    /// <summary>Rebuilds the stored graph's nodes through the node factory, then their connections.</summary>
    public static void Load(CalculatorViewModel calculator)
    {
        using var db = new LiteDbHelper<SaveGraphModel>(CollectionName);
        var graph = db.FindAll().FirstOrDefault();
        if (graph == null)
            return;

        calculator.IsLoading = true;
        try
        {
            foreach (var data in graph.Nodes)
            {
                var info = new OperationInfoViewModel
                {
                    Title = string.IsNullOrEmpty(data.FunctionName) ? data.Title : data.FunctionName,
                    Type = Enum.Parse<OperationType>(data.OPType),
                    sysOp = string.IsNullOrEmpty(data.SystemOp) ? default : Enum.Parse<SystemOperations>(data.SystemOp),
                    OPType = data.NodeType,
                    ResponseModelClassName = data.ResponseModelClassName,
                    FunctionInputs = data.FunctionInputs.Select(p => new FunctionParameterInfo { Name = p.Name, Type = p.Type }).ToList(),
                    FunctionOutputs = data.FunctionOutputs.Select(p => new FunctionParameterInfo { Name = p.Name, Type = p.Type }).ToList()
                };
                var op = OperationFactory.GetOperation(info);
                op.NodeId = data.NodeId;
                op.Title = data.Title;
                op.Location = new System.Windows.Point(data.LocationX, data.LocationY);
                Restore(op.Input, data.InputConnectors);
                Restore(op.Output, data.OutputConnectors);
                if (op is TakeOperationViewModel take)
                {
                    take.IsRandom = data.IsRandom;
                    take.NthIndex = data.NthIndex;
                }
                calculator.Operations.Add(op);
            }

            foreach (var data in graph.Connections)
            {
                var upstream = calculator.Operations.FirstOrDefault(o => o.NodeId == data.InputNodeId);
                var downstream = calculator.Operations.FirstOrDefault(o => o.NodeId == data.OutputNodeId);
                var output = upstream?.Output.ElementAtOrDefault(data.OutputConnectorIndex);
                var input = downstream?.Input.ElementAtOrDefault(data.InputConnectorIndex);
                if (output == null || input == null)
                    continue;

                calculator.Connections.Add(new ConnectionViewModel
                {
                    Input = input, Output = output, InputNodeId = data.InputNodeId, OutputNodeId = data.OutputNodeId
                });
            }
        }
        finally
        {
            calculator.IsLoading = false;
        }
    }

    private static ConnectorData ToData(ConnectorViewModel connector) => new()
    {
        Title = connector.Title ?? string.Empty,
        Shape = connector.Shape.ToString(),
        ColorArgb = connector.RawColor.ToArgb(),
        DataType = connector.DataType ?? string.Empty,
        IsCopyConnector = connector.IsCopyConnector,
        IsTakeListConnector = connector.IsTakeListConnector
    };

    /// <summary>
    /// Gives the factory's connectors the stored ones' settings, in order, so connectors a node grew
    /// from its links (Split, Copy, Take) come back too.
    /// </summary>
    private static void Restore(IList<ConnectorViewModel> connectors, List<ConnectorData> stored)
    {
        while (connectors.Count > stored.Count)
            connectors.RemoveAt(connectors.Count - 1);
        for (var i = 0; i < stored.Count; i++)
        {
            if (i == connectors.Count)
                connectors.Add(new ConnectorViewModel());
            var connector = connectors[i];
            connector.Title = stored[i].Title;
            connector.Shape = Enum.Parse<ConnectorShape>(stored[i].Shape);
            connector.ConnectorColor = Color.FromArgb(stored[i].ColorArgb);
            connector.DataType = stored[i].DataType;
            connector.IsCopyConnector = stored[i].IsCopyConnector;
            connector.IsTakeListConnector = stored[i].IsTakeListConnector;
        }
    }
}
