/*
 * Pairs a source connector with a target connector as one observable link; building it with a
 * target marks both endpoints as connected.
 */
using Jalvivex.Workflows.Contracts.Extensions;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

public sealed class ConnectionViewModel : ObservableObject
{
    public ConnectorViewModel Source
    {
        set => SetField(ref _source, value);
        get => _source;
    }

    public ConnectorViewModel Target
    {
        set => SetField(ref _target, value);
        get => _target;
    }

    private ConnectorViewModel _source;
    private ConnectorViewModel _target;

    public ConnectionViewModel(ConnectorViewModel source, ConnectorViewModel target)
    {
        _source = source;
        _target = target;
        // With a null target, neither connector's IsConnected flag is touched, and reassigning
        // Source or Target later leaves the flags unchanged.
        if (this.Target is null)
            return;
        this.Source.IsConnected = true;
        this.Target.IsConnected = true;
    }

}
