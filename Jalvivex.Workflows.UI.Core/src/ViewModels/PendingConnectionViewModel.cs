/*
 * Tracks a connection being dragged from a connector. StartCommand records the source connector;
 * FinishCommand then either asks the editor to connect it to the target connector or, when
 * released over no connector, opens the editor's operations menu at TargetLocation for that
 * source. TargetLocation must hold the drop point when FinishCommand runs, since the menu opens
 * there.
 */
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.UI.Core.Shared;
using System.Windows;
using System.Windows.Input;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

public sealed class PendingConnectionViewModel : ObservableObject
{
    private ConnectorViewModel _source;
    private ConnectorViewModel? _target;
    private Point _targetLocation;

    public ICommand StartCommand { get; }

    public ICommand FinishCommand { get; }

    public Point TargetLocation
    {
        get => _targetLocation;
        set => SetField(ref _targetLocation, value, nameof(TargetLocation));
    }

    public ConnectorViewModel Source
    {
        get => _source;
        set => SetField(ref _source, value, nameof(Source));
    }

    public ConnectorViewModel? Target
    {
        get => _target;
        set => SetField(ref _target, value, nameof(Target));
    }

    public PendingConnectionViewModel(EditorViewModel editor)
    {
        // Writes the field directly, so no change notification is raised for Source.
        StartCommand = new DelegateCommand<ConnectorViewModel>(source => _source = source);
        FinishCommand = new DelegateCommand<ConnectorViewModel?>(target =>
        {
            if (target == null)
            {
                editor.OperationsMenu.OpenAt(TargetLocation, _source);
                return;
            }

            editor.Connect(_source, target);
        });
    }
}
