/*
 * Holds the bindable state of one connection point on a node: its owner node, input or output
 * role, layout anchor and position, title, tooltip and whether a link uses it. Every setter goes
 * through SetField from ObservableObject, and ConnectionViewModel sets IsConnected when it builds
 * a link with a target.
 */
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Extensions;
using Nodify;
using static System.Net.Mime.MediaTypeNames;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

public sealed class ConnectorViewModel : ObservableObject
{
    /// <summary>
    /// Public, static and mutable, but _toolTip copies it when each connector is constructed, so
    /// reassigning it affects only connectors created afterwards.
    /// </summary>
    public static string ToolTipDefaultText = "To delete this connection use: ALT + LeftClick";

    public ConnectorPosition Position
    {
        set => SetField(ref _position, value);
        get => _position;
    }
    public System.Windows.Point Anchor
    {
        set => SetField(ref _anchor, value);
        get => _anchor;
    }
    public bool IsConnected
    {
        set => SetField(ref _isConnected, value);
        get => _isConnected;
    }
    public string ToolTip
    {
        set => SetField(ref _toolTip, value);
        get => _toolTip;
    }
    public string Title
    {
        set => SetField(ref _title, value);
        get => _title;
    }
    public NodeViewModelBase Node
    {
        get => _node; set => SetField(ref _node, value);
    }
    public bool IsInput
    {
        get => _isInput; set => SetField(ref _isInput, value);
    }
    public bool IsOutput
    {
        get => _isOutput; set => SetField(ref _isOutput, value);
    }
    public bool IsRequired
    {
        get => _isRequired; set => SetField(ref _isRequired, value);
    }
    public override string ToString()
    {
        // Node and TaskInstance are accessed null-conditionally, so a connector with no owner
        // prints an empty owner name instead of throwing.
        return $"{Title} - Owner: { Node?.TaskInstance?.Name } - " +
            $"IsInput: {IsInput} IsOutput: {IsOutput} IsConnected: {IsConnected} ";
    }

    private System.Windows.Point _anchor;
    private bool _isConnected;
    private string _toolTip = ToolTipDefaultText;
    private bool _isInput;
    private bool _isOutput;
    private bool _isRequired;
    private NodeViewModelBase _node;
    private ConnectorPosition _position;
    private string _title;
}
