/*
 * Node view model holding position, size, title and selection state, plus input and output
 * connector collections. Connectors added to either collection are bound back to this node and
 * flagged by direction. Each is then watched so that a change to its Value calls the overridable
 * recalculation hook, which also runs when the Operation is replaced. The connectors and the
 * operation are excluded from BSON serialization, so only the plain state is persisted.
 */
using LiteDB;
using System.ComponentModel;
using System.Windows;

namespace Nodify.Calculator;

public class OperationViewModel : ObservableObject
{
    private Point _location;
    private Size _size;
    private string _title;
    private bool _isSelected;
    private string nodeId;

    [BsonIgnore]
    public NodifyObservableCollection<ConnectorViewModel> Input { get; } =
        new NodifyObservableCollection<ConnectorViewModel>();

    [BsonIgnore]
    private IOperation _operation;

    [BsonIgnore]
    public NodifyObservableCollection<ConnectorViewModel> Output { get; } =
        new NodifyObservableCollection<ConnectorViewModel>();

    public OperationViewModel()
    {
        // Handlers are attached when a connector joins and detached when it is removed, so a
        // connector moved elsewhere stops triggering this node.
        Input.WhenAdded(x =>
            {
                x.Operation = this;
                x.IsInput = true;

                x.PropertyChanged += OnInputValueChanged;
            })
            .WhenRemoved(x =>
            {
                x.PropertyChanged -= OnInputValueChanged;
            });

        Output.WhenAdded(c =>
            {
                c.Operation = this;
                c.IsInput = false;
                // Outputs are reset to zero before the handler is attached, so this reset does not
                // itself trigger recalculation.
                c.Value = 0d;

                c.PropertyChanged += OnInputValueChanged;
            })
            .WhenRemoved(x =>
            {
                x.PropertyChanged -= OnInputValueChanged;
            });
    }

    private void OnInputValueChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Value changes matter; other connector property changes are ignored.
        if (e.PropertyName == nameof(ConnectorViewModel.Value))
        {
            OnInputValueChanged();
        }
    }

    public Point Location
    {
        get => _location;
        set => SetProperty(ref _location, value);
    }

    public Size Size
    {
        get => _size;
        set => SetProperty(ref _size, value);
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsReadOnly { get; set; }

    [BsonIgnore]
    public IOperation Operation
    {
        get => _operation;
        set =>
            SetProperty(ref _operation, value)
                .Then(OnInputValueChanged);
    }

    public string NodeId
    {
        get { return nodeId; }
        set { SetProperty(ref nodeId, value); }
    }

    protected virtual void OnInputValueChanged()
    {
    }
}
