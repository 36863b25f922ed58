using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LiteDB;

namespace Nodify.Calculator;

/// <summary>
/// Owns the node graph: operations, their connections and selection, and rebuilds Split, Copy and
/// Take outputs when links to them change.
/// </summary>
public class CalculatorViewModel : ObservableObject
{
    private NodifyObservableCollection<OperationViewModel> _operations = new NodifyObservableCollection<OperationViewModel>();
    private NodifyObservableCollection<OperationViewModel> _selectedOperations = new NodifyObservableCollection<OperationViewModel>();

    public NodifyObservableCollection<OperationViewModel> Operations
    {
        get => _operations;
        set => SetProperty(ref _operations, value);
    }

    public NodifyObservableCollection<OperationViewModel> SelectedOperations
    {
        get => _selectedOperations;
        set => SetProperty(ref _selectedOperations, value);
    }

    public NodifyObservableCollection<ConnectionViewModel> Connections { get; } = new();
    public OperationsMenuViewModel OperationsMenu { get; set; }
    public PendingConnectionViewModel PendingConnection { get; set; } = new();

    /// <summary>
    /// While true, new nodes keep the NodeId they already carry and connection handlers skip
    /// rebuilding Split, Copy and Take outputs, so a loaded graph keeps its stored connectors.
    /// </summary>
    public bool IsLoading { get; set; } = false;

    public CalculatorViewModel()
    {
        
        CreateConnectionCommand = new DelegateCommand<ConnectorViewModel>(
            _ => CreateConnection(PendingConnection.Source, PendingConnection.Target),
            _ => CanCreateConnection(PendingConnection.Source, PendingConnection.Target));

        StartConnectionCommand = new DelegateCommand<ConnectorViewModel>(
            _ => PendingConnection.IsVisible = true,
            c => c != null && (!c.IsConnected || !c.IsInput)); // start a connection from an output connector or an unconnected input

        DisconnectConnectorCommand = new DelegateCommand<ConnectorViewModel>(DisconnectConnector);

        DeleteSelectionCommand = new DelegateCommand(DeleteSelection);

        GroupSelectionCommand = new DelegateCommand(GroupSelectedOperations, () => SelectedOperations.Count > 0);

        // Adding a connection marks both ends connected, copies the output value into the input
        // and registers the input as an observer so later output changes flow through.
        Connections.WhenAdded(connection =>
            {
                connection.Input.IsConnected = true;
                connection.Output.IsConnected = true;
                connection.Input.Value = connection.Output.Value;
                connection.Output.ValueObservers.Add(connection.Input);

                // This is responsible for changing the Operation UI template. This applies on a global level i.e applies to all connections
                if(!IsLoading)HandleSplitNodeConnected(connection);
                // Each handler checks for its own node kind and returns early otherwise, so all
                // three can run on every connection.
                if(!IsLoading)HandleCopyNodeConnected(connection);
                if(!IsLoading)HandleTakeNodeConnected(connection);
                
            })
            .WhenRemoved(connection =>
            {
                // disconnect only if this is the last connection to the connector
                bool isInputConnected = Connections.Count(con => con.Input == connection.Input || con.Output == connection.Input) > 0;
                // The removed connection is no longer in Connections here, so these counts see
                // only the links that remain on each connector.
                bool isOutputConnected = Connections.Count(con => con.Input == connection.Output || con.Output == connection.Output) > 0;

                if (!isInputConnected)
                {
                    connection.Input.IsConnected = false;
                }

                if (!isOutputConnected)
                {
                    connection.Output.IsConnected = false;
                }

                connection.Output.ValueObservers.Remove(connection.Input);

                // These run even while IsLoading is true, unlike the connect handlers.
                HandleSplitNodeDisconnected(connection);
                HandleCopyNodeDisconnected(connection);
                HandleTakeNodeDisconnected(connection);
            });

        Operations.WhenAdded(x =>
            {
                x.Input.WhenRemoved(RemoveConnection);

                // Ids come from the count after the add, so the first node gets "2"; a new id is
                // also kept above every numeric id still held by another node.
                if(!IsLoading) x.NodeId = (Math.Max(this.Operations.Count, this.Operations.Where(o => o != x).Select(o => int.TryParse(o.NodeId, out var n) ? n : 0).DefaultIfEmpty(0).Max()) + 1).ToString();

                Debug.WriteLine("Currently adding the node with node id : " + x.NodeId + " , Title : " + x.Title);

                var newShadowConnection = x as CalculatorInputOperationViewModel;
                if (newShadowConnection is not null)
                {
                    newShadowConnection.Output.WhenRemoved(RemoveConnection);
                }

                if (x is TakeOperationViewModel takeVm)
                {
                    // Lets the Take node drop links on its Nth connector without holding a
                    // reference to this view model.
                    takeVm.DisconnectNthAction = () =>
                    {
                        if (takeVm.NthConnector != null) this.DisconnectConnector(takeVm.NthConnector);
                    };
                }
            })
            .WhenRemoved(x =>
            {
                // Removing a node first removes every link on its inputs and outputs, which also
                // fires the disconnect handlers for the nodes at the other ends.
                foreach (ConnectorViewModel connector in x.Input)
                {
                    DisconnectConnector(connector);
                }

                foreach (ConnectorViewModel connector in x.Output)
                {
                    DisconnectConnector(connector);
                }
            });


        OperationsMenu = new OperationsMenuViewModel(this);
    }

    public INodifyCommand StartConnectionCommand { get; }
    public INodifyCommand CreateConnectionCommand { get; }
    public INodifyCommand DisconnectConnectorCommand { get; }
    public INodifyCommand DeleteSelectionCommand { get; }
    public INodifyCommand GroupSelectionCommand { get; }

    /// <summary>
    /// The matches are copied to a list first because removing from Connections while enumerating
    /// it would throw.
    /// </summary>
    private void DisconnectConnector(ConnectorViewModel connector)
    {
        var connectionsToRemove = Connections.Where(c => c.Input == connector || c.Output == connector).ToList();
        connectionsToRemove.ForEach(c => Connections.Remove(c));
    }

    /// <summary>
    /// A null target always passes so a drag can end on empty canvas and open the operations menu.
    /// Otherwise both ends must be free, one input and one output, of equal shape unless a copy
    /// connector is involved and neither end is a triangle, with compatible data types and no
    /// TakeList link to a non-list.
    /// </summary>
    internal bool CanCreateConnection(ConnectorViewModel source, ConnectorViewModel target)
    {
        return target == null || source != target && // dont allow connecting to the same connector
            (source.Shape == target.Shape || (source.IsCopyConnector || target.IsCopyConnector) && (source.Shape != ConnectorShape.Triangle && target.Shape != ConnectorShape.Triangle)) && // only allow connection when connector shape is same (same types)
                                                                                                                                                                                             // or when one of them is a copy connector (copy node handles any shape)
            !source.IsConnected && !target.IsConnected && source.IsInput != target.IsInput &&
            AreDataTypesCompatible(source.DataType, target.DataType) &&
            !(IsTakeListBlockedConnection(source, target)); // a TakeList connector can only connect to a list type
    }

    /// <summary>
    /// An empty type on either side counts as a match, so connectors reset to an empty DataType
    /// accept anything; otherwise names compare ignoring case, "String" matching "string".
    /// </summary>
    private static bool AreDataTypesCompatible(string sourceType, string targetType)
    {
        if (string.IsNullOrEmpty(sourceType) || string.IsNullOrEmpty(targetType))
            return true; // unknown type — allow connection
        return string.Equals(sourceType, targetType, System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTakeListBlockedConnection(ConnectorViewModel source, ConnectorViewModel target)
    {
        var takeListConnector = source.IsTakeListConnector ? source : target.IsTakeListConnector ? target : null;
        if (takeListConnector == null) return false;
        var otherConnector = takeListConnector == source ? target : source;
        string dt = otherConnector.DataType ?? "";
        // Only "list<...>" (any case) or "...[]" counts as a list here; for example "List<Order>"
        // and "int[]" pass, "Order" is blocked.
        return !dt.ToLower().StartsWith("list<") && !dt.EndsWith("[]");
    }

    internal void OpenGetSetVariable(System.Windows.Point TargetLocation, string className)
    {
        OperationsMenu.OpenOnlyGetSetVariable(TargetLocation, className);
        // The handler unsubscribes itself on close, so each open adds exactly one subscription.
        OperationsMenu.Closed += OnOperationsMenuClosed;
    }

    internal void OpenGetSetForVariable(System.Windows.Point targetLocation, OperationInfoViewModel variableInfo)
    {
        OperationsMenu.OpenGetSetForVariable(targetLocation, variableInfo);
        OperationsMenu.Closed += OnOperationsMenuClosed;
    }

    internal void CreateConnection(ConnectorViewModel source, ConnectorViewModel target)
    {
        if (target == null)
        {
            PendingConnection.IsVisible = true;
            OperationsMenu.OpenAt(PendingConnection.TargetLocation);
            OperationsMenu.Closed += OnOperationsMenuClosed;
        }
        else
        {
            // Whichever end was dragged from, input and output are normalised here so the
            // connection always stores the input side as Input.
            var input = source.IsInput ? source : target;
            var output = target.IsInput ? source : target;

            PendingConnection.IsVisible = false;
            // An input takes a single link, so any existing link on it is dropped before the new
            // one is added.
            DisconnectConnector(input);

            Connections.Add(new ConnectionViewModel
            {
                Input = input, Output = output, InputNodeId = output.Operation.NodeId,
                OutputNodeId = input.Operation.NodeId
            });
            Debug.WriteLine("Creating a connection between input node id: " + output.Operation.NodeId + " and :" + input.Operation.NodeId);
        }
    }

    private void OnOperationsMenuClosed()
    {
        PendingConnection.IsVisible = false;
        OperationsMenu.Closed -= OnOperationsMenuClosed;
    }

    private void DeleteSelection()
    {
        var itemsToRemove = SelectedOperations.ToList();
        itemsToRemove.ForEach(o => Operations.Remove(o));
    }

    private void GroupSelectedOperations()
    {
        var itemsToRemove = SelectedOperations.ToList();
        // The group is sized to the selected nodes plus a 50 margin and a 15 title bar; nodes are
        // not moved into it.
        var boundingBox = itemsToRemove.GetBoundingBox(margin: 50, titleBarHeight: 15);
        Operations.Add(new OperationGroupViewModel()
        {
            Title = "Operations",
            Location = boundingBox.Location,
            GroupSize = new (boundingBox.Width, boundingBox.Height)
        });
    }
    // ---- helper to detect split node connect and add the property outputs accordingly ----
    private void HandleSplitNodeConnected(ConnectionViewModel c)
    {
        // 1) If this is not a SPLIT node, do nothing.
        //    We identify SPLIT by: one of the connectors has Shape == Square.
        ConnectorViewModel splitNodeInput = (c.Input.Shape == ConnectorShape.Square)
            ? c.Input
            : (c.Output.Shape == ConnectorShape.Square) ? c.Output : null;

        // A square connector marks the list/object input of a Split node; no square end means
        // nothing to rebuild.
        if (splitNodeInput == null)
            return;

        OperationViewModel splitOp = splitNodeInput.Operation;
        if (splitOp is not SystemOperationViewModel svm || svm.SystemOperationType != SystemOperations.SPLIT)
            return;

        // ----- 2) Identify objModel connector
        ConnectorViewModel objModel = (c.Input == splitNodeInput) ? c.Output : c.Input;
        OperationViewModel objModelOp = objModel.Operation;

        // ----- 3) Try to get the class name from the objModel operation
        // For GET/SET nodes, Title is "GET VariableName" or "SET VariableName"
        string className = null;
        // The class name is found from the upstream node: text after "GET "/"SET " in a GET/SET
        // title, or an API's response model with any List<> wrapper removed. For "List<Order>",
        // Substring(5, 11 - 6) gives "Order".
        if (objModelOp is SystemOperationViewModel objModelSvm)
        {
            var t = objModelSvm.Title ?? "";
            if (t.StartsWith("GET "))
                className = t.Substring(4).Trim();
            else if (t.StartsWith("SET "))
                className = t.Split(' ').ElementAtOrDefault(1);
        }
        else if (objModelOp is APIOperationViewModel apiOpVm)
        {
            className = apiOpVm.ResponseModelClassName;
            // Unwrap List<T> if present
            if (!string.IsNullOrEmpty(className) && className.StartsWith("List<") && className.EndsWith(">"))
                className = className.Substring(5, className.Length - 6);
        }

        // Fallback: use the objModel connector's DataType if operation-based detection failed
        if (string.IsNullOrEmpty(className) && !string.IsNullOrEmpty(objModel.DataType))
        {
            string dt = objModel.DataType;
            if (dt.StartsWith("List<") && dt.EndsWith(">"))
                dt = dt.Substring(5, dt.Length - 6);
            // Primitive element types have no model file, so they give no class name and no
            // outputs are built.
            var primitiveTypes = new[] { "string", "int", "double", "bool", "object" };
            if (!primitiveTypes.Contains(dt.ToLower()))
                className = dt;
        }

        if (string.IsNullOrEmpty(className))
            return;

        // ----- 4) Read .cs file for that class
        var projectDir = ProjectManager.ProjectDirectory;
        var customModelsDir = Path.Combine(projectDir, "CustomModels");
        var csFilePath = Path.Combine(customModelsDir, className + ".cs");
        // Without a matching CustomModels/<className>.cs file the node is left unchanged.
        if (!File.Exists(csFilePath))
            return;

        var csCode = File.ReadAllText(csFilePath);

        // ----- 5) Extract property list from .cs
        var propList = OperationFactory.GetPropertiesFromClassPublic(csCode);
        if (propList == null || propList.Count == 0)
            return;

        // ----- 6) Remove all old property connectors (keep only triangle one)
        var oldOutputConnectors = splitOp.Output
            .Where(o => o.Shape != ConnectorShape.Triangle)
            .ToList();

        // Old property outputs are unlinked before removal so their downstream connections do not
        // dangle; the triangle output stays.
        oldOutputConnectors.ForEach(o =>
        {
            DisconnectConnector(o);
            splitOp.Output.Remove(o);
        });

        // ----- 7) Add new property connectors
        foreach (var p in propList)
        {
            var color = ConnectorViewModel.GetColorForType(p.Type);
            // Example: "Prop1 (String)", shape=Circle
            splitOp.Output.Add(new ConnectorViewModel
            {
                Title = $"{p.Name} ({p.Type})",
                IsInput = false,
                Shape = ConnectorShape.Circle,
                ConnectorColor = color,  // Property output colors
                DataType = p.Type.ToLower()
            });
        }

        svm.Title  = "Split "+className;
    }
    private void HandleSplitNodeDisconnected(ConnectionViewModel c)
    {
        // 1) Identify which connector belongs to the Split node
        ConnectorViewModel splitInput =
            (c.Input.Shape == ConnectorShape.Square) ? c.Input :
            (c.Output.Shape == ConnectorShape.Square) ? c.Output :
            null;

        if (splitInput == null)
            return;  // Not connected to a Square => not a "Split" node

        OperationViewModel splitOp = splitInput.Operation;
        // Check that it's actually SystemOperationViewModel with SPLIT
        if (splitOp is not SystemOperationViewModel svm || svm.SystemOperationType != SystemOperations.SPLIT)
            return; // Not a Split node

        // Only the last link leaving the square input resets the node; earlier removals leave the
        // property outputs alone.
        bool anyMoreConnections = Connections.Any(con =>
            con.Input == splitInput || con.Output == splitInput);
        if (anyMoreConnections)
            // We are disconnecting an edge, but there's at least one more edge attached => do nothing
            return;

        // 2) Remove old property-based outputs except the “triangle” connector
        //    Typically the last one added is the triangle output on the right.
        var oldOutputConnectors = splitOp.Output
            .Where(o => o.Shape != ConnectorShape.Triangle)
            .ToList();

        oldOutputConnectors.ForEach(o =>
        {
            DisconnectConnector(o);
            splitOp.Output.Remove(o);
        });
        
        svm.Title = "Split";
    }

    private void HandleCopyNodeConnected(ConnectionViewModel c)
    {
        // 1) One of the connectors must be a copy input with a SystemOperationViewModel COPY operation
        ConnectorViewModel copyInput = null;
        ConnectorViewModel otherConnector = null;

        if (c.Input.IsCopyConnector && c.Input.IsInput)
        {
            copyInput = c.Input;
            otherConnector = c.Output;
        }
        else if (c.Output.IsCopyConnector && c.Output.IsInput)
        {
            copyInput = c.Output;
            otherConnector = c.Input;
        }

        if (copyInput == null)
            return;

        OperationViewModel copyOp = copyInput.Operation;
        if (copyOp is not SystemOperationViewModel svm || svm.SystemOperationType != SystemOperations.COPY)
            return;

        // 2) Sync the copy input's shape, color and DataType
        copyInput.Shape = otherConnector.Shape;
        copyInput.ConnectorColor = otherConnector.RawColor;
        copyInput.DataType = otherConnector.DataType;

        // Remove old output connectors
        var oldOutputs = copyOp.Output.ToList();
        oldOutputs.ForEach(o =>
        {
            DisconnectConnector(o);
            copyOp.Output.Remove(o);
        });

        // 3) Add 2 new output connectors (copies)
        for (int i = 0; i < 2; i++)
        {
            copyOp.Output.Add(new ConnectorViewModel
            {
                Title = otherConnector.Title ?? "",
                IsInput = false,
                Shape = otherConnector.Shape,
                ConnectorColor = otherConnector.RawColor,
                DataType = otherConnector.DataType,
                IsCopyConnector = true
            });
        }
    }

    private void HandleCopyNodeDisconnected(ConnectionViewModel c)
    {
        // 1) One of the connectors must be a copy connector with a COPY operation
        ConnectorViewModel copyConnector = null;

        // Only the copy node's input end counts; removing a link from one of its outputs leaves
        // the node intact.
        if (c.Input.IsCopyConnector && c.Input.IsInput)
            copyConnector = c.Input;
        else if (c.Output.IsCopyConnector && c.Output.IsInput)
            copyConnector = c.Output;

        if (copyConnector == null)
            return;

        OperationViewModel copyOp = copyConnector.Operation;
        if (copyOp is not SystemOperationViewModel svm || svm.SystemOperationType != SystemOperations.COPY)
            return;

        // 2) Check if any connections remain on the copy node
        bool anyMoreConnections = Connections.Any(con =>
            con.Input == copyConnector || con.Output == copyConnector);

        if (anyMoreConnections)
            return; // still connected => do nothing

        // 3) Reset copy input connector to Circle, White
        copyConnector.Shape = ConnectorShape.Circle;
        copyConnector.ConnectorColor = System.Drawing.Color.White;
        copyConnector.DataType = string.Empty;

        // 4) Remove all output connectors
        var oldOutputs = copyOp.Output.ToList();
        oldOutputs.ForEach(o =>
        {
            DisconnectConnector(o);
            copyOp.Output.Remove(o);
        });
    }
    
    // For Take Block
    
    private void HandleTakeNodeConnected(ConnectionViewModel c)
    {
        // 1) One of the connectors must be a copy input with a TakeOperationViewModel
        ConnectorViewModel takeListInput = null;
        ConnectorViewModel otherConnector = null;

        // A Take node's list input is flagged as a copy connector; the operation type tells it
        // apart from a COPY node.
        if (c.Input.IsCopyConnector && c.Input.IsInput)
        {
            var copyOp2 = c.Input.Operation;
            if (copyOp2 is TakeOperationViewModel)
            {
                takeListInput = c.Input;
                otherConnector = c.Output;
            }
        }
        else if (c.Output.IsCopyConnector && c.Output.IsInput)
        {
            var copyOp2 = c.Output.Operation;
            if (copyOp2 is TakeOperationViewModel)
            {
                takeListInput = c.Output;
                otherConnector = c.Input;
            }
        }

        if (takeListInput == null || otherConnector == null)
            return;

        var takeOp = (TakeOperationViewModel)takeListInput.Operation;

        // 2) Sync the TakeList input's shape, color, DataType
        takeListInput.Shape = otherConnector.Shape;
        takeListInput.ConnectorColor = otherConnector.RawColor;
        takeListInput.DataType = otherConnector.DataType;

        // 3) Determine the element type from the connected DataType
        string dataType = otherConnector.DataType ?? "";
        // Strip List<> wrapper if present to get the element type
        if (dataType.StartsWith("List<", StringComparison.OrdinalIgnoreCase) && dataType.EndsWith(">"))
        {
            // "List<Order>" yields "Order"; the prefix test ignores case but the slice assumes the
            // five-character "List<" prefix.
            dataType = dataType.Substring(5, dataType.Length - 6);
        }
        var elementColor = ConnectorViewModel.GetColorForType(dataType);

        // 4) Check if element type has a custom model (.cs file in CustomModels)
        bool hasCustomModel = false;
        var customModelPath = System.IO.Path.Combine(ProjectManager.ProjectDirectory, "CustomModels", dataType + ".cs");
        // An element type with a model file gets a purple triangle output so it can feed a Split
        // node; other types get a circle in their type color.
        if (System.IO.File.Exists(customModelPath))
            hasCustomModel = true;

        // 5) Remove old single output and add element output with correct type/color/shape
        var oldOutputs = takeOp.Output.ToList();
        oldOutputs.ForEach(o =>
        {
            DisconnectConnector(o);
            takeOp.Output.Remove(o);
        });

        takeOp.Output.Add(new ConnectorViewModel
        {
            Title = "Element",
            IsInput = false,
            Shape = hasCustomModel ? ConnectorShape.Triangle : ConnectorShape.Circle,
            ConnectorColor = hasCustomModel ? System.Drawing.Color.MediumPurple : elementColor,
            DataType = dataType
        });
    }

    private void HandleTakeNodeDisconnected(ConnectionViewModel c)
    {
        // 1) Identify the TakeList copy connector
        ConnectorViewModel takeListInput = null;

        if (c.Input.IsCopyConnector && c.Input.IsInput && c.Input.Operation is TakeOperationViewModel)
            takeListInput = c.Input;
        else if (c.Output.IsCopyConnector && c.Output.IsInput && c.Output.Operation is TakeOperationViewModel)
            takeListInput = c.Output;

        if (takeListInput == null)
            return;

        var takeOp = (TakeOperationViewModel)takeListInput.Operation;

        // 2) Check if any connections remain on the TakeList node
        bool anyMoreConnections = Connections.Any(con =>
            con.Input == takeListInput || con.Output == takeListInput);

        if (anyMoreConnections)
            return; // still connected => do nothing

        // 3) Reset TakeList input connector to default
        takeListInput.Shape = ConnectorShape.Circle;
        takeListInput.ConnectorColor = System.Drawing.Color.White;
        takeListInput.DataType = string.Empty;

        // 4) Remove all output connectors
        var oldOutputs = takeOp.Output.ToList();
        oldOutputs.ForEach(o =>
        {
            DisconnectConnector(o);
            takeOp.Output.Remove(o);
        });
    }
    
    private void RemoveConnection(ConnectorViewModel i)
    {
        var connectionsToRemove = Connections
            .Where(con => con.Input == i || con.Output == i).ToArray();

        connectionsToRemove.ForEach(con => Connections.Remove(con));
    }
}
